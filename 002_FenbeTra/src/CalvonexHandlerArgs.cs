/*
 * Defines the EventArgs payloads that the network events carry. Each class receives its data
 * through a constructor and exposes it through properties with private setters, so handlers can
 * read the data but not reassign it. Lists and handler objects are stored by reference and are not
 * copied. Three kinds of constructor do real work: ReceivedRFCommHandlerArgs turns a dotted or hex
 * identifier into four integers, ScheduleDeviceRTCSyncArgs parses a time text, and the reply types
 * chain overloads that fill optional fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenbeTra
{
    // Event data of the NetworkEventManager events (delegates in CalvonexNetworkHandler.cs).

    public class MessageHandlerArgs : EventArgs
    {
        /// <summary>
        /// Message is stored as given, null included. The subclasses below add no data, so a
        /// handler can tell these events apart only by the argument type.
        /// </summary>
        public MessageHandlerArgs(string message) { Message = message; }
        public string Message { get; private set; }
    }

    public class DisconnectedHandlerArgs : MessageHandlerArgs { public DisconnectedHandlerArgs(string message) : base(message) { } }
    public class LoginFailedHandlerArgs : MessageHandlerArgs { public LoginFailedHandlerArgs(string message) : base(message) { } }
    public class ConnectionFailedHandlerArgs : MessageHandlerArgs { public ConnectionFailedHandlerArgs(string message) : base(message) { } }
    public class ConnectionSuccessHandlerArgs : MessageHandlerArgs { public ConnectionSuccessHandlerArgs(string message) : base(message) { } }
    public class LogToastHandlerArgs : MessageHandlerArgs { public LogToastHandlerArgs(string message) : base(message) { } }
    public class ChangeConnectDialogMessageHandlerArgs : MessageHandlerArgs { public ChangeConnectDialogMessageHandlerArgs(string message) : base(message) { } }
    public class InvalidPortHandlerArgs : MessageHandlerArgs { public InvalidPortHandlerArgs(string message) : base(message) { } }
    public class InvalidVersionProtocolHandlerArgs : MessageHandlerArgs { public InvalidVersionProtocolHandlerArgs(string message) : base(message) { } }
    public class DebugCommandHandlerArgs : MessageHandlerArgs { public DebugCommandHandlerArgs(string message) : base(message) { } }
    public class LogServerExceptionHandlerArgs : MessageHandlerArgs { public LogServerExceptionHandlerArgs(string message) : base(message) { } }
    public class UpdateLoadingDialogMessageHandlerArgs : MessageHandlerArgs { public UpdateLoadingDialogMessageHandlerArgs(string message) : base(message) { } }
    public class GatewayEnterSetupModeHandlerArgs : MessageHandlerArgs { public GatewayEnterSetupModeHandlerArgs(string message) : base(message) { } }

    /// <summary>
    /// Carries the host name or address text as given; nothing here parses or resolves it.
    /// </summary>
    public class ConnectDialogHandlerArgs : EventArgs
    {
        public ConnectDialogHandlerArgs(string hostNameOrAddress) { HostNameOrAddress = hostNameOrAddress; }
        public string HostNameOrAddress { get; private set; }
    }

    /// <summary>
    /// These three types carry no data: raising the event is the whole message.
    /// </summary>
    public class LoginSuccessfulHandlerArgs : EventArgs { }
    public class StopCommandProgressDialogHandlerArgs : EventArgs { }
    public class DeviceTimedOutHandlerArgs : EventArgs { }

    public class StartCommandProgressDialogHandlerArgs : EventArgs
    {
        public StartCommandProgressDialogHandlerArgs(string title, string message) { Title = title; Message = message; }
        public string Title { get; private set; }
        public string Message { get; private set; }
    }

    public class DisplayDataHandlerArgs : EventArgs
    {
        /// <summary>
        /// Data is the same object the sender holds, so changes the sender makes to it after
        /// raising the event are visible to every handler.
        /// </summary>
        public DisplayDataHandlerArgs(CalvonexSmartDataHandler data) { Data = data; }
        public CalvonexSmartDataHandler Data { get; private set; }
    }

    /// <summary>
    /// Same shape as UpdateStatusHandlerArgs; only the type tells the two events apart.
    /// </summary>
    public class UpdateDataHandlerArgs : EventArgs
    {
        public UpdateDataHandlerArgs(CalvonexSmartDataHandler smartData) { SmartData = smartData; }
        public CalvonexSmartDataHandler SmartData { get; private set; }
    }

    public class UpdateStatusHandlerArgs : EventArgs
    {
        public UpdateStatusHandlerArgs(CalvonexSmartDataHandler smartData) { SmartData = smartData; }
        public CalvonexSmartDataHandler SmartData { get; private set; }
    }

    public class UpdateWirelessAlarmHandlerArgs : EventArgs
    {
        public UpdateWirelessAlarmHandlerArgs(CalvonexSmartDataHandler handler) { Handler = handler; }
        public CalvonexSmartDataHandler Handler { get; private set; }
    }

    public class UpdateSystemInfoHandlerArgs : EventArgs
    {
        public UpdateSystemInfoHandlerArgs(CalvonexGatewayInfoHandler gatewayInfoHandler) { GatewayInfoHandler = gatewayInfoHandler; }
        public CalvonexGatewayInfoHandler GatewayInfoHandler { get; private set; }
    }

    public class UpdateTickHandlerArgs : EventArgs
    {
        /// <summary>
        /// The timer itself is passed, so a handler can call Change or Dispose on it through Timer.
        /// </summary>
        public UpdateTickHandlerArgs(System.Threading.Timer timer, CalvonexSmartDataHandler smartData) { Timer = timer; SmartData = smartData; }
        public System.Threading.Timer Timer { get; private set; }
        public CalvonexSmartDataHandler SmartData { get; private set; }
    }

    public class NetworkStatusHandlerArgs : EventArgs
    {
        public NetworkStatusHandlerArgs(bool connected) { Connected = connected; }
        public bool Connected { get; private set; }
    }

    public class AntennaAttachedHandlerArgs : EventArgs
    {
        public AntennaAttachedHandlerArgs(bool isAttached) { IsAttached = isAttached; }
        public bool IsAttached { get; private set; }
    }

    public class LogExceptionHandlerArgs : EventArgs
    {
        /// <summary>
        /// Neither argument is checked for null.
        /// </summary>
        public LogExceptionHandlerArgs(Exception exception, string source) { Exception = exception; Source = source; }
        public Exception Exception { get; private set; }
        public string Source { get; private set; }
    }

    public class LogCommandTimeHandlerArgs : EventArgs
    {
        /// <summary>
        /// Milliseconds is a double, so a fractional duration such as 12.5 is kept. TimedOut is
        /// stored separately from the duration.
        /// </summary>
        public LogCommandTimeHandlerArgs(string command, double milliseconds, bool timedOut) { Command = command; Milliseconds = milliseconds; TimedOut = timedOut; }
        public string Command { get; private set; }
        public double Milliseconds { get; private set; }
        public bool TimedOut { get; private set; }
    }

    public class ReceiveProgressHandlerArgs : EventArgs
    {
        public ReceiveProgressHandlerArgs(int bytesReceived, int totalBytes) { BytesReceived = bytesReceived; TotalBytes = totalBytes; }
        public int BytesReceived { get; private set; }
        public int TotalBytes { get; private set; }
    }

    public class SendProgressHandlerArgs : ReceiveProgressHandlerArgs
    {
        /// <summary>
        /// bytesSent goes to the base constructor, so the sent count is read through the inherited
        /// BytesReceived property. There is no BytesSent member.
        /// </summary>
        public SendProgressHandlerArgs(int bytesSent, int totalBytes) : base(bytesSent, totalBytes) { }
    }

    public class DeviceDetectedHandlerArgs : EventArgs
    {
        /// <summary>
        /// The list reference is kept as passed, so later additions by the sender show up in
        /// DeviceInfo.
        /// </summary>
        public DeviceDetectedHandlerArgs(List<CalvonexDeviceInfo> deviceInfo) { DeviceInfo = deviceInfo; }
        public List<CalvonexDeviceInfo> DeviceInfo { get; private set; }
    }

    public class EIDevDetectedHandlerArgs : EventArgs
    {
        /// <summary>
        /// Single-device counterpart of DeviceDetectedHandlerArgs.
        /// </summary>
        public EIDevDetectedHandlerArgs(CalvonexDeviceInfo deviceInfo) { DeviceInfo = deviceInfo; }
        public CalvonexDeviceInfo DeviceInfo { get; private set; }
    }

    public class BroadcastReceivedReplyHandlerArgs : EventArgs
    {
        public BroadcastReceivedReplyHandlerArgs(List<CalvonexBroadcastClient> clientList) { ClientList = clientList; }
        public List<CalvonexBroadcastClient> ClientList { get; private set; }
    }

    public class BBReplyHandlerArgs : EventArgs
    {
        /// <summary>
        /// Every overload chains down to this one, so Command and Reply are always set. Any field
        /// an overload does not take keeps its default: Status null, Message null, InSetupMode
        /// false. For example, new BBReplyHandlerArgs("x", true, true) gives Status null and
        /// InSetupMode true.
        /// </summary>
        public BBReplyHandlerArgs(string command, bool reply) { Command = command; Reply = reply; }
        public BBReplyHandlerArgs(string command, bool reply, bool inSetupMode) : this(command, reply) { InSetupMode = inSetupMode; }
        public BBReplyHandlerArgs(string command, bool reply, bool? status, string message) : this(command, reply) { Status = status; Message = message; }
        /// <summary>
        /// Goes through the status overload first and then sets InSetupMode, so all five fields are
        /// filled.
        /// </summary>
        public BBReplyHandlerArgs(string command, bool reply, bool? status, string message, bool inSetupMode) : this(command, reply, status, message) { InSetupMode = inSetupMode; }
        public string Command { get; private set; }
        public bool Reply { get; private set; }
        public bool? Status { get; private set; }
        public string Message { get; private set; }
        public bool InSetupMode { get; private set; }
    }

    public class BBReplyHandlerArgs_PR : EventArgs
    {
        public BBReplyHandlerArgs_PR(string command, bool reply) { Command = command; Reply = reply; }
        /// <summary>
        /// Success is a string, separate from the bool? Status. The two-argument overload leaves
        /// both of them null.
        /// </summary>
        public BBReplyHandlerArgs_PR(string command, bool reply, bool? status, string success, string message) : this(command, reply) { Status = status; Success = success; Message = message; }
        public string Command { get; private set; }
        public bool Reply { get; private set; }
        public bool? Status { get; private set; }
        public string Success { get; private set; }
        public string Message { get; private set; }
    }

    public class AddUsernameHandlerArgs : EventArgs
    {
        /// <summary>
        /// Every overload sets Command and Reply through this one. The status form leaves Username
        /// and Password null and UserId 0. The credentials form leaves Status and Message null.
        /// </summary>
        public AddUsernameHandlerArgs(string command, bool reply) { Command = command; Reply = reply; }
        public AddUsernameHandlerArgs(string command, bool reply, bool? status, string message) : this(command, reply) { Status = status; Message = message; }
        public AddUsernameHandlerArgs(string command, bool reply, string username, string password, int userId) : this(command, reply) { Username = username; Password = password; UserId = userId; }
        public string Command { get; private set; }
        public bool Reply { get; private set; }
        public bool? Status { get; private set; }
        public string Message { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public int UserId { get; private set; }
    }

    public class ScheduleDeviceRTCSyncArgs : EventArgs
    {
        /// <summary>
        /// Stores the DateTime unchanged. The string overload below converts its text and then ends
        /// here.
        /// </summary>
        public ScheduleDeviceRTCSyncArgs(string command, bool syncAtStartup, int scheduleType, DateTime time)
        {
            Command = command;
            SyncAtStartup = syncAtStartup;
            ScheduleType = scheduleType;
            Time = time;
        }

        /// <summary>
        /// Time as "HH:mm" (today's date); text that does not parse gives midnight.
        /// </summary>
        public ScheduleDeviceRTCSyncArgs(string command, bool syncAtStartup, int scheduleType, string time)
            : this(command, syncAtStartup, scheduleType, DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : DateTime.Today)
        {
        }

        public string Command { get; private set; }
        public bool SyncAtStartup { get; private set; }
        public int ScheduleType { get; private set; }
        /// <summary>
        /// With the string overload, "07:30" gives today's date at 07:30. Null, "" or "abc" fail
        /// TryParse and give DateTime.Today, which is today at 00:00.
        /// </summary>
        public DateTime Time { get; private set; }
    }

    public class ReadSensorLogHandlerArgs : EventArgs
    {
        /// <summary>
        /// TotalSensorLogLoad is stored apart from SensorLogList, and the constructor does not
        /// compare it with the list's Count.
        /// </summary>
        public ReadSensorLogHandlerArgs(int totalSensorLogLoad, List<CalvonexSensorLog.SensorData> sensorLogList) { TotalSensorLogLoad = totalSensorLogLoad; SensorLogList = sensorLogList; }
        public int TotalSensorLogLoad { get; private set; }
        public List<CalvonexSensorLog.SensorData> SensorLogList { get; private set; }
    }

    public class ReceivedRFCommHandlerArgs : EventArgs
    {
        /// <summary>
        /// rfId is either dotted decimal ("10.200.3.255") or 8 hex digits ("0AC803FF"); RFID holds the four numbers.
        /// </summary>
        public ReceivedRFCommHandlerArgs(string command, string rfId, int rfChannel)
        {
            Command = command;
            RFChannel = rfChannel;
            // RFID is created before the empty check, so it is never null, and any slot not filled
            // stays 0. For example, null or "" gives {0,0,0,0}.
            RFID = new int[4];
            if (string.IsNullOrEmpty(rfId))
                return;
            // Any '.' selects the dotted form, even in a string that is otherwise hex digits.
            if (rfId.Contains("."))
            {
                // Only the first four parts are read: "10.200" gives {10,200,0,0}, and a fifth
                // part is ignored. int.Parse throws FormatException on an empty or non-numeric
                // part, so "10..3.255" throws. Values are not limited to 0–255.
                var parts = rfId.Split('.');
                for (int i = 0; i < 4 && i < parts.Length; i++)
                    RFID[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            else
            {
                // Reads two characters per slot while a full pair remains, so "0AC803FF" gives 10,
                // 200, 3, 255. An odd trailing character and anything after the eighth character
                // are skipped: "0AC80" gives {10,200,0,0}. A pair that is not hex, such as "G1",
                // throws FormatException.
                for (int i = 0; i < 4 && i * 2 + 2 <= rfId.Length; i++)
                    RFID[i] = int.Parse(rfId.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
        }

        public string Command { get; private set; }
        public int[] RFID { get; private set; }
        public int RFChannel { get; private set; }
    }

    public class ReceivedRIDHandlerArgs : EventArgs
    {
        public ReceivedRIDHandlerArgs(int rid) { RID = rid; }
        public int RID { get; private set; }
    }

    public class ReceivedCalvonexSystemSettingsHandlerArgs : EventArgs
    {
        /// <summary>
        /// Passes the settings object, with its AlarmLightDuration, by reference.
        /// </summary>
        public ReceivedCalvonexSystemSettingsHandlerArgs(CalvonexSystemSettingsHandler systemSettings) { SystemSettings = systemSettings; }
        public CalvonexSystemSettingsHandler SystemSettings { get; private set; }
    }

    public class CommandModeReceivedHandlerArgs : EventArgs
    {
        public CommandModeReceivedHandlerArgs(CalvonexProgrammingModeHandler programmingModeHandler) { ProgrammingModeHandler = programmingModeHandler; }
        public CalvonexProgrammingModeHandler ProgrammingModeHandler { get; private set; }
    }

    public class FirmwareStatusHandlerArgs : EventArgs
    {
        /// <summary>
        /// Holds the status object as passed; nothing is read from it or copied here.
        /// </summary>
        public FirmwareStatusHandlerArgs(CalvonexGatewayFirmwareStatus status) { Status = status; }
        public CalvonexGatewayFirmwareStatus Status { get; private set; }
    }
}

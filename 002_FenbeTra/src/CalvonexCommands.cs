using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeTra
{
    /*
     * Gateway protocol (TCP, UTF-8). Client -> gateway: one JSON object + "\r\n". Gateway -> client: JSON + "\n\r\n".
     * Relay adds "Target":"<gateway serial>" to each request (InsertTargetGatewayParam) except ServerPing/ServerInfo;
     * the bare text "ServerPing" is also sent to the relay.
     * Request = {"Command":"<builder name minus Command/_Command>", params}. S=SerialNo string, no params = {"Command":X}.
     *   Ping, ServerInfo, GetSystemInfo, GetDevices, GetSystemSetting, BBUpdateIDev, StartRetrieveComm, StopRetrieveComm,
     *   GetRFComm, GetRID, GetScheduleDeviceRTCSync, SkipPRWaitUserPressButton: no params
     *   ServerIdentity {Location:int, UserName, Password, SerialNo}
     *   Login {UserName, Hash}  Hash = lowercase hex SHA-256 of UTF-8 (password + Seed of the GatewayInfo push)
     *   AddUsers {UserName, Password}   SetUserProp {UserId:int, UserName}   SetSystemSetting {AlarmLightDuration:int}
     *   GetFireLevel {S}  SetFireLevel {S, SwitchNo, FireLevel 0-100}  SetDelayTimer {S, SwitchNo, Action:int, Minutes:int}
     *   CancelDelayTimer {S, SwitchNo}
     *   EnterSetupMode / ExitSetupMode {Force:bool}   Start/StopDetect{SmartSwitch,Sensor,SirenSensor,PocketRemote,
     *   AlarmInterface} {NewDevice:bool}   AddDevice {S, NewDevice:bool}   DeleteDevice {S, Force:bool}   (bools default false)
     *   SensorStatus, ReadSensorLog, ReadWAProp, GetSensorCommands, GetIOInterfaceCommands, GetPocketRemoteCommands {S}
     *   SetSensorProp / SetPocketRemoteProp / SetIOInterfacePropAdvanced {S, "<prop>": value}  value as given: number,
     *     bool, or string (callers pre-quote strings; unquoted non-JSON text is sent as a string)
     *   SetSensorTimerProp {S, AmbientTimer1Enable:bool, AmbientTimer1Start, AmbientTimer1Stop, AmbientTimer2Enable/Start/Stop,
     *     Timer1Enable/Start/Stop, Timer2Enable/Start/Stop}  Start/Stop = "yyyy-MM-ddTHH:mm:ss" or null
     *   SetIOInterfacePropSensorList {S (the sensor), Area:int}
     *   PressPocketRemoteButton {S, Button:1-5, LongPress:bool}
     *   SetPocketRemoteCommands {S, PRStates:[[short,long] x 5 buttons]} (scripts)
     *   SetRFComm, SetAllSmartSwitchRHC, SetAllPocketRemoteRHC, SetSensorsRHC, SetIOInterfaceRHC {RFID:"8 hex", RFChannel:int}
     *   SetDeviceCommSetting {S, FollowComm:int}   SetRID {RID:int}   SyncTimeNow {Time:"yyyy-MM-ddTHH:mm:ssZ" UTC}
     *   SetScheduleDeviceRTCSync {SyncAtStartup:bool, ScheduleType:0-8, Time:"HH:mm"}
     *   UpdateGatewayFirmware, UpdateDaemonSoftware {Url}   UpdateFirmware {S, Url}
     * Replies: every gateway message has "Command". Ack = {Command, Reply:true, Status:bool, Message} (Status/Message optional).
     *   GatewayInfo {Seed} pushed on connect        ServerInfo {ServerVersion, ProtocolVersion}     ServerIdentity {}
     *   Login {Reply, Status, Message}              GetSystemInfo {DeviceTime, EIDevSerialNo, EIDevVersion,
     *   EIDevBootloaderVersion, Software, EIDevCheckSum, RFID:"8 hex", RFChannel}
     *   GetDevices {SmartSwitchList:[{...,SwitchList:[...]}], SensorList, AlarmData, DeviceInfoList, PocketRemoteList} (send all)
     *   GetFireLevel / SetFireLevel / SetDelayTimer / CancelDelayTimer {SerialNo, SwitchList:[buttons]} -> UpdateData;
     *     without SerialNo (a refusal) an ack
     *   SensorStatus {Sensor:{SerialNo,...}} -> UpdateStatus    ReadWAProp = ack + optional AlarmData:{alarm}
     *   WirelessAlarmStatus {AlarmData:{alarm}}     DeviceDetect {SerialNo, UserSerialNo, ModelNo, ModelName, TotalSW,
     *   SensorType, RFID:"a.b.c.d", RFChannel, Version}  (ModelNo 229 = gateway button press)
     *   ReadSensorLog {TotalSensorLogLoad, SensorLogList:[{DateTime, SensorStatus:bool, AmbientLight:int}]}
     *   GetRFComm {RFID:"8 hex", RFChannel}   GetRID {RID}   GetSystemSetting {AlarmLightDuration}
     *   GetScheduleDeviceRTCSync {SyncAtStartup, ScheduleType, Time:"HH:mm"}
     *   AddUsers {Reply, UserName, Password, UserId} or {Reply, Status:false, Message}
     *   EnterSetupMode / ExitSetupMode = ack + InSetupMode:bool
     *   PocketRemoteRHC {Reply, Status, Success:"<remote serial>", Message} one per remote during SetAllPocketRemoteRHC
     *   GetSensorCommands / GetIOInterfaceCommands {SerialNo, States:[script,...]}  GetPocketRemoteCommands {SerialNo,
     *   PRStates:[[short,long] x 5]}   FirmwareStatus {SerialNo, Reply, Status:"<EFirmwareUpdateStatus name>", Message}
     *   AntennaStatus {IsAttached:bool}   status {Value:"...MaxOutQueueReached..." | "Server side error occurred..."}
     *   Any other request name, and RetrieveComm, CompleteSetAllPocketRemoteRHC, UpdateSensor, UpdatePR,
     *   EnterBootloaderMode: ack. Unknown names are logged. A reply with the request's Command (or "status") ends
     *   the client's wait for a progress command; answer each one within its timeout (usually 15 s).
     * Scripts (States): one command per line, words split on spaces, "quoted strings" (see CalvonexScriptParser).
     */
    public static class CalvonexCommands
    {
        public static string CurrentSendCommand = string.Empty;
        public static string CurrentReceiveCommand = string.Empty;
        public static string PendingDeleteCommand = string.Empty;
        public static bool RequiresPairing;
        public static bool IsDeleteCommand;

        private static readonly HashSet<string> AckCommands = new HashSet<string>
        {
            "Ping", "SetUserProp", "SetSystemSetting", "AddDevice", "DeleteDevice", "BBUpdateIDev", "StartRetrieveComm",
            "StopRetrieveComm", "RetrieveComm", "StartDetectSmartSwitch", "StopDetectSmartSwitch", "StartDetectSensor",
            "StopDetectSensor", "StartDetectSirenSensor", "StopDetectSirenSensor", "StartDetectPocketRemote",
            "StopDetectPocketRemote", "StartDetectAlarmInterface", "StopDetectAlarmInterface", "SetSensorProp",
            "SetSensorTimerProp", "UpdateSensor", "SetIOInterfacePropAdvanced", "SetIOInterfacePropSensorList",
            "PressPocketRemoteButton", "SetPocketRemoteProp", "UpdatePR", "SetPocketRemoteCommands", "SetSensorCommands",
            "SetIOInterfaceCommands", "SetRFComm", "SetAllSmartSwitchRHC", "SetAllPocketRemoteRHC",
            "CompleteSetAllPocketRemoteRHC", "SetSensorsRHC", "SetIOInterfaceRHC", "SkipPRWaitUserPressButton",
            "SetDeviceCommSetting", "SetRID", "SyncTimeNow", "SetScheduleDeviceRTCSync", "UpdateGatewayFirmware",
            "UpdateDaemonSoftware", "UpdateFirmware", "EnterBootloaderMode"
        };

        #region Reply side
        public static void Parse(CalvonexNetworkHandler2 handler, JObject data)
        {
            Dispatch(handler, data);
        }

        public static void Parse(CalvonexNetworkHandler handler, JObject data)
        {
            Dispatch(handler, data);
        }

        public static bool IsCommandsPaired(CalvonexNetworkHandler2 handler)
        {
            return IsPaired();
        }

        public static bool IsCommandsPaired(CalvonexNetworkHandler handler)
        {
            return IsPaired();
        }

        /// <summary>
        /// A reply pairs with the pending request when it carries the same Command, or is an error ("status").
        /// </summary>
        private static bool IsPaired()
        {
            string sent = CommandName(CurrentSendCommand);
            string received = CommandName(CurrentReceiveCommand);
            return sent != null && received != null && (sent == received || received == "status");
        }

        private static string CommandName(string json)
        {
            if (string.IsNullOrEmpty(json) || !json.TrimStart().StartsWith("{"))
            {
                return null;
            }
            try
            {
                return (string)JObject.Parse(json)["Command"];
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Both handler classes have the same reply methods (the old one lacks the firmware and identity ones), so one
        /// table serves both; a method the handler lacks logs the message as unknown.
        /// </summary>
        private static void Dispatch(dynamic handler, JObject data)
        {
            string command = (string)data["Command"];
            try
            {
                switch (command)
                {
                    case "GatewayInfo":
                        handler.CheckGatewayProtocolVersion(data.ToObject<GatewayInfo>());
                        return;
                    case "ServerInfo":
                        handler.CheckServerProtocolVersion(data.ToObject<ServerInfo>());
                        return;
                    case "ServerIdentity":
                        handler.HandleServerIdentity(data);
                        return;
                    case "Login":
                        handler.AuthenticatingData(data.ToObject<CalvonexLoginInfo>());
                        return;
                    case "GetSystemInfo":
                        handler.GetSystemInfo(data.ToObject<CalvonexGatewayInfoHandler>());
                        return;
                    case "GetDevices":
                        handler.GetDevices(data.ToObject<CalvonexSmartDataHandler>());
                        return;
                    case "GetFireLevel":
                    case "SetFireLevel":
                    case "SetDelayTimer":
                    case "CancelDelayTimer":
                        if (data["SerialNo"] == null)
                        {
                            handler.ServerReply(data);
                            return;
                        }
                        handler.GetFireLevel(data);
                        return;
                    case "SensorStatus":
                        handler.SensorStatus(data);
                        return;
                    case "WirelessAlarmStatus":
                        handler.WirelessAlarmStatus(data["AlarmData"].ToObject<CalvonexWirelessAlarm>());
                        return;
                    case "ReadWAProp":
                        if (data["AlarmData"] != null && data["AlarmData"].Type == JTokenType.Object)
                        {
                            handler.WirelessAlarmStatus(data["AlarmData"].ToObject<CalvonexWirelessAlarm>());
                        }
                        handler.ServerReply(data);
                        return;
                    case "DeviceDetect":
                        handler.DeviceDetectResults(data.ToObject<CalvonexDeviceInfo>());
                        return;
                    case "ReadSensorLog":
                        handler.ServerReadSensorLog(data.ToObject<CalvonexSensorLog>());
                        return;
                    case "GetRFComm":
                        handler.ServerReceivedRFComm(data);
                        return;
                    case "GetRID":
                        handler.ServerReceivedRID(data);
                        return;
                    case "GetScheduleDeviceRTCSync":
                        handler.ServerGetScheduleDeviceRTCSync(data);
                        return;
                    case "GetSystemSetting":
                        handler.ServerGetSystemSetting(data.ToObject<CalvonexSystemSettingsHandler>());
                        return;
                    case "AddUsers":
                        handler.ProcessUsername(data);
                        return;
                    case "EnterSetupMode":
                    case "ExitSetupMode":
                        handler.EnterSetupModeReply(data);
                        return;
                    case "PocketRemoteRHC":
                        handler.ServerReply_PR(data);
                        return;
                    case "GetSensorCommands":
                        handler.HandleSensorCommandMode(data);
                        return;
                    case "GetPocketRemoteCommands":
                        handler.HandlePocketRemoteCommandMode(data);
                        return;
                    case "GetIOInterfaceCommands":
                        handler.HandleIOInterfaceCommandMode(data);
                        return;
                    case "FirmwareStatus":
                        handler.HandleFirmwareStatus(data.ToObject<CalvonexGatewayFirmwareStatus>());
                        return;
                    case "AntennaStatus":
                        handler.AntennaStatus((bool)data["IsAttached"]);
                        return;
                    case "status":
                        handler.ErrorStatus(data.ToObject<ErrorStatusHandler>());
                        return;
                }
                if (command != null && AckCommands.Contains(command))
                {
                    handler.ServerReply(data);
                    return;
                }
            }
            catch (RuntimeBinderException)
            {
            }
            handler.LogUnknownCommand(data);
        }
        #endregion

        #region Request side
        private static string Build(string command, params object[] nameValues)
        {
            var json = new JObject { { "Command", command } };
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                json[(string)nameValues[i]] = nameValues[i + 1] as JToken ?? (nameValues[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(nameValues[i + 1]));
            }
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// A property value as the callers give it: numbers and "True"/"False" as such, pre-quoted or other JSON as
        /// parsed, anything else as a plain string.
        /// </summary>
        private static JToken RawValue(object value)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            if (value is bool || value is int || value is long || value is double || value is decimal || value is float)
            {
                return JToken.FromObject(value);
            }
            string text = value.ToString();
            bool flag;
            if (bool.TryParse(text, out flag))
            {
                return new JValue(flag);
            }
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonException)
            {
                return new JValue(text);
            }
        }

        private static string Time(DateTime? time)
        {
            return time.HasValue ? time.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null;
        }

        public static string InsertTargetGatewayParam(string command, string serialNo)
        {
            if (string.IsNullOrEmpty(command) || !command.TrimStart().StartsWith("{"))
            {
                return command;
            }
            JObject json = JObject.Parse(command);
            json["Target"] = serialNo;
            return json.ToString(Formatting.None);
        }

        public static string PingCommand() { return Build("Ping"); }

        public static string ServerInfoCommand() { return Build("ServerInfo"); }

        public static string ServerIdentityCommand(int locationId, string userName, string password, string serialNo)
        {
            return Build("ServerIdentity", "Location", locationId, "UserName", userName, "Password", password, "SerialNo", serialNo);
        }

        public static string LoginCommand(string seed, string userName, string password)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((password ?? string.Empty) + (seed ?? string.Empty)));
                return Build("Login", "UserName", userName, "Hash", string.Concat(hash.Select(b => b.ToString("x2"))));
            }
        }

        public static string AddUsersCommand(string userName, string password) { return Build("AddUsers", "UserName", userName, "Password", password); }

        public static string SetUserPropCommand(int userId, string userName) { return Build("SetUserProp", "UserId", userId, "UserName", userName); }

        public static string GetSystemInfoCommand() { return Build("GetSystemInfo"); }

        public static string GetDevicesCommand() { return Build("GetDevices"); }

        public static string GetSystemSettingCommand() { return Build("GetSystemSetting"); }

        public static string SetSystemSettingCommand(int alarmLightDuration) { return Build("SetSystemSetting", "AlarmLightDuration", alarmLightDuration); }

        public static string GetFireLevelCommand(string serialNo) { return Build("GetFireLevel", "SerialNo", serialNo); }

        public static string SetFireLevelCommand(string serialNo, int switchNo, int fireLevel)
        {
            return Build("SetFireLevel", "SerialNo", serialNo, "SwitchNo", switchNo, "FireLevel", fireLevel);
        }

        public static string SetDelayTimerCommand(string serialNo, int switchNo, int action, int minutes)
        {
            return Build("SetDelayTimer", "SerialNo", serialNo, "SwitchNo", switchNo, "Action", action, "Minutes", minutes);
        }

        public static string CancelDelayTimerCommand(string serialNo, int switchNo) { return Build("CancelDelayTimer", "SerialNo", serialNo, "SwitchNo", switchNo); }

        public static string EnterSetupModeCommand(bool force = false) { return Build("EnterSetupMode", "Force", force); }

        public static string ExitSetupModeCommand(bool force = false) { return Build("ExitSetupMode", "Force", force); }

        public static string StartDetectSmartSwitchCommand(bool newDevice = false) { return Build("StartDetectSmartSwitch", "NewDevice", newDevice); }

        public static string StopDetectSmartSwitchCommand(bool newDevice = false) { return Build("StopDetectSmartSwitch", "NewDevice", newDevice); }

        public static string StartDetectSensorCommand(bool newDevice = false) { return Build("StartDetectSensor", "NewDevice", newDevice); }

        public static string StopDetectSensorCommand(bool newDevice = false) { return Build("StopDetectSensor", "NewDevice", newDevice); }

        public static string StartDetectSirenSensorCommand(bool newDevice = false) { return Build("StartDetectSirenSensor", "NewDevice", newDevice); }

        public static string StopDetectSirenSensorCommand(bool newDevice = false) { return Build("StopDetectSirenSensor", "NewDevice", newDevice); }

        public static string StartDetectPocketRemoteCommand(bool newDevice = false) { return Build("StartDetectPocketRemote", "NewDevice", newDevice); }

        public static string StopDetectPocketRemoteCommand(bool newDevice = false) { return Build("StopDetectPocketRemote", "NewDevice", newDevice); }

        public static string StartDetectAlarmInterfaceCommand(bool newDevice = false) { return Build("StartDetectAlarmInterface", "NewDevice", newDevice); }

        public static string StopDetectAlarmInterfaceCommand(bool newDevice = false) { return Build("StopDetectAlarmInterface", "NewDevice", newDevice); }

        public static string AddDeviceCommand(string serialNo, bool newDevice) { return Build("AddDevice", "SerialNo", serialNo, "NewDevice", newDevice); }

        public static string DeleteDeviceCommand(string serialNo, bool force = false) { return Build("DeleteDevice", "SerialNo", serialNo, "Force", force); }

        public static string BBUpdateIDevCommand() { return Build("BBUpdateIDev"); }

        public static string StartRetrieveCommCommand() { return Build("StartRetrieveComm"); }

        public static string StopRetrieveCommCommand() { return Build("StopRetrieveComm"); }

        public static string SensorStatusCommand(string serialNo) { return Build("SensorStatus", "SerialNo", serialNo); }

        public static string ReadSensorLogCommand(string serialNo) { return Build("ReadSensorLog", "SerialNo", serialNo); }

        public static string GetSensorCommands_Command(string serialNo) { return Build("GetSensorCommands", "SerialNo", serialNo); }

        public static string SetSensorCommands_Command(string serialNo, List<string> states) { return Build("SetSensorCommands", "SerialNo", serialNo, "States", JToken.FromObject(states)); }

        public static string SetSensorPropCommand(string serialNo, string prop, object value) { return Build("SetSensorProp", "SerialNo", serialNo, prop, RawValue(value)); }

        public static string SetSensorTimerPropCommand(string serialNo,
            bool ambientTimer1Enable, DateTime? ambientTimer1Start, DateTime? ambientTimer1Stop,
            bool ambientTimer2Enable, DateTime? ambientTimer2Start, DateTime? ambientTimer2Stop,
            bool timer1Enable, DateTime? timer1Start, DateTime? timer1Stop,
            bool timer2Enable, DateTime? timer2Start, DateTime? timer2Stop)
        {
            return Build("SetSensorTimerProp", "SerialNo", serialNo,
                "AmbientTimer1Enable", ambientTimer1Enable, "AmbientTimer1Start", Time(ambientTimer1Start), "AmbientTimer1Stop", Time(ambientTimer1Stop),
                "AmbientTimer2Enable", ambientTimer2Enable, "AmbientTimer2Start", Time(ambientTimer2Start), "AmbientTimer2Stop", Time(ambientTimer2Stop),
                "Timer1Enable", timer1Enable, "Timer1Start", Time(timer1Start), "Timer1Stop", Time(timer1Stop),
                "Timer2Enable", timer2Enable, "Timer2Start", Time(timer2Start), "Timer2Stop", Time(timer2Stop));
        }

        public static string ReadWAPropCommand(string serialNo) { return Build("ReadWAProp", "SerialNo", serialNo); }

        public static string SetIOInterfacePropAdvancedCommand(string serialNo, string prop, object value)
        {
            return Build("SetIOInterfacePropAdvanced", "SerialNo", serialNo, prop, RawValue(value));
        }

        public static string SetIOInterfacePropSensorListCommand(string sensorSerialNo, int area)
        {
            return Build("SetIOInterfacePropSensorList", "SerialNo", sensorSerialNo, "Area", area);
        }

        public static string GetIOInterfaceCommands_Command(string serialNo) { return Build("GetIOInterfaceCommands", "SerialNo", serialNo); }

        public static string SetIOInterfaceCommands_Command(string serialNo, List<string> states) { return Build("SetIOInterfaceCommands", "SerialNo", serialNo, "States", JToken.FromObject(states)); }

        /// <summary>The app passes true for a tap and false for a long press.</summary>
        public static string PressPocketRemoteButtonCommand(string serialNo, int button, bool shortPress)
        {
            return Build("PressPocketRemoteButton", "SerialNo", serialNo, "Button", button, "LongPress", !shortPress);
        }

        public static string SetPocketRemotePropCommand(string serialNo, string prop, object value) { return Build("SetPocketRemoteProp", "SerialNo", serialNo, prop, RawValue(value)); }

        public static string GetPocketRemoteCommands_Command(string serialNo) { return Build("GetPocketRemoteCommands", "SerialNo", serialNo); }

        /// <summary>
        /// Short-press scripts of buttons 1-5, then their long-press scripts.
        /// </summary>
        public static string SetPocketRemoteCommands_Command(string serialNo, string short1, string short2, string short3, string short4, string short5,
            string long1, string long2, string long3, string long4, string long5)
        {
            var states = new List<List<string>>
            {
                new List<string> { short1, long1 }, new List<string> { short2, long2 }, new List<string> { short3, long3 },
                new List<string> { short4, long4 }, new List<string> { short5, long5 }
            };
            return Build("SetPocketRemoteCommands", "SerialNo", serialNo, "PRStates", JToken.FromObject(states));
        }

        public static string GetRFCommCommand() { return Build("GetRFComm"); }

        public static string SetRFCommCommand(string rfid, int rfChannel) { return Build("SetRFComm", "RFID", rfid, "RFChannel", rfChannel); }

        public static string SetAllSmartSwitchRHCCommand(string rfid, int rfChannel) { return Build("SetAllSmartSwitchRHC", "RFID", rfid, "RFChannel", rfChannel); }

        public static string SetAllPocketRemoteRHCCommand(string rfid, int rfChannel) { return Build("SetAllPocketRemoteRHC", "RFID", rfid, "RFChannel", rfChannel); }

        public static string SetSensorsRHCCommand(string rfid, int rfChannel) { return Build("SetSensorsRHC", "RFID", rfid, "RFChannel", rfChannel); }

        public static string SetIOInterfaceRHCCommand(string rfid, int rfChannel) { return Build("SetIOInterfaceRHC", "RFID", rfid, "RFChannel", rfChannel); }

        public static string SkipPRWaitUserPressButtonCommand() { return Build("SkipPRWaitUserPressButton"); }

        public static string SetDeviceCommSettingCommand(string serialNo, int followComm) { return Build("SetDeviceCommSetting", "SerialNo", serialNo, "FollowComm", followComm); }

        public static string GetRIDCommand() { return Build("GetRID"); }

        public static string SetRIDCommand(int rid) { return Build("SetRID", "RID", rid); }

        public static string SyncTimeNowCommand(DateTime utcTime)
        {
            return Build("SyncTimeNow", "Time", utcTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }

        public static string GetScheduleDeviceRTCSyncCommand() { return Build("GetScheduleDeviceRTCSync"); }

        public static string SetScheduleDeviceRTCSyncCommand(bool syncAtStartup, int scheduleType, string time)
        {
            return Build("SetScheduleDeviceRTCSync", "SyncAtStartup", syncAtStartup, "ScheduleType", scheduleType, "Time", time);
        }

        public static string UpdateGatewayFirmwareCommand(string url) { return Build("UpdateGatewayFirmware", "Url", url); }

        public static string UpdateDaemonSoftwareCommand(string url) { return Build("UpdateDaemonSoftware", "Url", url); }

        public static string UpdateFirmwareCommand(string serialNo, string url) { return Build("UpdateFirmware", "SerialNo", serialNo, "Url", url); }
        #endregion
    }
}

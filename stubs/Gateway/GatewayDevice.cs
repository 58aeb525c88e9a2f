// Stand-in for the Calvonex gateway device: answers discovery on UDP 7999 and the JSON commands of
// 002_FenbeTra/src/CalvonexCommands.cs on TCP 127.0.0.1, from and into a GatewayState. Sends only to 127.0.0.1/8.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public class GatewayDevice : IDisposable
    {
        public const int DiscoveryPort = 7999;
        const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>SetSensorProp names kept in a sensor's TimerLightProps[0] (CalvonexSensorLightSettings).</summary>
        static readonly HashSet<string> LightSettings = new HashSet<string>
        {
            "TimerMode", "AmbientLightThreshold", "DarkAmbientLightThreshold", "BrightAmbientLightThreshold", "SamplingInterval"
        };

        /// <summary>Answered before login; every other command needs a logged-in connection.</summary>
        static readonly HashSet<string> OpenCommands = new HashSet<string> { "Ping", "Login", "EnterSetupMode", "ExitSetupMode", "AddUsers" };

        readonly List<Connection> connections = new List<Connection>();
        readonly HashSet<string> ignored = new HashSet<string>();
        readonly HashSet<string> failing = new HashSet<string>();
        TcpListener listener;
        UdpClient discovery;
        Timer clock;
        HashSet<string> waitingRemotes;
        string pendingRemoteRFID;
        int pendingRemoteRFChannel;
        bool buttonPressed;
        bool detectNewOnly;
        bool retrievingComm;

        /// <summary>Where received and sent messages are printed; null prints nothing.</summary>
        public TextWriter Log = Console.Out;

        public GatewayDevice(string dataFile, int port = 8000)
        {
            State = GatewayState.Load(dataFile);
            Port = port;
        }

        public int Port { get; }

        /// <summary>How far the device's clock is from this machine's; SyncTimeNow sets it.</summary>
        public TimeSpan ClockOffset { get; set; }

        /// <summary>The device's state; lock Sync while reading or changing it.</summary>
        public GatewayState State { get; }

        public object Sync { get; } = new object();

        public bool InSetupMode { get; private set; }

        /// <summary>The kind being detected (SmartSwitch, Sensor, SirenSensor, PocketRemote, AlarmInterface), or null.</summary>
        public string Detecting { get; private set; }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            new Thread(AcceptLoop) { IsBackground = true, Name = "Gateway accept" }.Start();
            new Thread(DiscoveryLoop) { IsBackground = true, Name = "Gateway discovery" }.Start();
            clock = new Timer(state => RunDelayTimers(), null, 1000, 1000);
        }

        public void Stop()
        {
            clock?.Dispose();
            listener?.Stop();
            discovery?.Close();
            lock (connections)
            {
                foreach (var connection in connections)
                    connection.Client.Close();
                connections.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        #region Inputs (stdin and tests)
        /// <summary>Stops or resumes answering a command, as when the device is busy or out of range.</summary>
        public void Ignore(string command, bool ignore = true)
        {
            lock (ignored)
            {
                if (ignore) ignored.Add(command); else ignored.Remove(command);
            }
        }

        /// <summary>Answers a command with Status false (the device refusing it) and changes nothing, or stops doing so.</summary>
        public void Fail(string command, bool fail = true)
        {
            lock (failing)
            {
                if (fail) failing.Add(command); else failing.Remove(command);
            }
        }

        /// <summary>The setup button: in setup mode the gateway reports its own EIDev (ModelNo 229).</summary>
        public string PressSetupButton()
        {
            JObject detect;
            lock (Sync)
            {
                if (!InSetupMode)
                    return "not in setup mode: nothing sent";
                buttonPressed = true;
                detect = DeviceDetect(new NearbyDevice
                {
                    SerialNo = State.SystemInfo.EIDevSerialNo, UserSerialNo = State.UserSerialNo, ModelNo = 229, ModelName = "IDev",
                    Version = (float)State.SystemInfo.EIDevVersion
                }, State.RFID, State.RFChannel);
            }
            Push(detect, false);
            return "EIDev reported";
        }

        /// <summary>
        /// A device in range shows up (its button pressed); it is reported while its kind is being detected. A device
        /// already added is reported too, unless detection asked for new devices only.
        /// </summary>
        public string DeviceAppears(string serialNo, int model = 0)
        {
            JObject detect;
            lock (Sync)
            {
                var device = State.Nearby.Find(d => d.SerialNo == serialNo);
                var added = State.FindDevice(serialNo);
                if (device == null && added != null)
                {
                    if (detectNewOnly)
                        return serialNo + " is already added and only new devices are detected: nothing sent";
                    device = new NearbyDevice
                    {
                        SerialNo = serialNo, UserSerialNo = added.UserSerialNo, ModelNo = added.Model, ModelName = added.Name,
                        TotalSW = (added as SmartSwitch)?.SwitchList.Count ?? 0, SensorType = (added as Sensor)?.SensorType ?? 0, Version = 1
                    };
                }
                else if (device == null)
                {
                    if (model == 0)
                        return "no device " + serialNo + " nearby (give a model number to add one)";
                    device = new NearbyDevice { SerialNo = serialNo, UserSerialNo = serialNo, ModelNo = model, TotalSW = model < 128 ? 1 : 0, Version = 1 };
                    State.Nearby.Add(device);
                }
                // While the communication settings are retrieved, the device reports its own radio settings.
                if (retrievingComm)
                    detect = DeviceDetect(device, added?.RFID ?? device.RFID ?? State.RFID, added != null ? added.RFChannel : device.RFChannel);
                else if (Detecting != GatewayState.KindOf(device.ModelNo))
                    return "not detecting " + GatewayState.KindOf(device.ModelNo) + ": nothing sent";
                else
                    detect = DeviceDetect(device, "0.0.0.0", 0);
            }
            Push(detect, true);
            return "reported " + serialNo;
        }

        public string SetSensor(string serialNo, bool open)
        {
            JObject message;
            lock (Sync)
            {
                var sensor = State.SensorList.Find(s => s.SerialNo == serialNo);
                if (sensor == null)
                    return "no sensor " + serialNo;
                sensor.SensorStatus = open ? 1 : 0;
                sensor.LastTriggerTime = Now();
                if (!State.SensorLogs.TryGetValue(serialNo, out var log))
                    State.SensorLogs[serialNo] = log = new List<SensorLogEntry>();
                log.Add(new SensorLogEntry { DateTime = sensor.LastTriggerTime.Value, SensorStatus = open });
                message = new JObject { { "Command", "SensorStatus" }, { "Sensor", JObject.FromObject(sensor) } };
            }
            Push(message, true);
            return serialNo + (open ? " open" : " closed");
        }

        public string SetSiren(bool on)
        {
            JObject message;
            lock (Sync)
            {
                if (State.AlarmData == null)
                    return "no alarm interface";
                State.AlarmData.IsSirenOn = on ? 1 : 0;
                message = new JObject { { "Command", "WirelessAlarmStatus" }, { "AlarmData", JObject.FromObject(State.AlarmData) } };
            }
            Push(message, true);
            return "siren " + (on ? "on" : "off");
        }

        /// <summary>A key on the switch itself sets a level.</summary>
        public string SetLevel(string serialNo, int switchNo, int level)
        {
            JObject message;
            lock (Sync)
            {
                var button = FindButton(serialNo, switchNo);
                if (button == null)
                    return "no switch " + serialNo + " " + switchNo;
                SetFireLevel(button, level);
                message = SwitchReply("GetFireLevel", serialNo);
            }
            Push(message, true);
            return serialNo + " " + switchNo + " = " + level;
        }

        /// <summary>A pocket remote button: confirms a pending radio change, else runs the button's script.</summary>
        public string PressRemote(string serialNo, int button, bool longPress)
        {
            var messages = new List<JObject>();
            lock (Sync)
            {
                var remote = State.PocketRemoteList.Find(r => r.SerialNo == serialNo);
                if (remote == null)
                    return "no pocket remote " + serialNo;
                if (waitingRemotes != null && waitingRemotes.Remove(serialNo))
                {
                    remote.RFID = pendingRemoteRFID;
                    remote.RFChannel = pendingRemoteRFChannel;
                    messages.Add(new JObject { { "Command", "PocketRemoteRHC" }, { "Reply", true }, { "Status", true }, { "Success", serialNo }, { "Message", "OK" } });
                    if (waitingRemotes.Count == 0)
                    {
                        waitingRemotes = null;
                        messages.Add(Ack("CompleteSetAllPocketRemoteRHC"));
                    }
                }
                else
                {
                    messages.AddRange(RunScript(RemoteScript(remote, button, longPress)));
                }
            }
            foreach (var message in messages)
                Push(message, true);
            return serialNo + " button " + button + (longPress ? " long" : string.Empty);
        }

        /// <summary>Sends a message to every connection (only logged-in ones when loggedInOnly).</summary>
        public void Push(JObject message, bool loggedInOnly)
        {
            Connection[] targets;
            lock (connections)
                targets = connections.Where(c => c.LoggedIn || !loggedInOnly).ToArray();
            foreach (var connection in targets)
                Send(connection, message);
        }
        #endregion

        #region Network
        class Connection
        {
            public TcpClient Client;
            public string Seed;
            public bool LoggedIn;
            public readonly object WriteLock = new object();
        }

        void DiscoveryLoop()
        {
            while (true)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = discovery.Receive(ref remote);
                    if (Encoding.ASCII.GetString(data) != "CalvonexGateway?" || !IPAddress.IsLoopback(remote.Address))
                        continue;
                    JObject info;
                    lock (Sync)
                        info = new JObject { { "Port", Port }, { "SerialNo", State.SerialNo }, { "UserSerialNo", State.UserSerialNo }, { "Name", State.Name } };
                    byte[] reply = Encoding.ASCII.GetBytes("CalvonexGateway " + info.ToString(Formatting.None));
                    discovery.Send(reply, reply.Length, remote);
                    Print("discovery: answered " + remote);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (discovery.Client == null)
                        return;
                }
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var connection = new Connection { Client = client, Seed = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() };
                lock (connections)
                    connections.Add(connection);
                new Thread(() => Serve(connection)) { IsBackground = true, Name = "Gateway connection" }.Start();
            }
        }

        void Serve(Connection connection)
        {
            Print("connected: " + connection.Client.Client.RemoteEndPoint);
            Send(connection, new JObject { { "Command", "GatewayInfo" }, { "Seed", connection.Seed }, { "SerialNo", State.SerialNo } });
            var stream = connection.Client.GetStream();
            var buffer = new byte[4096];
            var pending = new List<byte>();
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.AddRange(buffer.Take(count));
                    string text = Encoding.UTF8.GetString(pending.ToArray());
                    int end;
                    while ((end = text.IndexOf("\r\n", StringComparison.Ordinal)) >= 0)
                    {
                        string line = text.Substring(0, end);
                        text = text.Substring(end + 2);
                        if (line.Length > 0)
                            Receive(connection, line);
                    }
                    pending = new List<byte>(Encoding.UTF8.GetBytes(text));
                }
            }
            catch (Exception)
            {
            }
            lock (connections)
                connections.Remove(connection);
            connection.Client.Close();
            Print("connection closed");
        }

        /// <summary>How long the device takes to answer a command.</summary>
        public int AnswerMillis = 30;

        void Receive(Connection connection, string line)
        {
            Print("<< " + line);
            JObject request;
            try
            {
                // Dates stay text: the commands' own formats are read below.
                request = JsonConvert.DeserializeObject<JObject>(line, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException)
            {
                Print("not a command: ignored");
                return;
            }
            string command = (string)request?["Command"] ?? string.Empty;
            lock (ignored)
            {
                if (ignored.Contains(command))
                {
                    Print("not answering " + command);
                    return;
                }
            }
            // A device takes a moment to answer; the app's screens subscribe to a reply just after sending its command.
            Thread.Sleep(AnswerMillis);
            List<JObject> replies;
            lock (failing)
            {
                if (failing.Contains(command))
                {
                    Send(connection, Ack(command, false, "The device refused " + command));
                    return;
                }
            }
            lock (Sync)
            {
                if (!connection.LoggedIn && !OpenCommands.Contains(command))
                    replies = new List<JObject> { Error("please log in first") };
                else
                {
                    try
                    {
                        replies = Handle(connection, command, request);
                    }
                    catch (Exception e)
                    {
                        replies = new List<JObject> { Error("bad " + command + " request: " + e.Message) };
                    }
                }
            }
            if (replies == null)
            {
                Print("unknown command " + command + ": no reply");
                return;
            }
            foreach (var reply in replies)
                Send(connection, reply);
        }

        void Send(Connection connection, JObject message)
        {
            string json = message.ToString(Formatting.None);
            byte[] bytes = Encoding.UTF8.GetBytes(json + "\n\r\n");
            try
            {
                lock (connection.WriteLock)
                    connection.Client.GetStream().Write(bytes, 0, bytes.Length);
                Print(">> " + json);
            }
            catch (Exception e)
            {
                Print("send failed: " + e.Message);
            }
        }

        void Print(string text)
        {
            var log = Log;
            if (log != null)
                lock (log)
                    log.WriteLine(text);
        }
        #endregion

        #region Commands
        List<JObject> Handle(Connection connection, string command, JObject r)
        {
            string serialNo = (string)r["SerialNo"];
            switch (command)
            {
                case "Ping":
                    return One(Ack(command));
                case "Login":
                    return One(Login(connection, (string)r["UserName"], (string)r["Hash"]));
                case "AddUsers":
                    return One(AddUser(connection, (string)r["UserName"], (string)r["Password"]));
                case "SetUserProp":
                {
                    var user = State.Users.Find(u => u.UserId == (int)r["UserId"]);
                    if (user == null)
                        return One(Ack(command, false, "No such user"));
                    user.UserName = (string)r["UserName"];
                    return One(Ack(command));
                }
                case "GetSystemInfo":
                    return One(new JObject
                    {
                        { "Command", command }, { "DeviceTime", Now().ToString(TimeFormat, CultureInfo.InvariantCulture) },
                        { "EIDevSerialNo", State.SystemInfo.EIDevSerialNo }, { "EIDevVersion", State.SystemInfo.EIDevVersion },
                        { "EIDevBootloaderVersion", State.SystemInfo.EIDevBootloaderVersion }, { "Software", State.SystemInfo.Software },
                        { "EIDevCheckSum", State.SystemInfo.EIDevCheckSum }, { "RFID", State.RFID }, { "RFChannel", State.RFChannel }
                    });
                case "GetDevices":
                    return One(new JObject
                    {
                        { "Command", command }, { "SmartSwitchList", JArray.FromObject(State.SmartSwitchList) },
                        { "SensorList", JArray.FromObject(State.SensorList) },
                        { "AlarmData", State.AlarmData == null ? JValue.CreateNull() : JObject.FromObject(State.AlarmData) },
                        { "DeviceInfoList", new JArray() }, { "PocketRemoteList", JArray.FromObject(State.PocketRemoteList) }
                    });
                case "GetSystemSetting":
                    return One(new JObject { { "Command", command }, { "AlarmLightDuration", State.AlarmLightDuration } });
                case "SetSystemSetting":
                    State.AlarmLightDuration = (int)r["AlarmLightDuration"];
                    return One(Ack(command));

                case "GetFireLevel":
                case "SetFireLevel":
                case "SetDelayTimer":
                case "CancelDelayTimer":
                {
                    if (State.SmartSwitchList.Find(s => s.SerialNo == serialNo) == null)
                        return One(Error("no smart switch " + serialNo));
                    if (command != "GetFireLevel")
                    {
                        var button = FindButton(serialNo, (int)r["SwitchNo"]);
                        if (button == null)
                            return One(Error("no switch " + r["SwitchNo"] + " on " + serialNo));
                        if (command == "SetFireLevel")
                        {
                            int level = (int)r["FireLevel"];
                            if (level < 0 || level > 100)
                                return One(Error("fire level out of range"));
                            SetFireLevel(button, level);
                        }
                        else
                        {
                            button.TimerDelay_Enabled = command == "SetDelayTimer";
                            button.TimerDelayAction = command == "SetDelayTimer" ? (int)r["Action"] : 0;
                            button.TimerDelayActionTime = command == "SetDelayTimer" ? TimerClock().AddMinutes((int)r["Minutes"]) : (DateTime?)null;
                        }
                    }
                    return One(SwitchReply(command, serialNo));
                }

                case "EnterSetupMode":
                case "ExitSetupMode":
                {
                    InSetupMode = command == "EnterSetupMode";
                    buttonPressed = false;
                    if (!InSetupMode)
                        Detecting = null;
                    var reply = Ack(command);
                    reply["InSetupMode"] = InSetupMode;
                    return One(reply);
                }
                case "StartDetectSmartSwitch":
                case "StartDetectSensor":
                case "StartDetectSirenSensor":
                case "StartDetectPocketRemote":
                case "StartDetectAlarmInterface":
                    Detecting = command.Substring("StartDetect".Length);
                    detectNewOnly = (bool?)r["NewDevice"] ?? false;
                    return One(Ack(command));
                case "StopDetectSmartSwitch":
                case "StopDetectSensor":
                case "StopDetectSirenSensor":
                case "StopDetectPocketRemote":
                case "StopDetectAlarmInterface":
                    Detecting = null;
                    return One(Ack(command));
                case "AddDevice":
                    return One(AddDevice(serialNo));
                case "DeleteDevice":
                    return One(DeleteDevice(serialNo));
                case "StartRetrieveComm":
                case "StopRetrieveComm":
                    retrievingComm = command == "StartRetrieveComm";
                    return One(Ack(command));
                case "BBUpdateIDev":
                case "EnterBootloaderMode":
                    return One(Ack(command));

                case "SensorStatus":
                {
                    var sensor = State.SensorList.Find(s => s.SerialNo == serialNo);
                    if (sensor == null)
                        return One(Error("no sensor " + serialNo));
                    return One(new JObject { { "Command", command }, { "Sensor", JObject.FromObject(sensor) } });
                }
                case "ReadSensorLog":
                {
                    if (State.SensorList.Find(s => s.SerialNo == serialNo) == null)
                        return One(Error("no sensor " + serialNo));
                    State.SensorLogs.TryGetValue(serialNo, out var log);
                    log = log ?? new List<SensorLogEntry>();
                    var list = new JArray(log.Select(e => new JObject
                    {
                        { "DateTime", e.DateTime.ToString(TimeFormat, CultureInfo.InvariantCulture) }, { "SensorStatus", e.SensorStatus }, { "AmbientLight", e.AmbientLight }
                    }));
                    return One(new JObject { { "Command", command }, { "SerialNo", serialNo }, { "TotalSensorLogLoad", log.Count }, { "SensorLogList", list } });
                }
                case "SetSensorProp":
                case "SetPocketRemoteProp":
                case "SetIOInterfacePropAdvanced":
                {
                    Device device = command == "SetSensorProp" ? State.SensorList.Find(s => s.SerialNo == serialNo)
                        : command == "SetPocketRemoteProp" ? State.PocketRemoteList.Find(p => p.SerialNo == serialNo)
                        : State.AlarmData != null && State.AlarmData.SerialNo == serialNo ? State.AlarmData : null;
                    if (device == null)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    var props = new JObject(r.Properties().Where(p => p.Name != "Command" && p.Name != "SerialNo"));
                    // A sensor's light and timer settings live in its TimerLightProps[0], as the app reads them.
                    if (device is Sensor lightSensor)
                        foreach (var p in props.Properties().Where(p => LightSettings.Contains(p.Name)).ToList())
                        {
                            if (lightSensor.TimerLightProps.Count == 0)
                                lightSensor.TimerLightProps.Add(new JObject());
                            lightSensor.TimerLightProps[0][p.Name] = p.Value;
                            p.Remove();
                        }
                    JsonConvert.PopulateObject(props.ToString(), device);
                    return One(Ack(command));
                }
                case "SetSensorTimerProp":
                {
                    var sensor = State.SensorList.Find(s => s.SerialNo == serialNo);
                    if (sensor == null)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    if (sensor.TimerLightProps.Count == 0)
                        sensor.TimerLightProps.Add(new JObject());
                    foreach (var p in r.Properties().Where(p => p.Name != "Command" && p.Name != "SerialNo"))
                        sensor.TimerLightProps[0][p.Name] = p.Value;
                    return One(Ack(command));
                }
                case "SetIOInterfacePropSensorList":
                {
                    var sensor = State.SensorList.Find(s => s.SerialNo == serialNo);
                    if (sensor == null)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    sensor.Area = (int)r["Area"];
                    return One(Ack(command));
                }
                case "ReadWAProp":
                {
                    if (State.AlarmData == null || State.AlarmData.SerialNo != serialNo)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    var reply = Ack(command);
                    reply["AlarmData"] = JObject.FromObject(State.AlarmData);
                    return One(reply);
                }
                case "GetSensorCommands":
                case "GetIOInterfaceCommands":
                case "GetPocketRemoteCommands":
                {
                    var device = State.FindDevice(serialNo);
                    if (device is Sensor sensor && command == "GetSensorCommands")
                        return One(new JObject { { "Command", command }, { "SerialNo", serialNo }, { "States", JArray.FromObject(sensor.States) } });
                    if (device is Alarm alarm && command == "GetIOInterfaceCommands")
                        return One(new JObject { { "Command", command }, { "SerialNo", serialNo }, { "States", JArray.FromObject(alarm.States) } });
                    if (device is PocketRemote remote && command == "GetPocketRemoteCommands")
                        return One(new JObject { { "Command", command }, { "SerialNo", serialNo }, { "PRStates", JArray.FromObject(remote.PRStates) } });
                    return One(Error("no such device " + serialNo));
                }
                case "SetSensorCommands":
                case "SetIOInterfaceCommands":
                case "SetPocketRemoteCommands":
                {
                    var device = State.FindDevice(serialNo);
                    if (device is Sensor sensor && command == "SetSensorCommands")
                        sensor.States = r["States"].ToObject<List<string>>();
                    else if (device is Alarm alarm && command == "SetIOInterfaceCommands")
                        alarm.States = r["States"].ToObject<List<string>>();
                    else if (device is PocketRemote remote && command == "SetPocketRemoteCommands")
                        remote.PRStates = r["PRStates"].ToObject<List<List<string>>>();
                    else
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    return One(Ack(command));
                }
                case "PressPocketRemoteButton":
                {
                    var remote = State.PocketRemoteList.Find(p => p.SerialNo == serialNo);
                    int button = (int)r["Button"];
                    if (remote == null || button < 1 || button > 5)
                        return One(Ack(command, false, "No such pocket remote button"));
                    bool longPress = (bool?)r["LongPress"] ?? false;
                    remote.Presses.Add(button + (longPress ? " long" : " short"));
                    var replies = One(Ack(command));
                    replies.AddRange(RunScript(RemoteScript(remote, button, longPress)));
                    return replies;
                }

                case "GetRFComm":
                    return One(new JObject { { "Command", command }, { "RFID", State.RFID }, { "RFChannel", State.RFChannel } });
                case "SetRFComm":
                case "SetAllSmartSwitchRHC":
                case "SetAllPocketRemoteRHC":
                case "SetSensorsRHC":
                case "SetIOInterfaceRHC":
                {
                    string rfid = (string)r["RFID"];
                    int channel = (int)r["RFChannel"];
                    if (rfid == null || rfid.Length != 8 || !rfid.All(Uri.IsHexDigit) || channel < 0)
                        return One(Ack(command, false, "Invalid RFID or RF channel"));
                    if (command == "SetRFComm")
                    {
                        State.RFID = rfid.ToUpperInvariant();
                        State.RFChannel = channel;
                    }
                    else if (command == "SetAllPocketRemoteRHC")
                    {
                        // Each remote takes the change when its button is pressed (PressRemote).
                        waitingRemotes = new HashSet<string>(State.PocketRemoteList.Select(p => p.SerialNo));
                        pendingRemoteRFID = rfid.ToUpperInvariant();
                        pendingRemoteRFChannel = channel;
                    }
                    else
                    {
                        IEnumerable<Device> devices = command == "SetAllSmartSwitchRHC" ? State.SmartSwitchList
                            : command == "SetSensorsRHC" ? (IEnumerable<Device>)State.SensorList
                            : new Device[] { State.AlarmData }.Where(d => d != null);
                        foreach (var device in devices)
                        {
                            device.RFID = rfid.ToUpperInvariant();
                            device.RFChannel = channel;
                        }
                    }
                    return One(Ack(command));
                }
                case "SkipPRWaitUserPressButton":
                    waitingRemotes = null;
                    return One(Ack(command));
                case "SetDeviceCommSetting":
                {
                    var device = State.FindDevice(serialNo);
                    var nearby = State.Nearby.Find(d => d.SerialNo == serialNo);
                    if (device == null && nearby == null)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    if (device == null)
                    {
                        // A device in range that is not added yet takes the setting over the radio as well.
                        int follow = (int)r["FollowComm"];
                        if (follow != 2)
                        {
                            nearby.RFID = follow == 1 ? State.RFID : null;
                            nearby.RFChannel = follow == 1 ? State.RFChannel : 0;
                        }
                        return One(Ack(command));
                    }
                    // 0 resets the device's radio to its factory settings, 1 gives it the gateway's; with 2 (follow the
                    // device) the app then moves the gateway and the other devices to the device's (the RHC chain).
                    device.FollowComm = (int)r["FollowComm"];
                    if (device.FollowComm != 2)
                    {
                        device.RFID = device.FollowComm == 1 ? State.RFID : null;
                        device.RFChannel = device.FollowComm == 1 ? State.RFChannel : 0;
                    }
                    return One(Ack(command));
                }
                case "GetRID":
                    return One(new JObject { { "Command", command }, { "RID", State.RID } });
                case "SetRID":
                    State.RID = (int)r["RID"];
                    return One(Ack(command));

                case "SyncTimeNow":
                {
                    var time = DateTime.ParseExact((string)r["Time"], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    ClockOffset = time - DateTime.UtcNow;
                    return One(Ack(command));
                }
                case "GetScheduleDeviceRTCSync":
                    return One(new JObject
                    {
                        { "Command", command }, { "SyncAtStartup", State.Schedule.SyncAtStartup }, { "ScheduleType", State.Schedule.ScheduleType }, { "Time", State.Schedule.Time }
                    });
                case "SetScheduleDeviceRTCSync":
                {
                    int type = (int)r["ScheduleType"];
                    string time = (string)r["Time"];
                    if (type < 0 || type > 8 || !DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        return One(Ack(command, false, "Invalid schedule"));
                    State.Schedule = new Schedule { SyncAtStartup = (bool)r["SyncAtStartup"], ScheduleType = type, Time = time };
                    return One(Ack(command));
                }
                case "UpdateGatewayFirmware":
                case "UpdateDaemonSoftware":
                case "UpdateFirmware":
                {
                    if (command == "UpdateFirmware" && State.FindDevice(serialNo) == null)
                        return One(Ack(command, false, "Device " + serialNo + " not found"));
                    // Images are fetched only from 127.0.0.1/8 (the stand-in download site).
                    if (!Uri.TryCreate((string)r["Url"], UriKind.Absolute, out Uri url) || !IPAddress.TryParse(url.Host, out IPAddress host)
                        || host.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(host))
                        return One(Ack(command, false, "No download address"));
                    new Thread(() => Update(command, serialNo, url)) { IsBackground = true, Name = "Gateway update" }.Start();
                    return new List<JObject>();
                }
            }
            return null;
        }

        JObject Login(Connection connection, string userName, string hash)
        {
            var user = State.Users.Find(u => u.UserName == userName);
            string expected = user == null ? null
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user.Password + connection.Seed))).ToLowerInvariant();
            connection.LoggedIn = expected != null && expected == hash;
            var reply = new JObject { { "Command", "Login" }, { "Reply", true }, { "Status", connection.LoggedIn } };
            reply["Message"] = connection.LoggedIn ? "Welcome " + userName : "Invalid user name or password";
            return reply;
        }

        /// <summary>A user may be added once logged in, or in setup mode after the setup button was pressed.</summary>
        JObject AddUser(Connection connection, string userName, string password)
        {
            string error = !connection.LoggedIn && !(InSetupMode && buttonPressed) ? "Press the button on the gateway first"
                : string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password) ? "User name and password are required"
                : State.Users.Exists(u => u.UserName == userName) ? "User name already exists" : null;
            if (error != null)
                return Ack("AddUsers", false, error);
            var user = new GatewayUser { UserId = State.Users.Count == 0 ? 1 : State.Users.Max(u => u.UserId) + 1, UserName = userName, Password = password };
            State.Users.Add(user);
            return new JObject { { "Command", "AddUsers" }, { "Reply", true }, { "UserName", userName }, { "Password", password }, { "UserId", user.UserId } };
        }

        JObject AddDevice(string serialNo)
        {
            var nearby = State.Nearby.Find(d => d.SerialNo == serialNo);
            if (!InSetupMode)
                return Ack("AddDevice", false, "The gateway is not in setup mode");
            if (State.FindDevice(serialNo) != null)
                return Ack("AddDevice", false, "Device " + serialNo + " is already added");
            if (nearby == null)
                return Ack("AddDevice", false, "Device " + serialNo + " not found");
            string name = nearby.ModelName ?? "Device " + serialNo;
            switch (GatewayState.KindOf(nearby.ModelNo))
            {
                case "SmartSwitch":
                    var smartSwitch = new SmartSwitch { SerialNo = serialNo, UserSerialNo = nearby.UserSerialNo, Name = name, Model = nearby.ModelNo };
                    for (int i = 1; i <= Math.Max(1, nearby.TotalSW); i++)
                        smartSwitch.SwitchList.Add(new SmartButton { SerialNo = serialNo, UserSerialNo = nearby.UserSerialNo, Name = name + " " + i, SwitchNo = i });
                    State.SmartSwitchList.Add(smartSwitch);
                    break;
                case "AlarmInterface":
                    if (State.AlarmData != null)
                        return Ack("AddDevice", false, "An alarm interface is already added");
                    State.AlarmData = new Alarm { SerialNo = serialNo, UserSerialNo = nearby.UserSerialNo, Name = name, Model = nearby.ModelNo, SensorOpenValidDuration = 32, SensorCloseValidDuration = 16 };
                    break;
                case "PocketRemote":
                    var remote = new PocketRemote { SerialNo = serialNo, UserSerialNo = nearby.UserSerialNo, Name = name, Model = nearby.ModelNo, Version = (decimal)nearby.Version };
                    for (int i = 0; i < 5; i++)
                        remote.PRStates.Add(new List<string> { string.Empty, string.Empty });
                    State.PocketRemoteList.Add(remote);
                    break;
                default:
                    State.SensorList.Add(new Sensor { SerialNo = serialNo, UserSerialNo = nearby.UserSerialNo, Name = name, Model = nearby.ModelNo, SensorType = nearby.SensorType });
                    break;
            }
            State.FindDevice(serialNo).RFID = nearby.RFID;
            State.FindDevice(serialNo).RFChannel = nearby.RFChannel;
            State.Nearby.Remove(nearby);
            return Ack("AddDevice");
        }

        JObject DeleteDevice(string serialNo)
        {
            var device = State.FindDevice(serialNo);
            if (device == null)
                return Ack("DeleteDevice", false, "Device " + serialNo + " not found");
            if (device == State.AlarmData)
                State.AlarmData = null;
            State.SmartSwitchList.Remove(device as SmartSwitch);
            State.SensorList.Remove(device as Sensor);
            State.PocketRemoteList.Remove(device as PocketRemote);
            State.SensorLogs.Remove(serialNo);
            // Still in range: it can be detected and added again.
            State.Nearby.Add(new NearbyDevice
            {
                SerialNo = serialNo, UserSerialNo = device.UserSerialNo, ModelNo = device.Model, ModelName = device.Name,
                TotalSW = (device as SmartSwitch)?.SwitchList.Count ?? 0, SensorType = (device as Sensor)?.SensorType ?? 0, Version = 1
            });
            return Ack("DeleteDevice");
        }

        JObject DeviceDetect(NearbyDevice device, string dottedRfid, int rfChannel)
        {
            if (dottedRfid != null && dottedRfid.Length == 8 && !dottedRfid.Contains('.'))
                dottedRfid = string.Join(".", Enumerable.Range(0, 4).Select(i => Convert.ToInt32(dottedRfid.Substring(i * 2, 2), 16)));
            return new JObject
            {
                { "Command", "DeviceDetect" }, { "SerialNo", device.SerialNo }, { "UserSerialNo", device.UserSerialNo }, { "ModelNo", device.ModelNo },
                { "ModelName", device.ModelName }, { "TotalSW", device.TotalSW }, { "SensorType", device.SensorType },
                { "RFID", dottedRfid }, { "RFChannel", rfChannel }, { "Version", device.Version }
            };
        }

        SmartButton FindButton(string serialNo, int switchNo)
        {
            return State.SmartSwitchList.Find(s => s.SerialNo == serialNo)?.SwitchList.Find(b => b.SwitchNo == switchNo);
        }

        static void SetFireLevel(SmartButton button, int level)
        {
            if (button.FireLevel != level && button.FireLevel > 0)
                button.PrevFireLevel = button.FireLevel;
            button.FireLevel = level;
        }

        JObject SwitchReply(string command, string serialNo)
        {
            var smartSwitch = State.SmartSwitchList.Find(s => s.SerialNo == serialNo);
            return new JObject { { "Command", command }, { "SerialNo", serialNo }, { "SwitchList", JArray.FromObject(smartSwitch.SwitchList) } };
        }

        static string RemoteScript(PocketRemote remote, int button, bool longPress)
        {
            if (button < 1 || button > remote.PRStates.Count || remote.PRStates[button - 1].Count < (longPress ? 2 : 1))
                return string.Empty;
            return remote.PRStates[button - 1][longPress ? 1 : 0] ?? string.Empty;
        }

        /// <summary>
        /// Runs the switch commands of a stored script (toggleoneswitch, toggleallswitches, setallfirelevel,
        /// setallalarmtriggerfirelevel); returns the level updates to push. Other commands (sms, beep...) do nothing here.
        /// </summary>
        List<JObject> RunScript(string script)
        {
            var changed = new List<string>();
            foreach (string line in script.Split('\n', '\r'))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3 || State.SmartSwitchList.Find(s => s.SerialNo == words[1]) == null)
                    continue;
                string serialNo = words[1];
                if (words[0] == "toggleoneswitch")
                {
                    var button = FindButton(serialNo, int.Parse(words[2]));
                    if (button != null)
                        SetFireLevel(button, button.FireLevel > 0 ? 0 : (button.PrevFireLevel > 0 ? button.PrevFireLevel : 100));
                }
                else if (words[0] == "toggleallswitches" || words[0] == "setallfirelevel" || words[0] == "setallalarmtriggerfirelevel")
                {
                    int count = int.Parse(words[2]);
                    for (int i = 0; i < count && 3 + i < words.Length; i++)
                    {
                        var button = FindButton(serialNo, i + 1);
                        int value;
                        // 255 leaves a switch alone; so does a level below 0 (the app writes -1 for "no change").
                        if (button == null || !(int.TryParse(words[3 + i], out value) || int.TryParse(words[3 + i], NumberStyles.HexNumber, null, out value)) || value == 255 || value < 0)
                            continue;
                        if (words[0] == "toggleallswitches")
                            value = value == 1 ? (button.PrevFireLevel > 0 ? button.PrevFireLevel : 100) : 0;
                        SetFireLevel(button, value);
                    }
                }
                else
                {
                    continue;
                }
                if (!changed.Contains(serialNo))
                    changed.Add(serialNo);
            }
            return changed.Select(s => SwitchReply("GetFireLevel", s)).ToList();
        }

        /// <summary>Carries out the delay timers that are due and reports the new levels.</summary>
        void RunDelayTimers()
        {
            var messages = new List<JObject>();
            lock (Sync)
            {
                foreach (var smartSwitch in State.SmartSwitchList)
                {
                    var due = smartSwitch.SwitchList.Where(b => b.TimerDelay_Enabled && b.TimerDelayActionTime <= TimerClock()).ToList();
                    foreach (var button in due)
                    {
                        SetFireLevel(button, button.TimerDelayAction == 1 ? (button.PrevFireLevel > 0 ? button.PrevFireLevel : 100) : 0);
                        button.TimerDelay_Enabled = false;
                        button.TimerDelayActionTime = null;
                    }
                    if (due.Count > 0)
                        messages.Add(SwitchReply("GetFireLevel", smartSwitch.SerialNo));
                }
            }
            foreach (var message in messages)
                Push(message, true);
        }

        DateTime Now()
        {
            return DateTime.Now + ClockOffset;
        }

        /// <summary>The switches' delay timers run on UTC+8 wall-clock time, as the app reads TimerDelayActionTime.</summary>
        DateTime TimerClock()
        {
            return DateTime.SpecifyKind(DateTime.UtcNow + ClockOffset + TimeSpan.FromHours(8), DateTimeKind.Unspecified);
        }

        /// <summary>Downloads the image ({"Version":n}), reports the steps as FirmwareStatus, takes the version, answers the
        /// request; the gateway's own firmware or software then restarts it.</summary>
        void Update(string command, string serialNo, Uri url)
        {
            bool own = command != "UpdateFirmware";
            string[] steps = own ? new[] { "Start", "Prepare", "Connected", "Transfer", "Progress", "ProgramNVM", "Reboot", "Success" }
                : new[] { "ReceivingPacketCodeBeingWritten", "ReceivingPacketCompleted" };
            decimal version;
            try
            {
                using (var http = new System.Net.Http.HttpClient())
                    version = (decimal)JObject.Parse(http.GetStringAsync(url).Result)["Version"];
            }
            catch (Exception e)
            {
                Push(Ack(command, false, "Download failed: " + (e.InnerException ?? e).Message), true);
                return;
            }
            lock (Sync)
            {
                if (command == "UpdateGatewayFirmware")
                    State.SystemInfo.EIDevVersion = version;
                else if (command == "UpdateDaemonSoftware")
                    State.SystemInfo.Software = version;
                else if (State.FindDevice(serialNo) is Device device)
                    device.Extra["Version"] = version;
            }
            foreach (var step in steps)
            {
                Push(new JObject { { "Command", "FirmwareStatus" }, { "SerialNo", serialNo ?? State.SerialNo }, { "Reply", true }, { "Status", step }, { "Message", "" } }, true);
                Thread.Sleep(100);
            }
            Push(Ack(command), true);
            if (!own)
                return;
            Thread.Sleep(200);
            Push(new JObject { { "Command", "Restart" } }, true);
            Thread.Sleep(200);
            Stop();
            Thread.Sleep(RestartMillis);
            Start();
            Print("restarted");
        }

        /// <summary>How long the gateway is away while it restarts after an update.</summary>
        public int RestartMillis = 2000;

        static List<JObject> One(JObject reply)
        {
            return new List<JObject> { reply };
        }

        static JObject Ack(string command, bool status = true, string message = "OK")
        {
            return new JObject { { "Command", command }, { "Reply", true }, { "Status", status }, { "Message", message } };
        }

        /// <summary>The gateway's error message; it ends the client's wait for any command.</summary>
        static JObject Error(string text)
        {
            return new JObject { { "Command", "status" }, { "Value", "Server side error occurred: " + text } };
        }
        #endregion
    }
}

/*
 * Defines the device and account records that the app exchanges as JSON, plus shared lookups over
 * them. CalvonexSmartDataHandler is the container for switches, sensors, the alarm and pocket
 * remotes. The static Find… helpers read it through CalvonexGlobalComponents.SmartDataHandler, so
 * that object must be populated before they are called. Remotes, alarms and sensors turn raw state
 * script strings into named command lists with CalvonexScriptParser in LoadCommands, and keep the
 * result in an ActionCommands property that JSON ignores. Timer settings express weekday
 * selections both as a numeric bit mask and as display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeTra
{
    public class ErrorStatusHandler : CalvonexDataHandler
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// Reply is non-nullable, so it reads as false when absent from JSON. Status stays null when
    /// absent, which lets a missing status be told apart from an explicit false.
    /// </summary>
    public class CalvonexLoginInfo : CalvonexDataHandler
    {
        public bool Reply { get; set; }

        public Boolean? Status { get; set; }

        public String Message { get; set; }
    }
    public class CalvonexGatewayInfoHandler : CalvonexDataHandler
    {
        public DateTime? DeviceTime { get; set; }

        public string EIDevSerialNo { get; set; }

        public decimal EIDevVersion { get; set; }

        public Decimal? EIDevBootloaderVersion { get; set; }

        public decimal Software { get; set; }

        public string EIDevCheckSum { get; set; }

        public string RFID { get; set; }

        public int RFChannel { get; set; }

        /// <summary>
        /// Computed from RFID and excluded from JSON, so it is neither written out nor read back;
        /// only RFID travels in serialized data.
        /// </summary>
        [JsonIgnore]
        public int[] RFIDArray
        {
            get
            {
                // Anything other than exactly eight characters yields null rather than a partial
                // array, which keeps the loop below at exactly four two-character pairs.
                if (string.IsNullOrEmpty(RFID) || RFID.Length != 8)
                {
                    return null;
                }

                int[] arrRfid = new int[4];
                // Each pass consumes two hex digits and stores them at index i / 2, giving slots 0
                // to 3: "0A1B2C3D" becomes {10, 27, 44, 61}.
                for (int i = 0; i < RFID.Length; i += 2)
                {
                    var hexStr = RFID.Substring(i, 2);

                    // AllowHexSpecifier accepts upper- or lower-case digits without a "0x" prefix;
                    // any non-hex character makes int.Parse throw FormatException instead of
                    // returning null.
                    var dec = int.Parse(hexStr, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);

                    arrRfid[i / 2] = dec;
                }

                return arrRfid;
            }
        }
    }
    /// <summary>
    /// Connection profile record; unlike the reply types above it does not derive from
    /// CalvonexDataHandler. Port is nullable, so an absent port stays distinguishable from zero.
    /// </summary>
    public class CalvonexProfileClient
    {
        public string IPAddress { get; set; }

        public int? Port { get; set; }

        public string UserSerialNo { get; set; }

        public String Name { get; set; }

        public string SSID { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int UserID { get; set; }

        public String SerialNo { get; set; }
    }
    /// <summary>
    /// SensorData is a struct, so an entry read from SensorLogList is a copy; changing it does not
    /// update the list until it is assigned back by index.
    /// </summary>
    public class CalvonexSensorLog
    {
        public int TotalSensorLogLoad { get; set; }

        public List<SensorData> SensorLogList { get; set; }

        public struct SensorData
        {
            public DateTime? DateTime { get; set; }

            public bool SensorStatus { get; set; }

            public int AmbientLight { get; set; }
        }
    }

    public class ServerInfo : CalvonexDataHandler
    {
        public float ServerVersion { get; set; }
        public float ProtocolVersion { get; set; }
    }

    /// <summary>
    /// States are grouped two levels deep: ActionCommands[x][i] is state i of group x, and the
    /// names list is applied to the inner index of every group.
    /// </summary>
    public class CalvonexPocketRemote : CalvonexDevice
    {

        public bool IsEnable { get; set; }

        public Decimal Version { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Pairs a display name with parsed commands. It is a separate type from the same-named
        /// structs nested in CalvonexWirelessAlarm and CalvonexWirelessSensor, so values cannot be
        /// passed between them.
        /// </summary>
        public struct ProgrammingCommands
        {
            public String Name { get; set; }

            public List<CalvonexProgrammingMode> CommandList { get; set; }
        }

        /// <summary>
        /// Not serialized, so after deserialization this is null until LoadCommands runs.
        /// </summary>
        [JsonIgnore]
        public List<List<ProgrammingCommands>> ActionCommands { get; set; }

        /// <summary>
        /// Parses every script in every group into a new outer list and swaps it in at the end.
        /// PRStates and names must both be non-null; names is indexed by the inner position only.
        /// </summary>
        public void LoadCommands(List<List<String>> PRStates, List<String> names)
        {
            List<List<ProgrammingCommands>> scmds = new List<List<ProgrammingCommands>>();
            for (int x = 0; x < PRStates.Count; x++)
            {
                scmds.Add(new List<ProgrammingCommands>());
                for (int i = 0; i < PRStates[x].Count; i++)
                {

                    List<CalvonexProgrammingMode> list = CalvonexScriptParser.ParseScript(PRStates[x][i]);
                    // Removes whatever null entries the parser returned, so positions in
                    // CommandList need not line up with positions in the parser output.
                    list.RemoveAll(item => item == null);
                    // Names fall back once they run out: with three states and names {"Off",
                    // "On"}, index 2 becomes "State 2" (with a space, unlike the alarm and sensor
                    // versions). When names is at least as long as the group, names[i] is used and
                    // any extra names are ignored.
                    if (PRStates[x].Count > names.Count && i >= names.Count)
                    {
                        scmds[x].Add(new ProgrammingCommands() { Name = "State " + i, CommandList = list });
                    }
                    else
                    {
                        scmds[x].Add(new ProgrammingCommands() { Name = names[i], CommandList = list });
                    }
                }

            }
            // Assigned only after every group is parsed, so an exception from ParseScript leaves
            // the previous ActionCommands in place.
            ActionCommands = scmds;
        }

        /// <summary>
        /// Name comes from the base class; null and empty both give an empty string, so the result
        /// is never null.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Name))
            {
                return Name;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Linear scan returning the first remote whose SerialNo equals serialNo (ordinal,
        /// case-sensitive), or null when none matches. PocketRemoteList is not created by the
        /// container's constructor, so it has to be assigned before this runs.
        /// </summary>
        public static CalvonexPocketRemote FindPocketRemoteBySerialNo(string serialNo)
        {
            var list = CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList;
            foreach (var pr in list)
            {
                if (pr.SerialNo == serialNo)
                {
                    return pr;
                }
            }


            return null;
        }
    }

    /// <summary>
    /// One channel of a switch. A button is identified by the pair SerialNo and SwitchNo, as
    /// GetButton shows, not by SerialNo alone.
    /// </summary>
    public class CalvonexSmartButton
    {
        /// <summary>
        /// Excluded from JSON, so a deserialized button has this null until code sets it.
        /// </summary>
        [JsonIgnore]
        public CalvonexSmartSwitch SmartSwitch { get; set; }

        public string SerialNo { get; set; }

        public string UserSerialNo { get; set; }

        public string Name { get; set; }

        public int SwitchNo { get; set; }

        public int SwitchMode { get; set; }

        public int ChannelNo { get; set; }

        public int ZoneNo { get; set; }

        public int MultiwayNo { get; set; }

        public int FloorNo { get; set; }

        public String FloorName { get; set; }

        public int LocationID { get; set; }

        public string LocationName { get; set; }

        public bool RFEnabled { get; set; }

        public bool KeyEnabled { get; set; }

        public bool AllowManualOnlyMode { get; set; }

        public bool IREnabled { get; set; }

        public bool IRZoneEnabled { get; set; }

        public int FireLevel { get; set; }

        /// <summary>
        /// Deprecated 
        /// </summary>
        [Obsolete("Deprecated")]
        public int Timer24H_EnableFlag { get; set; }

        public bool Timeout { get; set; }

        public bool Locked { get; set; }

        public int PrevFireLevel { get; set; }

        public bool TimerDelay_Enabled { get; set; }

        public int TimerDelayAction { get; set; }

        public DateTime? TimerDelayActionTime { get; set; }

        public bool Timer24H_Enabled { get; set; }

        public List<CalvonexTimer24HSettings> Timer24H { get; set; }

        public int FirmwareChecksum { get; set; }

        public float FirmwareVersion { get; set; }

        public override string ToString()
        {
            // Falls back to a generic label when Name is null or empty: SwitchNo 2 with
            // UserSerialNo "A1" gives "Calvonex Button 2 (A1)".
            return string.Format("{0} ({1})", (!String.IsNullOrEmpty(Name) ? Name : "Calvonex Button " + SwitchNo), UserSerialNo);
        }

        /// <summary>
        /// Finds the live counterpart of a button. It flattens every switch's SwitchList in order
        /// and returns the first button with the same SerialNo and SwitchNo, or null. Only those
        /// two keys of the argument are used, and each SwitchList has to be non-null for the
        /// flattening to proceed.
        /// </summary>
        public static CalvonexSmartButton GetButton(CalvonexSmartButton smartButton, IEnumerable<CalvonexSmartSwitch> smartSwitchList)
        {
            var ret = smartSwitchList.SelectMany(smartSwitch => smartSwitch.SwitchList)
                .FirstOrDefault(button => button.SerialNo == smartButton.SerialNo && button.SwitchNo == smartButton.SwitchNo);
            return ret;

        }
    }
    /// <summary>
    /// The shared device container that the static lookup helpers in this file read through
    /// CalvonexGlobalComponents.SmartDataHandler.
    /// </summary>
    public class CalvonexSmartDataHandler : CalvonexDataHandler
    {
        public List<CalvonexSmartSwitch> SmartSwitchList { get; set; }

        public List<CalvonexWirelessSensor> SensorList { get; set; }

        public CalvonexWirelessAlarm AlarmData { get; set; }

        public List<CalvonexDeviceInfo> DeviceInfoList { get; set; }

        public List<CalvonexPocketRemote> PocketRemoteList { get; set; }

        /// <summary>
        /// Creates three of the five members as empty lists. PocketRemoteList and AlarmData start
        /// out null and keep that value until something assigns them.
        /// </summary>
        public CalvonexSmartDataHandler()
        {
            this.SmartSwitchList = new List<CalvonexSmartSwitch>();
            this.SensorList = new List<CalvonexWirelessSensor>();
            this.DeviceInfoList = new List<CalvonexDeviceInfo>();

        }
    }
    public class CalvonexSmartSwitch : CalvonexDevice
    {
        public int FloorNo { get; set; }

        public String FloorName { get; set; }

        public int LocationID { get; set; }

        public string LocationName { get; set; }

        /// <summary>
        /// Nullable, so "not reported" stays distinct from an explicit false.
        /// </summary>
        public bool? HasInfraRed { get; set; }

        /// <summary>
        /// Gets a CalvonexSmartSwitch in SmartDataHandler
        /// </summary>
        /// <param name="serialNo">The serial no of CalvonexSmartSwitch</param>
        /// <returns>Null if it is not found.</returns>
        public static CalvonexSmartSwitch FindSmartSwitchBySerialNo(string serialNo)
        {
             // Reads the global list at call time, so the result reflects whichever list is
             // assigned there at that moment.
             List<CalvonexSmartSwitch> ls =  CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList;

            // List.Find returns the first match in list order, or null when nothing matches; a
            // later device with the same serial is never returned.
            CalvonexSmartSwitch ss = ls.Find(delegate(CalvonexSmartSwitch device) {

                return device.SerialNo == serialNo;
            
            });

            return ss;
        }

        public override string ToString()
        {
            // Falls back to ModelName when Name is null or empty.
            return string.Format("{0} ({1})", (!String.IsNullOrEmpty(Name) ? Name : ModelName), UserSerialNo);
        }

        /// <summary>
        /// The buttons of this switch; GetButton searches these across all switches.
        /// </summary>
        public List<CalvonexSmartButton> SwitchList { get; set; }
    }

    /// <summary>
    /// One weekly on/off schedule entry. OnTime and OffTime stay as strings and are not parsed
    /// here.
    /// </summary>
    public class CalvonexTimer24HSettings
    {
        public bool OnTimeEnabled { get; set; }

        public string OnTime { get; set; }

        public bool OnMon { get; set; }

        public bool OnTue { get; set; }

        public bool OnWed { get; set; }

        public bool OnThu { get; set; }

        public bool OnFri { get; set; }

        public bool OnSat { get; set; }

        public bool OnSun { get; set; }

        public bool OffTimeEnabled { get; set; }

        public string OffTime { get; set; }

        public bool OffMon { get; set; }

        public bool OffTue { get; set; }

        public bool OffWed { get; set; }

        public bool OffThu { get; set; }

        public bool OffFri { get; set; }

        public bool OffSat { get; set; }

        public bool OffSun { get; set; }

        /// <summary>
        /// Full day names indexed Monday = 0 to Sunday = 6, matching the order of the boolean
        /// arrays built in the methods below.
        /// </summary>
        private static readonly string[] Name = new string[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// Packs the on-days into a bit mask: Sunday is bit 0, Monday to Saturday are bits 1 to 6,
        /// and bit 7 is always set. Monday plus Sunday gives 2 + 1 + 128 = 131, weekdays only give
        /// 62 + 128 = 190, and no days gives 128. Math.Pow makes the result a double, though every
        /// value is a whole number from 128 to 255.
        /// </summary>
        public double GetCurrentOnFlag()
        {
            double flag = 0;
            bool[] arrEnabled = new bool[] { OnMon, OnTue, OnWed, OnThu, OnFri, OnSat, OnSun };
            for (int i = 0; i < arrEnabled.Length; i++)
            {
                if (arrEnabled[i])
                {
                    // Moves the Monday-first array index to the Sunday-first bit position: i = 6
                    // (Sunday) becomes 0, and every other index becomes i + 1.
                    var ii = (i == 6) ? 0 : (i + 1);
                    flag += Math.Pow(2, ii);
                }
            }

            // Added unconditionally, so the result is never below 128.
            flag += Math.Pow(2, 7);

            return flag;
        }

        /// <summary>
        /// Uses the same encoding as GetCurrentOnFlag, applied to the off-day booleans; both must
        /// change together if the bit layout changes.
        /// </summary>
        public double GetCurrentOffFlag()
        {
            double flag = 0;
            bool[] arrEnabled = new bool[] { OffMon, OffTue, OffWed, OffThu, OffFri, OffSat, OffSun };
            for (int i = 0; i < arrEnabled.Length; i++)
            {
                if (arrEnabled[i])
                {
                    var ii = (i == 6) ? 0 : (i + 1);
                    flag += Math.Pow(2, ii);
                }
            }

            flag += Math.Pow(2, 7);

            return flag;
        }

        /// <summary>
        /// Describes the selected on-days for display. Five exact patterns are checked first: none,
        /// Saturday and Sunday only, Monday to Friday only, Monday to Saturday, and all seven. Any
        /// other mix is spelled out day by day, as two letters each in short form ("MoWe") or as
        /// comma-separated three-letter names otherwise ("Mon, Wed").
        /// </summary>
        public string GetOnDaySelectedText(bool shortString)
        {
            string daySelected = string.Empty;

            bool[] arrEnabled = new bool[] { OnMon, OnTue, OnWed, OnThu, OnFri, OnSat, OnSun };

            // The patterns must match exactly: Monday to Friday plus Sunday fits none of them and
            // falls through to the day-by-day text.
            if (!arrEnabled[0] && !arrEnabled[1] && !arrEnabled[2] && !arrEnabled[3] && !arrEnabled[4] && !arrEnabled[5] && !arrEnabled[6])
            {
                return "None";
            }
            else if (!arrEnabled[0] && !arrEnabled[1] && !arrEnabled[2] && !arrEnabled[3] && !arrEnabled[4] && arrEnabled[5] && arrEnabled[6])
            {
                if (shortString)
                {
                    return "Weekends";
                }
                else
                {
                    return "Every Weekends";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && !arrEnabled[5] && !arrEnabled[6])
            {
                if (shortString)
                {
                    return "Weekdays";
                }
                else
                {
                    return "Every Weekdays";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && arrEnabled[5] && !arrEnabled[6])
            {
                if (shortString)
                {
                    return "Mon - Sat";
                }
                else
                {
                    return "Every Monday to Saturday";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && arrEnabled[5] && arrEnabled[6])
            {
                return "Everyday";
            }


            for (int i = 0; i < arrEnabled.Length; i++)
            {
                if (arrEnabled[i])
                {
                    // The day names contain no space, so IndexOf returns -1 and Substring starts
                    // at index 0, taking the first two or three letters.
                    int difLength = Name[i].IndexOf(" ", StringComparison.OrdinalIgnoreCase);
                    if (shortString)
                    {               
                        daySelected += Name[i].Substring(difLength + 1, 2);
                    }
                    else
                    {
                        daySelected += Name[i].Substring(difLength + 1, 3);
                        // i is always below the length inside the loop, so every listed day in
                        // long form gets a trailing ", ".
                        if (i < arrEnabled.Length)
                        {
                            daySelected += ", ";
                        }
                    }
                }
            }

            // trim the last 2 char of the string
            if (!shortString)
            {
                // Cuts at the last comma to drop the trailing ", ". At least one day is set here
                // because the all-false case returned earlier, so a comma is always present.
                int trimend = daySelected.LastIndexOf(",", StringComparison.OrdinalIgnoreCase);
                daySelected = daySelected.Substring(0, trimend);
            }

            return daySelected;

        }

        /// <summary>
        /// Mirror of GetOnDaySelectedText for the off-day booleans, with identical special cases
        /// and formatting; change both together to keep on and off labels consistent.
        /// </summary>
        public string GetOffDaySelectedText(bool shortString)
        {
            string daySelected = string.Empty;

            bool[] arrEnabled = new bool[] { OffMon, OffTue, OffWed, OffThu, OffFri, OffSat, OffSun };

            if (!arrEnabled[0] && !arrEnabled[1] && !arrEnabled[2] && !arrEnabled[3] && !arrEnabled[4] && !arrEnabled[5] && !arrEnabled[6])
            {
                return "None";
            }
            else if (!arrEnabled[0] && !arrEnabled[1] && !arrEnabled[2] && !arrEnabled[3] && !arrEnabled[4] && arrEnabled[5] && arrEnabled[6])
            {
                if (shortString)
                {
                    return "Weekends";
                }
                else
                {
                    return "Every Weekends";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && !arrEnabled[5] && !arrEnabled[6])
            {
                if (shortString)
                {
                    return "Weekdays";
                }
                else
                {
                    return "Every Weekdays";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && arrEnabled[5] && !arrEnabled[6])
            {
                if (shortString)
                {
                    return "Mon - Sat";
                }
                else
                {
                    return "Every Monday to Saturday";
                }
            }
            else if (arrEnabled[0] && arrEnabled[1] && arrEnabled[2] && arrEnabled[3] && arrEnabled[4] && arrEnabled[5] && arrEnabled[6])
            {
                return "Everyday";
            }

            for (int i = 0; i < arrEnabled.Length; i++)
            {
                if (arrEnabled[i])
                {
                    int difLength = Name[i].IndexOf(" ", StringComparison.OrdinalIgnoreCase);
                    if (shortString)
                    {
                        daySelected += Name[i].Substring(difLength + 1, 2);
                    }
                    else
                    {
                        daySelected += Name[i].Substring(difLength + 1, 3);
                        if (i < arrEnabled.Length)
                        {
                            daySelected += ", ";
                        }
                    }
                }
            }

            // trim the last 2 char of the string
            if (!shortString)
            {
                int trimend = daySelected.LastIndexOf(",", StringComparison.OrdinalIgnoreCase);
                daySelected = daySelected.Substring(0, trimend);
            }

            return daySelected;
        }

    }


    /// <summary>
    /// UserInfo is a struct, so user and each element of serverLists hold independent copies.
    /// Changing a list element means reading it, modifying it and writing it back by index.
    /// </summary>
    public class CalvonexUserDataHandler
    {
        /// <summary>
        /// Describes a user's info/profile
        /// </summary>
        public struct UserInfo
        {
            public string Username { get; set; }

            public string Password { get; set; }

            public string LocalIP { get; set; }

            public string ExternalIP { get; set; }

            public Int32? LocalPort { get; set; }

            public Int32? ExternalPort { get; set; }

            public bool IsAutoLogin { get; set; }

            public bool DidSignedOut { get; set; }
        }

        /// <summary>
        /// Only builds and returns a UserInfo; it adds nothing to serverLists or user, so callers
        /// must store the result themselves.
        /// </summary>
        public static UserInfo AddUser(String username, String password, String localIp, Int32 localPort, String externalIp, Int32 externalPort,
            bool isAutoLogin=false, bool didSignedOut=false)
        {

            // The int ports convert implicitly to the nullable fields, so a UserInfo built here
            // always has both ports set.
            UserInfo user = new UserInfo() {
                Username = username,
                Password = password,
                LocalIP = localIp,
                LocalPort = localPort,
                ExternalIP = externalIp,
                ExternalPort = externalPort,
                IsAutoLogin = isAutoLogin,
                DidSignedOut = didSignedOut
            };

            return user;
        }

        /// <summary>
        /// Gets or sets the last login successfull ip and port.
        /// </summary>
        public CalvonexProfileClient CurrentProfile { get; set; }

        public UserInfo user;

        public List<UserInfo> serverLists = new List<UserInfo>();
    }

    public class CalvonexWirelessAlarm : CalvonexDevice
    {
        public int IsSirenOn { get; set; }

        public int FirmwareChecksum { get; set; }

        public float FirmwareVersion { get; set; }

        /// <summary>
        /// Maps the allowed SensorOpenValidDuration values to the text shown for each. Keys must
        /// stay unique: the collection initializer calls Add, which throws on a duplicate key and
        /// would fail the class's static initialization.
        /// </summary>
        public static readonly Dictionary<int, string> SensorOpenValidDurationOptions = new Dictionary<int, string>() {
            {4,"4"},
            {5,"5"},
            {6,"6"},
            {8,"8"},
            {10,"10"}
        };

        public int SensorOpenValidDuration { get; set; }

        /// <summary>
        /// The close-duration choices add 2 and 3 to the values offered for the open duration.
        /// </summary>
        public static readonly Dictionary<int, string> SensorCloseValidDurationOptions = new Dictionary<int, string>() {
            {2,"2"},
            {3,"3"},
            {4,"4"},
            {5,"5"},
            {6,"6"},
            {8,"8"},
            {10,"10"}
        };

        public int SensorCloseValidDuration { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", (!String.IsNullOrEmpty(Name) ? Name : "Calvonex Wireless Alarm"), UserSerialNo);
        }

        public struct ProgrammingCommands
        {
            public String Name { get; set; }

            public List<CalvonexProgrammingMode> CommandList { get; set; }
        }

        [JsonIgnore]
        public List<ProgrammingCommands> ActionCommands { get; set; }

        /// <summary>
        /// Single-level counterpart of the pocket remote's LoadCommands: one entry per state, named
        /// from names by index, with "State" + i (no space) once names run out. Three states with
        /// names {"Arm"} give "Arm", "State1", "State2".
        /// </summary>
        public void LoadCommands(List<String> states, List<String> names)
        {
            List<ProgrammingCommands> scmds = new List<ProgrammingCommands>();
            for (int i = 0; i < states.Count; i++)
            {

                List<CalvonexProgrammingMode> list = CalvonexScriptParser.ParseScript(states[i]);
                list.RemoveAll(item => item == null);
                if (states.Count > names.Count && i >= names.Count)
                {
                    scmds.Add(new ProgrammingCommands() { Name = "State" + i, CommandList = list });
                }
                else
                {
                    scmds.Add(new ProgrammingCommands() { Name = names[i], CommandList = list });
                }
            }
            // The list is replaced only after all states have parsed, so a parser exception leaves
            // the old commands intact.
            ActionCommands = scmds;
        }

        /// <summary>
        /// The container holds a single alarm, so this returns it when its serial matches and null
        /// otherwise, including when AlarmData is null.
        /// </summary>
        public static CalvonexWirelessAlarm FindWirelessAlarmBySerialNo(string serialNo)
        {
            CalvonexWirelessAlarm alarm = CalvonexGlobalComponents.SmartDataHandler.AlarmData;
            if (alarm != null && alarm.SerialNo == serialNo)
            {
                return alarm;
            }

            return null;
        }
    }

    public class CalvonexWirelessSensor : CalvonexDevice
    {
        public int FloorNo { get; set; }

        public String FloorName { get; set; }

        public int LocationID { get; set; }

        public string LocationName { get; set; }

        public int SensorStatus { get; set; }

        public int SensorType { get; set; }

        public int SensorValue { get; set; }

        public int Area { get; set; }

        public bool UnknownState { get; set; }

        public int IsBatteryLow { get; set; }

        public int IsCoverTamper { get; set; }

        public int IsEOLTamper { get; set; }

        public int IsSabotaged { get; set; }

        public int IsNoReport { get; set; }

        public bool IsInverted { get; set; }

        public bool IsEnable { get; set; }

        public bool IsInSetupMode { get; set; }

        public float BatteryVoltage { get; set; }

        public DateTime? LastTriggerTime { get; set; }

        public DateTime? LastCoverTamperTime { get; set; }

        public DateTime? LastEOLTamperTime { get; set; }

        public DateTime? LastReceivedReportTime { get; set; }

        public bool EOLEnable { get; set; }

        public int FirmwareChecksum { get; set; }

        public float FirmwareVersion { get; set; }

        /// <summary>
        /// Keys count four-second units: 225 × 4 s = 900 s = 15 minutes, and 21600 × 4 s = 86400 s
        /// = 24 hours.
        /// </summary>
        public static readonly Dictionary<int, string> BatteryConsideredLowOptions = new Dictionary<int, string>() {
            {225,"15 Minutes"},
            {450,"30 Minutes"},
            {900,"1 Hour"},
            {5400,"6 Hours"},
            {10800,"12 Hours"},
            {21600,"24 Hours"}
        };

        /// <summary>
        /// Uses the same four-second unit, where 15 × 4 s = 60 s is "1 minute"; key 0 is the
        /// special "Always active" choice.
        /// </summary>
        public static readonly Dictionary<int, string> SensorInactiveDurationOptions = new Dictionary<int, string>() {
            {0,"Always active"},
            {1,"4 seconds"},
            {2,"8 seconds"},
            {4,"16 seconds"},
            {5,"20 seconds"},
            {8,"32 seconds"},
            {10,"40 seconds"},
            {13,"52 seconds"},
            {15,"1 minute"},
            {30,"2 minutes"},
            {75,"5 minutes"},
            {150,"10 minutes"},
            {225,"15 minutes"},
        };

        /// <summary>
        /// The open and close duration choices share the same keys and labels but are separate
        /// dictionaries, so editing one does not change the other.
        /// </summary>
        public static readonly Dictionary<int, string> SensorOpenValidDurationOptions = new Dictionary<int, string>() {
            {1,"1"},
            {10,"10"},
            {25,"25"},
            {50,"50"},
            {100,"100"},
            {250,"250"},
            {500,"500"},
        };

        public static readonly Dictionary<int, string> SensorCloseValidDurationOptions = new Dictionary<int, string>() {
            {1,"1"},
            {10,"10"},
            {25,"25"},
            {50,"50"},
            {100,"100"},
            {250,"250"},
            {500,"500"},
        };


        /// <summary>
        /// Sampling keys are four-second counts as well, one apart up to 15 and then in coarser
        /// steps: 105 × 4 s = 420 s = 7 minutes.
        /// </summary>
        public static readonly Dictionary<int, string> SamplingIntervalOptions = new Dictionary<int, string>() {
            {1,"4 seconds"},
            {2,"8 seconds"},
            {3,"12 seconds"},
            {4,"16 seconds"},
            {5,"20 seconds"},
            {6,"24 seconds"},
            {7,"28 seconds"},
            {8,"32 seconds"},
            {9,"36 seconds"},
            {10,"40 seconds"},
            {11,"44 seconds"},
            {12,"48 seconds"},
            {13,"52 seconds"},
            {14,"56 seconds"},
            {15,"1 minute"},
            {30,"2 minutes"},
            {45,"3 minutes"},
            {60,"4 minutes"},
            {75,"5 minutes"},
            {105,"7 minutes"},
            {150,"10 minutes"},
            {225,"15 minutes"},
        };

        public int SensorOpenValidDuration { get; set; }

        public int SensorCloseValidDuration { get; set; }

        public int SensorInactiveDuration { get; set; }

        /// <summary>
        /// These labels match eight-second units: 450 × 8 s = 3600 s = 1 hour, and 10800 × 8 s = 24
        /// hours.
        /// </summary>
        public static readonly Dictionary<int, string> ReportIntervalOptions = new Dictionary<int, string>() {
            {450,"1 hour"},
            {900,"2 hours"},
            {1800,"4 hours"},
            {5400,"12 hours"},
            {10800,"24 hours"},
        };

        /// <summary>
        /// These labels match four-second units instead: 150 × 4 s = 600 s = 10 minutes.
        /// </summary>
        public static readonly Dictionary<int, string> ReportIntervalOptionsForWS05 = new Dictionary<int, string>() {
            {150,"10 minutes"},
            {300,"20 minutes"},
            {450,"30 minutes"},
        };

        public int ReportInterval { get; set; }

        public int NoACKRetransmitCount { get; set; }

        public int ListenInterval { get; set; }

        public int ListenDuration { get; set; }

        public int SensorPulseValidDuration { get; set; }

        public int SensorStableTimer { get; set; }

        public decimal BatteryLowVoltageValue { get; set; }

        public decimal BatteryReconsideredNormalValue { get; set; }

        public int BatteryConsideredLowDuration { get; set; }

        public int BatteryLowBeepInterval { get; set; }

        public List<CalvonexSensorLightSettings> TimerLightProps { get; set; }

        public override string ToString()
        {
            // Falls back to ModelName when Name is null or empty.
            return string.Format("{0} ({1})", (!String.IsNullOrEmpty(Name) ? Name : ModelName), UserSerialNo);
        }

        public struct ProgrammingCommands
        {
            public String Name { get; set; }

            public List<CalvonexProgrammingMode> CommandList { get; set; }
        }

        [JsonIgnore]
        public List<ProgrammingCommands> ActionCommands { get; set; }

        /// <summary>
        /// Same naming and replacement rules as the alarm's LoadCommands, with "State" + i used
        /// once names run out.
        /// </summary>
        public void LoadCommands(List<String> states, List<String> names)
        {
            List<ProgrammingCommands> scmds = new List<ProgrammingCommands>();
            for (int i = 0; i < states.Count; i++)
            {
                List<CalvonexProgrammingMode> list = CalvonexScriptParser.ParseScript(states[i]);
                list.RemoveAll(item => item == null);
                if (states.Count > names.Count && i >= names.Count)
                {
                    scmds.Add(new ProgrammingCommands() { Name = "State" + i, CommandList = list });
                }
                else
                {
                    scmds.Add(new ProgrammingCommands() { Name = names[i], CommandList = list });
                }
            }
            ActionCommands = scmds;
        }

        /// <summary>
        /// Matches on SerialNo and SensorType together, so sensors that share a serial but differ
        /// in type stay apart; returns the first match or null.
        /// </summary>
        public static CalvonexWirelessSensor GetSensor(CalvonexWirelessSensor wirelessSensor, IEnumerable<CalvonexWirelessSensor> sensorList)
        {
            return sensorList.FirstOrDefault(alarm => wirelessSensor.SerialNo == alarm.SerialNo && wirelessSensor.SensorType == alarm.SensorType);
        }


        /// <summary>
        /// Matches on serial only, so when several sensors share a serial, the first in SensorList
        /// wins whatever its SensorType.
        /// </summary>
        public static CalvonexWirelessSensor FindWirelessSensorBySerialNo(string serialNo)
        {
            var list = CalvonexGlobalComponents.SmartDataHandler.SensorList;
            foreach (var sensor in list)
            {
                if (sensor.SerialNo == serialNo)
                {
                    return sensor;
                }
            }

            return null;
        }

        public static CalvonexWirelessSensor FindWirelessSirenSensorBySerialNo(string serialNo)
        {
            var list = CalvonexGlobalComponents.SmartDataHandler.SensorList;
            foreach (var sensor in list)
            {
                // All three conditions must hold: a sensor with the right serial but another model
                // number or model name is skipped, and the ModelName comparison is exact and
                // case-sensitive.
                if (sensor.Model == 130 && sensor.ModelName == "Wireless Siren Sensor" && sensor.SerialNo == serialNo)
                {
                    return sensor;
                }
            }

            return null;
        }
    }
}

// Stand-in for the gateway device's memory: users, system info, settings, radio, schedule, paired devices and
// sensor logs, loaded from gateway.json. Field names are the reply fields of the protocol in CalvonexCommands.cs;
// fields the stand-in doesn't work on ride along in Extra.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public class GatewayUser
    {
        public int UserId;
        public string UserName;
        public string Password;
    }

    public class SystemInfo
    {
        public string EIDevSerialNo;
        public decimal EIDevVersion;
        public decimal EIDevBootloaderVersion;
        public decimal Software;
        public string EIDevCheckSum;
    }

    public class Schedule
    {
        public bool SyncAtStartup;
        public int ScheduleType;
        public string Time;
    }

    public abstract class Device
    {
        public string SerialNo;
        public string UserSerialNo;
        public string Name;
        public int Model;
        public string RFID;
        public int RFChannel;
        public int FollowComm;

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra = new Dictionary<string, JToken>();
    }

    public class SmartButton
    {
        public string SerialNo;
        public string UserSerialNo;
        public string Name;
        public int SwitchNo;
        public int FireLevel;
        public int PrevFireLevel;
        public bool TimerDelay_Enabled;
        public int TimerDelayAction;
        public DateTime? TimerDelayActionTime;
        /// <summary>The button's two 24-hour timers (OnTimeEnabled, OnTime "HH:mm", OnMon..OnSun, the same for Off).</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<JObject> Timer24H = new List<JObject> { new JObject(), new JObject() };

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra = new Dictionary<string, JToken>();
    }

    public class SmartSwitch : Device
    {
        public List<SmartButton> SwitchList = new List<SmartButton>();
    }

    public class Sensor : Device
    {
        public int SensorType;
        public int SensorStatus;
        public int Area;
        public bool IsEnable = true;
        public DateTime? LastTriggerTime;
        public List<string> States = new List<string>();
        public List<JObject> TimerLightProps = new List<JObject>();
    }

    public class Alarm : Device
    {
        public int IsSirenOn;
        public int SensorOpenValidDuration;
        public int SensorCloseValidDuration;
        public List<string> States = new List<string>();
    }

    public class PocketRemote : Device
    {
        public bool IsEnable = true;
        public decimal Version;
        public string Password;
        /// <summary>5 buttons, each [short press script, long press script].</summary>
        public List<List<string>> PRStates = new List<List<string>>();
        /// <summary>The presses the app sent, oldest first: "button short|long" (kept by the device, not reported).</summary>
        [JsonIgnore]
        public List<string> Presses = new List<string>();
    }

    /// <summary>A device within radio range that is not paired: what it reports when detected.</summary>
    public class NearbyDevice
    {
        public string SerialNo;
        public string UserSerialNo;
        public int ModelNo;
        public string ModelName;
        public int TotalSW;
        public int SensorType;
        public float Version;
        /// <summary>Its own radio settings ("8 hex", channel), reported while communication settings are retrieved.</summary>
        public string RFID;
        public int RFChannel;
    }

    public class SensorLogEntry
    {
        public DateTime DateTime;
        public bool SensorStatus;
        public int AmbientLight = -1;
    }

    public class GatewayState
    {
        public string Name;
        public string SerialNo;
        public string UserSerialNo;
        public List<GatewayUser> Users = new List<GatewayUser>();
        public SystemInfo SystemInfo = new SystemInfo();
        public int AlarmLightDuration;
        public string RFID;
        public int RFChannel;
        public int RID;
        public Schedule Schedule = new Schedule();
        public List<SmartSwitch> SmartSwitchList = new List<SmartSwitch>();
        public List<Sensor> SensorList = new List<Sensor>();
        public Alarm AlarmData;
        public List<PocketRemote> PocketRemoteList = new List<PocketRemote>();
        public Dictionary<string, List<SensorLogEntry>> SensorLogs = new Dictionary<string, List<SensorLogEntry>>();
        public List<NearbyDevice> Nearby = new List<NearbyDevice>();

        public static GatewayState Load(string path)
        {
            return JsonConvert.DeserializeObject<GatewayState>(File.ReadAllText(path));
        }

        public Device FindDevice(string serialNo)
        {
            if (AlarmData != null && AlarmData.SerialNo == serialNo)
                return AlarmData;
            return (Device)SmartSwitchList.Find(d => d.SerialNo == serialNo) ?? (Device)SensorList.Find(d => d.SerialNo == serialNo)
                ?? PocketRemoteList.Find(d => d.SerialNo == serialNo);
        }

        /// <summary>The detection kind (StartDetect...) a model number belongs to.</summary>
        public static string KindOf(int model)
        {
            if (model < 128) return "SmartSwitch";
            if (model == 130) return "SirenSensor";
            if (model == 136 || model == 144) return "AlarmInterface";
            if (model == 208 || model == 209) return "PocketRemote";
            return "Sensor";
        }
    }
}

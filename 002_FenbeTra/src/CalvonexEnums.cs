/*
 * Defines the value sets the gateway app shares as enums and constants: log kinds, network and
 * login state, gateway connection kinds, firmware update steps, tri-state device flags, sensor and
 * device model codes, and a timeout and a retry constant. An alias is a member declared equal to
 * another member. Aliases compare equal and share one number, so two of them cannot both be case
 * labels in one switch. FirmwareStatus copies EFirmwareUpdateStatus member by member as constants.
 * The model codes in CalvonexDeviceModel and CalvonexConstants.ModelNames use separate number
 * ranges.
 */
namespace FenbeTra
{
    // Several members are other spellings of one value (aliases); the app uses them interchangeably.

    public enum ELogType
    {
        /// <summary>
        /// Every name on this line is 0, so ELogType.Debug == ELogType.Info is true. ToString on
        /// any of them gives one of these names, and code should not depend on which one.
        /// Enum.Parse accepts each spelling.
        /// </summary>
        Log = 0, Normal = Log, Info = Log, INFO = Log, Debug = Log, DEBUG = Log, Verbose = Log, STUB = Log, TOAST = Log,
        /// <summary>
        /// The two direction kinds, 1 and 2, sit below Warn. A numeric test such as type &gt;= Warn
        /// therefore picks out only Warn and Error.
        /// </summary>
        ToGateway = 1,
        FromGateway = 2,
        Warn = 3,
        Error = 4
    }

    public enum ENetworkType
    {
        /// <summary>
        /// An uninitialised ENetworkType field reads as None, because None is 0.
        /// </summary>
        None = 0, NONE = None, NoNetwork = None, NO_NETWORK = None, NotAvailable = None, Undefined = None,
        /// <summary>
        /// Local, Mobile and Cloud also appear in EGatewayConnectionType with the same numbers as
        /// here, 1, 2 and 2. Casting between the two enums by value keeps these names paired.
        /// </summary>
        Wifi = 1, WiFi = Wifi, WIFI = Wifi, Local = Wifi,
        MobileData = 2, Mobile = MobileData, MOBILE = MobileData, MOBILE_DATA = MobileData, Cellular = MobileData,
        Data = MobileData, DataNetwork = MobileData, Wan = MobileData, Cloud = MobileData
    }

    public enum ENetworkState
    {
        None = 0,
        /// <summary>
        /// Off is 2, not 0. A default-initialised value is None and never reads as Off.
        /// </summary>
        Connected = 1, On = Connected, NETWORK_ACTIVE = Connected,
        Off = 2
    }

    public enum ELoginState
    {
        /// <summary>
        /// The default value is NotLoggedIn (0). Relogin (3) and REQUESTED (4) have no aliases.
        /// </summary>
        NotLoggedIn = 0,
        Success = 1, LoggedIn = Success, LOGGEDIN = Success, Logged = Success, LoggedOn = Success,
        LOGIN_SUCCESS = Success, Successful = Success, SUCCESSFUL = Success,
        Failed = 2, LoginFailed = Failed,
        Relogin = 3,
        REQUESTED = 4
    }

    public enum EGatewayConnectionType
    {
        NotConnected = 0, NOT_CONNECTED = NotConnected,
        Direct = 1, DIRECT = Direct, LAN = Direct, Local = Direct, LocalIP = Direct, IP = Direct, AP = Direct,
        WiFi = Direct, WIRELESS = Direct,
        /// <summary>
        /// Internet, Mobile and CELLULAR all mean Server (2) here. In ENetworkType, Mobile means
        /// MobileData, so the bare name does not show which enum is meant.
        /// </summary>
        Server = 2, SERVER = Server, Cloud = Server, CLOUD = Server, Relay = Server, RemoteIP = Server,
        Internet = Server, Mobile = Server, CELLULAR = Server, SocketServer = Server,
        // A connection to a manually entered address, shown as "EXTERNAL"
        INDIRECT = 3, REMOTE = INDIRECT, Remote = INDIRECT,
        /// <summary>
        /// Values 4 to 8 have no aliases, and the enum runs from 0 to 8 without gaps.
        /// </summary>
        BlueBox = 4,
        Zigbee = 5,
        Senet = 6,
        HTTParty = 7,
        Calvonex = 8
    }

    public enum EFirmwareUpdateStatus
    {
        /// <summary>
        /// No values are written, so the members count from 0 in declaration order. Inserting a
        /// member renumbers every member after it.
        /// </summary>
        None,
        Start,
        Prepare,
        Connected,
        Transfer,
        Progress,
        ProgramNVM,
        Reboot,
        Detected,
        /// <summary>
        /// Success is 9, not the last value. EnterBootLoaderStatus continues at 10 and
        /// ReceivingPacketCompleted ends at 26, so a test like status &gt;= Success does not mean
        /// the update has finished.
        /// </summary>
        Success,
        EnterBootLoaderStatus,
        InBootLoaderStatus,
        ExitBootLoaderStatus,
        AlreadyBootLoaderStatus,
        EnterBootConfigStatusError,
        ReadyToEnterBootConfigMode,
        GatewayBootModeDetected,
        GatewayNormalModeDetected,
        ReceivingBootProcessFailed,
        ReceivingPacketProcessFailed,
        ReceivingPacketProcessComplete,
        ReceivingPacketCRCOkay,
        ReceivingPacketCRCError,
        ReceivingPacketBadCheckSum,
        ReceivingPacketCodeBeingWritten,
        ReceivingPacketTimeout,
        ReceivingPacketCompleted
    }

    /// <summary>
    /// The app's name for EFirmwareUpdateStatus: constants of that enum, so FirmwareStatus.X works as a case label.
    /// </summary>
    public static class FirmwareStatus
    {
        /// <summary>
        /// Each constant takes its value from the enum member with the same name, so renumbering
        /// the enum changes these values too. A new enum member needs its own line here before it
        /// can be written as FirmwareStatus.X.
        /// </summary>
        public const EFirmwareUpdateStatus None = EFirmwareUpdateStatus.None;
        public const EFirmwareUpdateStatus Start = EFirmwareUpdateStatus.Start;
        public const EFirmwareUpdateStatus Prepare = EFirmwareUpdateStatus.Prepare;
        public const EFirmwareUpdateStatus Connected = EFirmwareUpdateStatus.Connected;
        public const EFirmwareUpdateStatus Transfer = EFirmwareUpdateStatus.Transfer;
        public const EFirmwareUpdateStatus Progress = EFirmwareUpdateStatus.Progress;
        public const EFirmwareUpdateStatus ProgramNVM = EFirmwareUpdateStatus.ProgramNVM;
        public const EFirmwareUpdateStatus Reboot = EFirmwareUpdateStatus.Reboot;
        public const EFirmwareUpdateStatus Detected = EFirmwareUpdateStatus.Detected;
        public const EFirmwareUpdateStatus Success = EFirmwareUpdateStatus.Success;
        public const EFirmwareUpdateStatus EnterBootLoaderStatus = EFirmwareUpdateStatus.EnterBootLoaderStatus;
        public const EFirmwareUpdateStatus InBootLoaderStatus = EFirmwareUpdateStatus.InBootLoaderStatus;
        public const EFirmwareUpdateStatus ExitBootLoaderStatus = EFirmwareUpdateStatus.ExitBootLoaderStatus;
        public const EFirmwareUpdateStatus AlreadyBootLoaderStatus = EFirmwareUpdateStatus.AlreadyBootLoaderStatus;
        public const EFirmwareUpdateStatus EnterBootConfigStatusError = EFirmwareUpdateStatus.EnterBootConfigStatusError;
        public const EFirmwareUpdateStatus ReadyToEnterBootConfigMode = EFirmwareUpdateStatus.ReadyToEnterBootConfigMode;
        public const EFirmwareUpdateStatus GatewayBootModeDetected = EFirmwareUpdateStatus.GatewayBootModeDetected;
        public const EFirmwareUpdateStatus GatewayNormalModeDetected = EFirmwareUpdateStatus.GatewayNormalModeDetected;
        public const EFirmwareUpdateStatus ReceivingBootProcessFailed = EFirmwareUpdateStatus.ReceivingBootProcessFailed;
        public const EFirmwareUpdateStatus ReceivingPacketProcessFailed = EFirmwareUpdateStatus.ReceivingPacketProcessFailed;
        public const EFirmwareUpdateStatus ReceivingPacketProcessComplete = EFirmwareUpdateStatus.ReceivingPacketProcessComplete;
        public const EFirmwareUpdateStatus ReceivingPacketCRCOkay = EFirmwareUpdateStatus.ReceivingPacketCRCOkay;
        public const EFirmwareUpdateStatus ReceivingPacketCRCError = EFirmwareUpdateStatus.ReceivingPacketCRCError;
        public const EFirmwareUpdateStatus ReceivingPacketBadCheckSum = EFirmwareUpdateStatus.ReceivingPacketBadCheckSum;
        public const EFirmwareUpdateStatus ReceivingPacketCodeBeingWritten = EFirmwareUpdateStatus.ReceivingPacketCodeBeingWritten;
        public const EFirmwareUpdateStatus ReceivingPacketTimeout = EFirmwareUpdateStatus.ReceivingPacketTimeout;
        public const EFirmwareUpdateStatus ReceivingPacketCompleted = EFirmwareUpdateStatus.ReceivingPacketCompleted;
    }

    /// <summary>
    /// Device status flags (the int fields of the device classes): -1 unknown, 0 false, 1 true.
    /// </summary>
    public enum EBooleanStatus
    {
        /// <summary>
        /// OffClose shares -1 with Unknown and None, not 0 with Off. A flag of -1 is all three of
        /// these names at once.
        /// </summary>
        Unknown = -1, None = Unknown, OffClose = Unknown,
        /// <summary>
        /// The language allows casting any int, so (EBooleanStatus)2 is an unnamed value that
        /// equals none of these members.
        /// </summary>
        False = 0, No = False, Off = False, Inactive = False,
        True = 1, Yes = True, On = True, Active = True
    }

    public enum ESensorType
    {
        // Wireless sensor types (the SensorType property)
        Magnetic = 0, MagneticSensor = Magnetic,
        Vibration = 1, VibrationSensor = Vibration,
        Pir = 2, PirSensor = Pir,
        SmokeDetector = 3,
        Siren = 4, SirenSensor = Siren, SirenDetector = Siren,
        Motion = 5, MotionSensor = Motion,
        // Alarm interface zone types
        FIRE = 6,
        BUZZER = 7,
        /// <summary>
        /// PIR (8) and Pir (2) are different values whose names differ only in case, so the exact
        /// spelling decides the value.
        /// </summary>
        PIR = 8,
        TAMPER = 9,
        SOS = 10,
        DOORBELL = 11,
        CHIME = 12
    }

    public enum ESensorTimerMode
    {
        Disable = 0,
        AlwaysActive = 1,
        AmbientLightActive = 2,
        TimerActive = 3
    }

    public enum ESwitchMode
    {
        /// <summary>
        /// Macro is the only named member. Any other number cast to ESwitchMode has no name.
        /// </summary>
        Macro = 128
    }

    public enum ETimerDelayAction
    {
        Off = 0,
        On = 1
    }

    public enum CalvonexDeviceModel
    {
        /// <summary>
        /// These model codes do not overlap the sensor codes 129 to 133 in
        /// CalvonexConstants.ModelNames, so a model number can belong to only one of the two sets.
        /// </summary>
        CalvonexAlarmInterface = 136,
        CalvonexWirelessAlarmInterface = 144
    }

    public static class CalvonexConstants
    {
        /// <summary>
        /// Wireless sensor models (CalvonexDevice.Model)
        /// </summary>
        public enum ModelNames
        {
            SWS = 129,
            SBS = 130,
            SWRAS = 131,
            SBRAS = 132,
            SLDS = 133
        }
    }

    public static class EConnectionTimeOut
    {
        /// <summary>
        /// The value is in milliseconds: 15 s × 1000 = 15000.
        /// </summary>
        public const int FIFTEENSECOND = 15000;
    }

    public static class RetryPolicy
    {
        public const int NoRetry = 0;
    }
}

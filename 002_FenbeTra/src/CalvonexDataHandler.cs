namespace FenbeTra
{
    /// <summary>
    /// Base of the gateway messages; every message names its command.
    /// </summary>
    public abstract class CalvonexDataHandler
    {
        public string Command { get; set; }
    }

    /// <summary>
    /// Pushed by the gateway on connect; its Seed is used by the login.
    /// </summary>
    public class GatewayInfo : CalvonexDataHandler
    {
        public string Seed { get; set; }
    }

    public class CalvonexSystemSettingsHandler : CalvonexDataHandler
    {
        public int AlarmLightDuration { get; set; }
    }

    /// <summary>
    /// Latest firmware version published by the vendor.
    /// </summary>
    public class CalvonexUpdateVersionInfo
    {
        public decimal version { get; set; }

        public string note { get; set; }

        public string url { get; set; }
    }
}

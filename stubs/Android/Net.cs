// Stand-in for the Android framework (Mono.Android): Android.Net, Android.Net.Wifi, Android.Provider.
// Answers come from the host's network setting (AndroidHost.Network): Wi-Fi on 127.0.0.1/8 by default.
using Android.Host;

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
        MobileMms = 2,
        Wimax = 6,
        Bluetooth = 7,
        Ethernet = 9,
    }

    public partial class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
        public const string ExtraNoConnectivity = "noConnectivity";

        /// <summary>The connected network, or null when the host's network is off.</summary>
        public virtual NetworkInfo ActiveNetworkInfo
        {
            get
            {
                var kind = AndroidHost.Network;
                return kind == HostNetwork.Off ? null : new NetworkInfo(kind == HostNetwork.Wifi ? ConnectivityType.Wifi : ConnectivityType.Mobile, true);
            }
        }

        public virtual NetworkInfo GetNetworkInfo(ConnectivityType networkType)
        {
            if (networkType != ConnectivityType.Wifi && networkType != ConnectivityType.Mobile) return null;
            var up = AndroidHost.Network == (networkType == ConnectivityType.Wifi ? HostNetwork.Wifi : HostNetwork.Mobile);
            return new NetworkInfo(networkType, up);
        }
    }

    public partial class NetworkInfo : Java.Lang.Object
    {
        readonly bool connected;

        internal NetworkInfo(ConnectivityType type, bool connected)
        {
            Type = type;
            this.connected = connected;
        }

        public ConnectivityType Type { get; }
        public bool IsConnected { get { return connected; } }

        /// <summary>
        /// Only two states exist here, while Android's NetworkInfo.State also has connecting,
        /// suspended and other values.
        /// </summary>
        public State GetState() { return connected ? State.Connected : State.Disconnected; }

        /// <summary>Java enum NetworkInfo.State: compared by reference.</summary>
        public sealed partial class State : Java.Lang.Object
        {
            readonly string name;

            State(string name) { this.name = name; }

            public static readonly State Connected = new State("CONNECTED");
            public static readonly State Disconnected = new State("DISCONNECTED");

            public override string ToString() { return name; }
        }
    }
}

namespace Android.Net.Wifi
{
    public partial class WifiManager : Java.Lang.Object
    {
        /// <summary>
        /// True only while the host network is Wi-Fi, whereas Android reports Wi-Fi as enabled when
        /// it is switched on but not connected.
        /// </summary>
        public virtual bool IsWifiEnabled { get { return AndroidHost.Network == HostNetwork.Wifi; } }

        public virtual WifiInfo ConnectionInfo { get { return new WifiInfo(); } }

        public virtual DhcpInfo DhcpInfo { get { return new DhcpInfo(); } }
    }

    /// <summary>The Wi-Fi connection; the SSID is quoted as Android reports it, "&lt;unknown ssid&gt;" when not on Wi-Fi.</summary>
    public partial class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo()
        {
            var onWifi = AndroidHost.Network == HostNetwork.Wifi;
            SSID = onWifi ? "\"" + AndroidHost.Ssid + "\"" : "<unknown ssid>";
            // The BSSID is a fixed value rather than the access point's address.
            BSSID = onWifi ? "02:00:00:00:00:00" : null;
            IpAddress = onWifi ? DhcpInfo.Loopback : 0;
        }

        public string SSID { get; }
        public string BSSID { get; }
        public int IpAddress { get; }
    }

    /// <summary>DHCP result, ints in network order read little-endian as Android gives them: 127.0.0.1 mask 255.0.0.0.</summary>
    public partial class DhcpInfo : Java.Lang.Object
    {
        internal const int Loopback = 0x0100007F;

        internal DhcpInfo()
        {
            var onWifi = AndroidHost.Network == HostNetwork.Wifi;
            IpAddress = onWifi ? Loopback : 0;
            Netmask = onWifi ? 0x000000FF : 0;
            Gateway = onWifi ? Loopback : 0;
            Dns1 = onWifi ? Loopback : 0;
        }

        public int IpAddress;
        public int Netmask;
        public int Gateway;
        public int Dns1;
    }
}

namespace Android.Provider
{
    public static partial class Settings
    {
    }
}

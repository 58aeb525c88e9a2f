using System.Collections.Generic;
using System.Net.Sockets;

namespace FenbeTra
{
    /// <summary>
    /// Static classes responsible for the holding all major system components
    /// </summary>
    public static class CalvonexGlobalComponents
    {
        /// <summary>
        /// Handler of all network activities
        /// </summary>
        public static readonly CalvonexNetworkHandler2 Client = new CalvonexNetworkHandler2();

        /// <summary>
        /// Handler for the user data and encryption
        /// </summary>
        public static readonly CalvonexUserDataHandler UserDataHandler = new CalvonexUserDataHandler();

        /// <summary>
        /// Handler of all smart data message handling
        /// </summary>
        public static CalvonexSmartDataHandler SmartDataHandler { get; set; }

        /// <summary>
        /// Handler of gateway Information
        /// </summary>
        public static CalvonexGatewayInfoHandler GatewayInfoHandler { get; set; }
        /// <summary>
        /// Use this object to pass on server information, this may be useful to server implementations
        /// </summary>
        public static ServerInfo ServerInfo { get; set; }
        /// <summary>
        /// Use this object to store the local gateway information, This object is initialized when connected to the gateway. use this for gateway specific information
        /// </summary>
        public static GatewayInfo GatewayInfo { get; set; }
        /// <summary>
        /// Use this list to store information collected on the local network. This list expands dynamically, just use it to populate a list of available Calvonex Gateways
        /// </summary>
        public static readonly List<CalvonexBroadcastClient> BroadcastClientHandler = new List<CalvonexBroadcastClient>();
    }
}

/*
 * Describes one gateway found on the local network by its address, port, serial numbers and name,
 * and builds instances through two static Create factories that differ in how the serial numbers
 * are filled.
 */
using System.Net;

namespace FenbeTra
{
    /// <summary>
    /// One gateway found on the local network, the element type of
    /// CalvonexGlobalComponents.BroadcastClientHandler.
    /// </summary>
    public class CalvonexBroadcastClient
    {
        public IPAddress GatewayAddress { get; set; }
        public int Port { get; set; }
        public string SerialNo { get; set; }
        public string UserSerialNo { get; set; }
        public string Name { get; set; }


        /// <summary>
        /// Copies each argument into the matching property without checking any of them.
        /// </summary>
        public static CalvonexBroadcastClient Create(int port, string serialNo, string userSerialNo, string name,
            IPAddress gatewayAddress)
        {
            return new CalvonexBroadcastClient()
            {
                GatewayAddress = gatewayAddress,
                Name = name,
                Port = port,
                SerialNo = serialNo,
                UserSerialNo = userSerialNo
            };
        }

        /// <summary>
        /// In this overload the caller's serialNo goes into UserSerialNo, while SerialNo always
        /// gets the fixed value "E5000001".
        /// </summary>
        [System.ObsoleteAttribute("Please update the gateway and use the newer version")]
        public static CalvonexBroadcastClient Create(int port, string serialNo, string name, IPAddress gatewayAddress)
        {
            return new CalvonexBroadcastClient()
            {
                GatewayAddress = gatewayAddress,
                Name = name,
                Port = port,
                SerialNo = "E5000001",
                UserSerialNo = serialNo
            };
        }
    }
}

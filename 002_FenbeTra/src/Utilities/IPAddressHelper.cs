using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FenbeTra.Utilities
{
    /// <summary>
    /// IPv4 address helpers for the gateway broadcast.
    /// </summary>
    public static class IPAddressHelper
    {
        /// <summary>
        /// IPv4 addresses of the network interfaces that are up, loopback excluded; the loopback address when
        /// there are none.
        /// </summary>
        public static List<IPAddress> LocalIPList()
        {
            var list = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up &&
                                           networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .ToList();

            if (list.Count == 0)
                list.Add(IPAddress.Loopback);
            return list;
        }

        /// <summary>
        /// The mask of the local interface that holds the address; null when no interface holds it.
        /// </summary>
        public static IPAddress GetSubnetMask2(IPAddress address)
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(address))
                        return unicast.IPv4Mask;
                }
            }
            return null;
        }

        /// <summary>
        /// The classful mask of the address, e.g. "10.1.2.3" gives "255.0.0.0" and "192.168.0.17" gives "255.255.255.0".
        /// </summary>
        public static string GetSubnetMask1(string address)
        {
            int firstOctet = IPAddress.Parse(address).GetAddressBytes()[0];
            if (firstOctet < 128)
                return "255.0.0.0";
            if (firstOctet < 192)
                return "255.255.0.0";
            return "255.255.255.0";
        }

        /// <summary>
        /// The directed broadcast address, e.g. 127.0.0.1 with 255.0.0.0 gives 127.255.255.255.
        /// </summary>
        public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();
            if (addressBytes.Length != maskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            var broadcastBytes = new byte[addressBytes.Length];
            for (int i = 0; i < broadcastBytes.Length; i++)
                broadcastBytes[i] = (byte)(addressBytes[i] | (maskBytes[i] ^ 255));
            return new IPAddress(broadcastBytes);
        }
    }
}

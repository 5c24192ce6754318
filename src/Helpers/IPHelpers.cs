/*
 * Detects network setups in which more than one active interface sits on the same IPv4 subnet.
 * Each address is masked down to its network address, and interface names are grouped under a
 * "network/mask" key. Every key that holds two or more names adds one sentence to the message.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ixmebex.Helpers
{
    public static class IPHelpers
    {
        /// <summary>
        /// Checks whether two or more operational network interfaces hold IPv4 addresses in the same subnet:
        /// which of those cards then reaches an instrument is undefined.
        /// </summary>
        /// <param name="sMessage">Names the interfaces and the subnet; empty when the configuration is not ambiguous</param>
        /// <returns>True when the configuration is ambiguous</returns>
        public static bool CheckForAmbiguousNetworkConfiguration(out string sMessage)
        {
            Dictionary<string, List<string>> interfacesBySubnet = new Dictionary<string, List<string>>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses that carry a mask are grouped; IPv6 addresses are
                    // skipped.
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && address.IPv4Mask != null)
                    {
                        byte[] subnet = address.Address.GetAddressBytes();
                        byte[] mask = address.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < subnet.Length; i++)
                        {
                            subnet[i] &= mask[i];
                        }

                        string sSubnet = new IPAddress(subnet) + "/" + address.IPv4Mask;
                        if (!interfacesBySubnet.ContainsKey(sSubnet))
                        {
                            interfacesBySubnet[sSubnet] = new List<string>();
                        }
                        // An interface holding two addresses in one subnet is listed once, so it
                        // can't make that subnet ambiguous by itself.
                        if (!interfacesBySubnet[sSubnet].Contains(networkInterface.Name))
                        {
                            interfacesBySubnet[sSubnet].Add(networkInterface.Name);
                        }
                    }
                }
            }

            sMessage = string.Empty;
            foreach (KeyValuePair<string, List<string>> subnet in interfacesBySubnet)
            {
                if (subnet.Value.Count > 1)
                {
                    sMessage += string.Format("Network interfaces {0} are all on subnet {1}: which of them reaches an instrument is undefined. ",
                                              string.Join(", ", subnet.Value), subnet.Key);
                }
            }
            // Trim drops the space after the last sentence; an empty message means no subnet had
            // two interfaces, and the result is then false.
            sMessage = sMessage.Trim();

            return sMessage.Length > 0;
        }
    }
}

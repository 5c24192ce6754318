using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Ixmebex.Helpers;
using System.Collections.Generic;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Holds fixed network settings and converters for the MDFT UDP settings string and for Wake on
    /// LAN packets.
    /// </summary>
    public static class EthernetHelpers
    { 
        #region Member Data
        public static readonly string s__DefaultIpAddress = "127.0.0.1";

        /// <summary>
        /// Ixmebex uses a private IP domain for communicating with Ixmebex instruments, and the surface BOX based systems (e.g. ICEBERG, LDS).
        /// This facilitates quickly identifying Ixmebex instruments on a surface network.
        /// </summary>
        public static readonly string s__IxmebexIpDomain = "192.168.179.";

        /// <summary>
        /// An IXMEBEX_ESH_IP_ADDRESS environment variable overrides the default 192.168.179.80. It
        /// is read once, when the class initializes.
        /// </summary>
        public static readonly string s__sESHIpAddress = Environment.GetEnvironmentVariable("IXMEBEX_ESH_IP_ADDRESS") ?? s__IxmebexIpDomain + "80";
        public static readonly string s__sESHMulticastAddress = "230.229.228.227";

        /// <summary>
        /// Discovery and ESH share the same multicast group; only the HPT group differs.
        /// </summary>
        public static readonly string s__sDiscoveryMulticastAddress = "230.229.228.227";
        public static readonly string s__sHPTIpAddressAddress = s__IxmebexIpDomain + "150";
        public static readonly string s__sHPTMulticastAddress = "230.229.228.228";

        public static readonly Int32 s__nDefaultPort = 0;
        public static readonly Int32 s__nDiscoveryPort = 30000;

        public static readonly Int32 s__nHPTTxPort = 30001;
        public static readonly Int32 s__nHPTRxPort = 30002;

        public static readonly Int32 s__nMtiPort = 30003;


        /// <summary>
        /// Matches the "UDP//{0}-{1}:{2};{3}-{4}:{5}" string used when communicating UDP settings with the MDFT.
        /// Also allows for optional ;NSHPowerPort information which, if present, should be ignored when communicating with the MDFT.
        /// </summary>
        public static Regex s__UDPAddressParser = new Regex(@"UDP//(?<TransmitMode>(\w*))-(?<DestinationIPAddress>(\d*.\d*.\d*.\d*)):(?<TransmitPort>(\d*));(?<ReceiveMode>(\w*))-(?<SourceIPAddress>(\d*.\d*.\d*.\d*)):(?<ReceivePort>(\d*))(;(?<PortNumber>NSH\\\w{2}))?",
             s__RegexOptions);


        /// <summary>
        /// Options for the UDP address parser
        /// </summary>
        private const RegexOptions s__RegexOptions = RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline;
        #endregion Member Data

        #region Static Methods

        /// <summary>
        /// Determines if a string is a valid MDFT UDP settings protocol string which contains Ethernet UDP settings.
        /// </summary>
        /// <param name="sData">String to analyse.</param>
        /// <returns>True if the string is a valid UDP Settings protocol string.</returns>
        public static bool IsUDPSettings(string sData)
        {
            // Any string containing a match returns true, since the pattern has no anchors. The
            // optional NSH group needs a literal backslash, as NSH\ followed by two word
            // characters.
            return s__UDPAddressParser.IsMatch(sData);
        }


        /// <summary>
        /// Decodes a UDP settings protocol string returned by the MDFT.
        /// Populates a UDPSettings class with the decoded information.
        /// </summary>
        /// <param name="sUDPString">String in UDP protocol format, used for communciating with the MDFT.</param>
        /// <returns>UDPSettings class containing the parsed information.</returns>
        public static UDPSettings DecodeUDPString(string sUDPString)
        {
            UDPSettings mUDPSettings = new UDPSettings();

            // An unmatched string returns default settings with null addresses and zero ports,
            // rather than throwing.
            if (s__UDPAddressParser.IsMatch(sUDPString))
            {
                try
                {
                    // Enum.Parse is case-sensitive and throws on an unknown mode, and an empty
                    // port group makes Convert.ToInt32 throw. Fields set before the failure are
                    // kept, and the rest stay default.
                    mUDPSettings.TransmitMode = (UDPTransferMode)Enum.Parse(typeof(UDPTransferMode), s__UDPAddressParser.Match(sUDPString).Groups["TransmitMode"].Value);
                    mUDPSettings.TransmitIPAddress = s__UDPAddressParser.Match(sUDPString).Groups["DestinationIPAddress"].Value;
                    mUDPSettings.TxPort = Convert.ToInt32(s__UDPAddressParser.Match(sUDPString).Groups["TransmitPort"].Value);
                    mUDPSettings.ReceiveMode = (UDPTransferMode)Enum.Parse(typeof(UDPTransferMode), s__UDPAddressParser.Match(sUDPString).Groups["ReceiveMode"].Value);
                    mUDPSettings.ReceiveIPAddress = s__UDPAddressParser.Match(sUDPString).Groups["SourceIPAddress"].Value;
                    mUDPSettings.RxPort = Convert.ToInt32(s__UDPAddressParser.Match(sUDPString).Groups["ReceivePort"].Value);
                    string sNSHPortNumber = s__UDPAddressParser.Match(sUDPString).Groups["PortNumber"].Value;

                    // NSHPowerPort stays null when the optional group is absent.
                    if (sNSHPortNumber != string.Empty)
                    {
                        mUDPSettings.NSHPowerPort = sNSHPortNumber;
                    }
                }
                catch (Exception e)
                {
                    WindowsEvent.Log(e.ToString());
                }
            }

            return mUDPSettings;
        }


        /// <summary>
        /// Generates a protocol string for the MDFT from UDP settings.
        /// </summary>
        /// <param name="eTransmitMode">Transmit mode.</param>
        /// <param name="sTransmitAddress">Transmit IP address.</param>
        /// <param name="nTxPort">Transmit port.</param>
        /// <param name="eReceiveMode">Receive mode.</param>
        /// <param name="sReceiveAddress">Receive IP address.</param>
        /// <param name="nRxPort">Receive port.</param>
        /// <param name="sNSHPort">NSH power port. Leave blank if unused.</param>
        /// <returns>Protocol string used for communication with the MDFT.</returns>
        public static string FormatUDPSettings(UDPTransferMode eTransmitMode, string sTransmitAddress, int nTxPort, UDPTransferMode eReceiveMode, string sReceiveAddress, int nRxPort, string sNSHPort = "")
        {
            // Enum arguments are written by name, which is what DecodeUDPString parses back with
            // Enum.Parse. The NSH value is appended verbatim after a semicolon.
            string sUDPString = string.Format("UDP//{0}-{1}:{2};{3}-{4}:{5}", eTransmitMode, sTransmitAddress, nTxPort, eReceiveMode, sReceiveAddress, nRxPort);

            if (sNSHPort != string.Empty)
            {
                sUDPString += (";" + sNSHPort);
            }
            return sUDPString;
        }


        /// <summary>
        /// Get Wake On LAN packet, used to set Lodestar computer to wake up when data is sent to it.
        /// This allows sentry mode to work.
        /// </summary>
        /// <returns></returns>
        public static byte[] GetWakeOnLanPacket(string sMacAddresss, bool bStayInBootloader=false)
        {
            // Failures are logged and give an empty array, never an exception.
            byte[] WakeOnLanPacket = new byte[0];

            try
            {
                WakeOnLanPacket = CreateWakeOnLanPacket(sMacAddresss, bStayInBootloader);
            }
            catch (Exception ex)
            {
                Ixmebex.Helpers.WindowsEvent.Log(ex.ToString());
            }

            return WakeOnLanPacket;
        }

        /// <summary>
        /// Create Wake On LAN packet, used to set Lodestar computer to wake up when data is sent to it.
        /// This allows sentry mode to work.
        /// </summary>
        /// <returns></returns>
        private static byte[] CreateWakeOnLanPacket(string sMacAddresss, bool bStayInBootloader = false)
        {
            // The packet is six 0xFF bytes, the MAC sixteen times, then one mode byte: 6 + 96 + 1
            // = 103 bytes. A null or empty MAC gives an empty array.
            List<byte> aby_DataPacket = new List<byte>();

            try
            {
                if (!string.IsNullOrEmpty(sMacAddresss))
                {
                    //Magic packet header (6 bytes of 0xFF)
                    aby_DataPacket.AddRange(new byte[] {0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF});


                    //Magic packet payload (repeat MAC address 16 times)
                    byte[] aby_MAC = GetMacArray(sMacAddresss);
                    {
                        // A MAC that fails to parse still comes back as six bytes, zero from the
                        // failing byte on, so the packet keeps its length.
                        for (int n = 0; n < 16; n++)
                        {
                            aby_DataPacket.AddRange(aby_MAC);
                        }
                    }

                    // This extra byte follows the standard 102-byte magic packet.
                    if (bStayInBootloader == true)
                    {
                        // This gets the machine to boot into an incomplete FPGA mode
                        // This allows an FPGA update to be achieved.
                        aby_DataPacket.Add(0xFF);
                    }
                    else
                    {
                        // Normal case - to get it to run the Lodestar machine
                        aby_DataPacket.Add(0x00);
                    }
                }
            }
            catch (Exception ex)
            {
                Ixmebex.Helpers.WindowsEvent.Log(ex.ToString());
            }

            return aby_DataPacket.ToArray();
        }


        /// <summary>
        /// Get byte array from supplied macaddress string
        /// </summary>
        /// <param name="sMacAddress"></param>
        /// <returns></returns>
        static byte[] GetMacArray(string sMacAddress)
        {
            // Accepted forms are AA:BB:CC:DD:EE:FF, the same with dashes, AABB.CCDD.EEFF, or
            // twelve contiguous hex digits. Bad input is logged, and the bytes parsed so far are
            // returned with the rest zero.
            byte[] MACAddress = new byte[6]; // real world mac address only have 6 bytes
            try
            {
                if (!String.IsNullOrEmpty(sMacAddress))
                {
                    string[] macaddresses = sMacAddress.Split(':', '-');

                    if (macaddresses.Length != 6)
                    {
                        // Get separated by periods as well and handle this way
                        macaddresses = sMacAddress.Split('.');

                        if (macaddresses.Length == 3)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                MACAddress[i * 2] = byte.Parse(macaddresses[i].Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                                MACAddress[i * 2 + 1] = byte.Parse(macaddresses[i].Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                        }
                        else
                        {
                            // Just get each two character block.
                            for (int j = 0; j < 12; j += 2)
                            {
                                // Input shorter than twelve characters throws in Substring, and
                                // the catch below handles it.
                                MACAddress[j / 2] = byte.Parse(sMacAddress.Substring(j, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            MACAddress[i] = byte.Parse(macaddresses[i], System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e.ToString());
            }

            return MACAddress;
        }
        #endregion Static methods
    }


    /// <summary>
    /// Filled by DecodeUDPString; NSHPowerPort is null when the string had no NSH part.
    /// </summary>
    public class UDPSettings
    {
        public UDPTransferMode TransmitMode { get; set; }
        public string TransmitIPAddress { get; set; }
        public int TxPort { get; set; }
        public UDPTransferMode ReceiveMode { get; set; }
        public string ReceiveIPAddress { get; set; }
        public int RxPort { get; set; }
        public string NSHPowerPort { get; set; }
    }
}

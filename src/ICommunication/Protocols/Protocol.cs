using System;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Static Class which defines the Device message Protocols for TCP and UDP
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Returns the protocol string name of the specified device type.
        /// </summary>
        /// <param name="deviceType">Type of device passed in.</param>
        /// <returns>Protocol name.</returns>
        public static string GetProtocolFromDeviceType(Type deviceType, bool bIsRanger2Mini, bool bPortAllocationPrimary = true)
        {
            // A null type gives an empty string. Otherwise the switch below sees Type.ToString(),
            // the namespace-qualified name.
            if (deviceType != null)
            {
                return GetProtocolFromDeviceType(deviceType.ToString(), bIsRanger2Mini, bPortAllocationPrimary);
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Returns the protocol string name of the specified device type.
        /// Unhandled device types return an empty string.
        /// Note that the EthernetHelpers functions that are preferred over this function when network communications are performed with Lodestars through the MDFT, to avoid possibly having to use this function, are
        ///     * IsUDPSettings
        ///     * DecodeUDPString
        ///     * FormatUDPSettings
        /// Certain devices (such as signal towers) have the same sDeviceType but are interpreted differently depending on the device, this is directly related to bPortAllocationPrimary..
        /// 
        /// </summary>
        /// <param name="sDeviceType">Type of device passed in.</param>
        /// <param name="bPortAllocationPrimary">
        /// True for obtaining the primary port allocation (e.g. time info port) 
        /// False for obtaining the secondary port allocation (e.g. time output port)
        /// </param>
        /// <returns>Protocol name.</returns>
        public static string GetProtocolFromDeviceType(string sDeviceType, bool bIsRanger2Mini, bool bPortAllocationPrimary = true)
        {
            // Unmatched device types, including null, return this empty string. Labels are matched
            // exactly and case-sensitively, so the "Report_" and "REPORT_" prefixes must be
            // written as listed.
            string sProtocol = string.Empty;

            switch (sDeviceType)
            {
                case "SON2":
                    sProtocol = ":SON2";
                    break;
                case "TSS1":
                    sProtocol = ":TSS1";
                    break;
                case "TSS2":
                    sProtocol = ":TSS2";
                    break;
                // bIsRanger2Mini affects only this case; every other device type ignores it.
                case "ScoutAHRS":
                    sProtocol = bIsRanger2Mini ? "$PRDID" : ":TSS2,$PRDID";		// Ranger2Mini doesn't need :TSS2, as it's the default
                    break;
                case "TSS3":
                    sProtocol = ":TSS3";
                    break;
                case "PRDID":
                    sProtocol = "$PRDID";
                    break;
                case "PSXN":
                    sProtocol = "$PSXN";
                    break;
                case "PHOCT":
                    sProtocol = "$PHOCT";
                    break;
                case "OCTANS_STD1":
                    // Some results hold more than one protocol, separated by commas without
                    // spaces.
                    sProtocol = "$PHTRO,$HEHDT";
                    break;
                case "NMEA":
                    sProtocol = "$HEHDT";
                    break;
                case "Compatt6":
                    sProtocol = "Responder Beacon";
                    break;
                case "Scout_GDT":
                case "Transceiver_ROVNAV5":
                case "GyroGDT":
                case "Transceiver_GDT":
                    sProtocol = "5G Protocol";
                    break;
                case "RovNav6":
                case "GyroHPT":
                case "Transceiver_HPT":
                case "Transceiver_HPT_Lite":
                case "HPT3000":
                    sProtocol = "6G Protocol";
                    break;
                case "UTC":
                case "Send_NSH_Time":
                case "Receive_NSH_Time":
                    // bPortAllocationPrimary is read only here, so each of these three names maps
                    // to one of two protocols. All other device types ignore the flag.
                    if (bPortAllocationPrimary == true)
                    {
                        sProtocol = "Time Message";	// For Time Input Port Receive Protocol
                    }
                    else
                    {
                        sProtocol = "PPS Trigger";	// For Time Output Port
                    }
                    break;
                case "GPGGA":
                    sProtocol = "$GPGGA";
                    break;
                case "GPGLL":
                    sProtocol = "$GPGGL";
                    break;
                case "SSB":
                    sProtocol = "$PSIMSSB";
                    break;
                case "DepthSensor":
                    sProtocol = "$SONDEP";
                    break;
                case "PAN":
                    sProtocol = "PAN";
                    break;
                case "SGBrown_Ascii":
                    sProtocol = "SGBrownASCII";
                    break;
                case "SGBrown_Binary":
                    sProtocol = "SGBrown Binary";
                    break;
                case "Report_PSONALL":
                    sProtocol = "$PSONALL";
                    break;
                case "Report_PSONUSBL":
                    sProtocol = "$PSONUSBL";
                    break;
                case "Report_PSONDP":
                    sProtocol = "$PSONDP";
                    break;
                case "Report_PSONLLD":
                    sProtocol = "$PSONLLD";
                    break;
                case "Report_PSONMEAS":
                    sProtocol = "$PSONMEAS";
                    break;
                case "Report_PSONMRAMS":
                    sProtocol = "$PSONMRAMS";
                    break;
                case "Report_GGA":
                    sProtocol = "GGA";
                    break;
                case "Report_418BCD":
                    sProtocol = "418BC Binary";
                    break;
                case "Report_HPR300P":
                    sProtocol = "HPR300P Binary";
                    break;
                case "REPORT_HPR309":
                    sProtocol = "HPR309 Binary";
                    break;
                case "REPORT_HPR418F":
                    sProtocol = "HPR418F Binary";
                    break;
                case "REPORT_HPR418D":
                    sProtocol = "HPR418D Binary";
                    break;
                case "EM1000":
                    sProtocol = "EM1000 Binary";
                    break;
                case "EM3000":
                    sProtocol = "EM3000 Binary";
                    break;
                case "Report_SSB__LBP":
                    sProtocol = "SSB_LBP";
                    break;
                case "Report_ATSASCII":
                    sProtocol = "ATSAASCII";
                    break;
                case "Report_TrackpointII":
                    sProtocol = "TrackpointII";
                    break;
                case "RobertsonSKR82":
                    sProtocol = "SKR8 Binary";
                    break;
                case "RCD":
                    sProtocol = "RC<XML>";
                    break;
                case "SignalTower":
                    sProtocol = "SignalTower";
                    break;
                case "ERA":
                    sProtocol = "$RIB,$RIY";
                    break;
                case "Lodestar":
                    sProtocol = "Lodestar";
                    break;
                case "DeploymentMachine":
                    sProtocol = "Modbus";
                    break;
            }

            return sProtocol;
        }

    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ixmebex.Helpers;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    /// <summary>
    /// This class derives from ICommunicationsController class and 
    /// provides a provider interface to get port and parse ethernet ports.
    /// </summary>
    public class EthernetController : System.MarshalByRefObject, ICommunicationsController
    {

        public EthernetController()
        { }

        /// <summary>
        /// This method allows infinite life time for this object. This method is inherited
        /// from System.MarshalByRefObject class. This method by default specifies a life time
        /// of about 5mins. Any x-domain calls made on this object after this idle time
        /// frees this object. If the life time should be infinite, this method should   
        /// return null as shown
        /// </summary>
        /// <returns>Returns null to make the serverd x-domain object infinitely lived</returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// We cannot enumerate network ports, since the instrument specifies the port
        /// by the IP address and port number. This method work as required only for
        /// serial ports
        /// </summary>
        /// <returns></returns>
        public List<string> GetAvailablePorts()
        {
            List<string> Ports = new List<string>();
            return Ports;
        }

        /// <summary>
        /// We cannot enumerate network ports, since the instrument specifies the port
        /// by the IP address and port number. This method work as required only for
        /// serial ports
        /// </summary>
        /// <returns></returns>
        public List<String> GetAvailablePorts(string sPortType)
        {
            List<String> Ports = new List<string>();
            return Ports;
        }

        /// <summary>
        /// Given a port string, returns a UDP port for UDP settings strings; otherwise the
        /// string has the format <IP Address:Port> and a TCP/IP network client is created
        /// for the parsed IP address and port number.
        /// </summary>
        /// <param name="sPort">UDP settings, or IP address and port number in the form <IP Address:Port></param>
        /// <param name="bHighPriority">Passed on to the TCP/IP network client; false by default.</param>
        /// <returns>ICommunicationDevice</returns>
        public ICommunicationDevice GetPort(string sPort, ITimeProvider itp, Boolean bHighPriority = false)
        {
            // Stays null when decoding the UDP settings or creating the UDP port throws; the
            // exception is only logged, so callers must check for null.
            ICommunicationDevice ietComPort = null;

            // UDP settings strings are tested first; every other string is read as address:port.
            if (EthernetHelpers.IsUDPSettings(sPort))
            {
                try
                {
                    UDPSettings uSettings = EthernetHelpers.DecodeUDPString(sPort);

                    ietComPort = new UDPPort(uSettings.TransmitMode,
                                             uSettings.TransmitIPAddress,
                                             uSettings.TxPort,
                                             uSettings.ReceiveMode,
                                             uSettings.ReceiveIPAddress,
                                             uSettings.RxPort,
                                             itp,
                                             uSettings.NSHPowerPort);
                }
                catch (Exception except)
                {
                    WindowsEvent.Log(except.ToString());
                }
            }
            else
            {
                // Only the first two colon-separated parts are used. A string without a colon
                // throws IndexOutOfRangeException, and text that does not parse as an address or
                // number throws FormatException; unlike the UDP branch, nothing here is caught.
                string[] sParsedString = sPort.Split(':');
                string sIPAddress = sParsedString[0];
                string sPortNumber = sParsedString[1];

                // bHighPriority reaches only this TCP client; the UDP port does not receive it.
                ietComPort = new AsynchronousNetworkClient(IPAddress.Parse(sIPAddress), Convert.ToInt32(sPortNumber), itp, bHighPriority);
            }
            return ietComPort;
        }

        /// <summary>
        /// Returns the Name of the Access Interface provider
        /// </summary>
        /// <returns>Returns the name of the provider</returns>
        public override string ToString()
        {
            return String.Format("Ethernet Resource Provider");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO.Ports;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    /// <summary>
    /// This class derives from ICommunicationsController class and
    /// provides a provider interface to list and open the PC's serial ports.
    /// </summary>
    public class SerialController : MarshalByRefObject, ICommunicationsController
    {
        public SerialController()
        { }

        /// <summary>
        /// Overriden Method, to stop object destruction
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Lists the PC's serial ports
        /// </summary>
        public List<string> GetAvailablePorts()
        {
            return new List<string>(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Lists the PC's serial ports for the "PC Serial" port type, none for any other
        /// </summary>
        public List<string> GetAvailablePorts(string sPortType)
        {
            List<string> Ports = new List<string>();
            if (sPortType == "PC Serial")
            {
                Ports = GetAvailablePorts();
            }
            return Ports;
        }

        /// <summary>
        /// Opens the named PC serial port
        /// </summary>
        public ICommunicationDevice GetPort(string sPort, ITimeProvider itp, bool bHighPriority = false)
        {
            return new StandardSerial(sPort, itp);
        }

        /// <summary>
        /// Returns the Name of the Access Interface provider
        /// </summary>
        public override string ToString()
        {
            return String.Format("Serial Resource Provider");
        }
    }
}

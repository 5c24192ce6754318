using System;
using System.IO.Ports;
using System.Security;
using System.Collections.Generic;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    /// <summary>
     /// Class for managing the available Lodestar communication devices
     /// </summary>
    public class LodestarController : MarshalByRefObject, ICommunicationsController
    {
        #region Class Variables
        //Store of all Lodestar Communications currently available
        private List<ICommunicationDevice> m_LodestarCommsList = new List<ICommunicationDevice>();

        #endregion Class Variables

        #region Public Methods
        /// <summary>
        /// Constructor
        /// </summary>
        public LodestarController()
        {
        }


        /// <summary>
        /// Overriden Method, to stop object destruction
        /// </summary>
        /// <returns></returns>
        public override Object InitializeLifetimeService()
        {
            // A null lease keeps this remoted controller alive for as long as the process runs.
            return null;
        }


        /// <summary>
        /// Remove the Lodestar Port i.e. this object from the Lodestar Communications List
        /// </summary>
        /// <param name="iLodestarComms"></param>
        public void RemoveLodestarComms(ICommunicationDevice iLodestarComms)
        {
            // Matches by GetName, not by reference, and removes only the first match. A null
            // argument throws.
            int iIndex = -1;

            foreach (ICommunicationDevice port in m_LodestarCommsList)
            {
                iIndex++;
                if (port.GetName() == iLodestarComms.GetName())
                {
                    break;
                }
            }

            // When nothing matches, the loop leaves iIndex on the last entry, so the name is
            // checked again before removing. A value of -1 means the list was empty.
            if (iIndex != -1 && m_LodestarCommsList[iIndex].GetName() == iLodestarComms.GetName())
            {
                m_LodestarCommsList.RemoveAt(iIndex);
            }
        }


        /// <summary>
        /// Add details about this particular Lodestar Port to the Lodestar Controller
        /// </summary>
        /// <param name="iLodestarComms"></param>
        public void AddLodestarComms(ICommunicationDevice iLodestarComms)
        {
            // If this Port is not already in the main Lodestar Communications List then add it
            if (!m_LodestarCommsList.Contains(iLodestarComms))
            {
                // Contains uses Equals, so a different object with an existing name is appended,
                // leaving two entries with that name.
                m_LodestarCommsList.Add(iLodestarComms);
            }
            else
            {
                // Find this device in the main list
                int iIndex = -1;
                foreach (ICommunicationDevice port in m_LodestarCommsList)
                {
                    iIndex++;
                    if (port.GetName() == iLodestarComms.GetName())
                    {
                        break;
                    }
                }

                if (iIndex > 0)
                {
                    // Replace the entry at this position instead
                    m_LodestarCommsList[iIndex] = iLodestarComms;
                }
            }
        }


        /// <summary>
        /// Clear the contents from the Lodestar Controller
        /// </summary>
        public void ClearLodestarController()
        {
            if (m_LodestarCommsList.Count > 0)
            {
                // Each device is closed before the list is emptied. If a Close throws, later
                // devices stay open and the list is not cleared.
                for (int i = 0; i < m_LodestarCommsList.Count; i++)
                {
                    m_LodestarCommsList[i].Close();
                    m_LodestarCommsList[i] = null;
                }

                m_LodestarCommsList.Clear();
            }
        }


        /// <summary>
        /// Get a List of the available ports
        /// </summary>
        /// <returns></returns>
        public List<string> GetAvailablePorts()
        {
            List<string> PortList = new List<string>();

            foreach (ICommunicationDevice port in m_LodestarCommsList)
            {
                PortList.Add(port.GetName());
            }

            return PortList;
        }


        /// <summary>
        /// This function is used to get all available Lodestar ports for the specified port type.
        /// Only the "Lodestar" port type returns any ports.
        /// </summary>
        /// <param name="sPortType">The port type the calling instrument wants to connect with.</param>
        /// <returns>List of available Lodestar port names</returns>
        public List<string> GetAvailablePorts(string sPortType)
        {
            // All the Available LodestarComms objects
            List<string> PortList = new List<string>();

            // Number of "LodestarComms" should always be either zero or one
            if (sPortType == "Lodestar")
            {
                // Matches "Lodestar" exactly and case-sensitively; any other type gives an empty
                // list.
                PortList = GetAvailablePorts();
            }

            return PortList;
        }


        /// <summary>
        /// Gets an available Lodestar Port connection from the Lodestar Communications List.
        /// </summary>
        /// 
        /// <param name="sPort">The name of the Port</param>
        /// <param name="itp">The time provider to fulfill the connection's requirements</param>
        /// 
        /// <returns></returns>
        public ICommunicationDevice GetPort(string sPort, Ixmebex.Time.ITimeProvider itp, bool bHighPriority = false)
        {
            // The first device whose name matches wins; the result is null when none does.
            ICommunicationDevice retIAsyncronousTCPPort = null;

            foreach (ICommunicationDevice port in m_LodestarCommsList)
            {
                if (port.GetName() == sPort)
                {
                    retIAsyncronousTCPPort = port;
                    break;
                }
            }

            return retIAsyncronousTCPPort;
        }

#endregion Public Methods

#region Private Methods
        /// <summary>
        /// Convert the object to a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("Lodestar Resource Provider");
        }
        #endregion Private Methods
    }
}

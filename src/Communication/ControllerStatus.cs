/*
 * Event arguments that report a controller's state for one device, pairing a device UID with a
 * State value; both are set by the constructor and exposed read-only.
 */
using System;
using System.Net.Sockets;
using Ixmebex.Helpers;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    [Serializable]
    public class ControllerStatus : EventArgs
    {
        private Ixmebex.UID.DeviceUID m_DeviceUID = null;
        private State m_controllerStatus = State.Unknown;     
        public ControllerStatus(Ixmebex.UID.DeviceUID UID, State controllerStatus)
        { 
            m_DeviceUID = UID;
            m_controllerStatus = controllerStatus;
        }
        public Ixmebex.UID.DeviceUID UID { get { return m_DeviceUID; } }
        public State Status { get { return m_controllerStatus; } }

        /// <summary>
        /// Unknown is -1, so Good, Failed and ReConnected take the values 0, 1 and 2.
        /// </summary>
        public enum State { Unknown = -1, Good , Failed, ReConnected}
    }
}

using System;
using System.Collections.Generic;
using Ixmebex.UID;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DeviceEventEventArgs : EventArgs
    {
        private DeviceUID m_DeviceUID = null;
        private int m_EventID;
        private List<string> m_Params;
        private int m_nCommandSequenceState = -1;

        /// <summary>
        /// The event is stored as its int value, which EventID exposes. The parameter list is kept,
        /// not copied. The sequence state defaults to -1, apart from the 0 and 1 states described
        /// on CommandSequenceState.
        /// </summary>
        public DeviceEventEventArgs(DeviceUID deviceUID, DeviceEvents eventID, 
            List<string> Params, int commandSequenceState=-1)
        {
            m_DeviceUID = deviceUID;
            m_EventID = (int)eventID;
            m_Params = Params;
            m_nCommandSequenceState = commandSequenceState;
        }

        public Ixmebex.UID.DeviceUID UID { get { return m_DeviceUID; } }
        public int EventID { get { return m_EventID; } }
        public List<string> Params { get { return m_Params; } }

        /// <summary>
        /// Indicates the state of the link command sequence - whereby
        /// a link command like enter connect requires multiple commands and
        /// a sequence. This paremeter indicates the state of the command
        /// sequence unit this command is processes. For example, when a 
        /// link command is sent to the instrument in the sequence mode,
        /// it responds with an OK enclosed within DevicemEentStart and
        /// DeviceEventEnd whose state is 0 and then after the command sequence 
        /// is complete a DeviceEventStart is sent back with success or failure
        /// status with state 1
        /// </summary>
        public int CommandSequenceState { get { return m_nCommandSequenceState; } }
    }
}

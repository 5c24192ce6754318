/*
 * Event arguments for a device alarm, carrying the device UID, the alarm type, its state and a
 * list of string parameters, all set by the constructor and exposed through read-only properties.
 */
using System;
using System.Collections.Generic;
using Ixmebex.UID;

namespace Ixmebex.Communication
{
    
    [Serializable]
    public class DeviceAlarmEventArgs : EventArgs
    {
        private DeviceUID m_DeviceUID = null;
        private DeviceAlarms m_eAlarmTypeID;
        private DeviceAlarmState m_eAlarmState;
        private List<string> m_sParams;

        public DeviceAlarmEventArgs(DeviceUID deviceUID, DeviceAlarms eAlarmType, DeviceAlarmState eAlarmState, List<string> sParams)
        {
            m_DeviceUID = deviceUID;
            m_eAlarmTypeID = eAlarmType;
            m_eAlarmState = eAlarmState;
            // The list is stored by reference, so later changes the caller makes to it show
            // through Params.
            m_sParams = sParams;
        }
        public Ixmebex.UID.DeviceUID UID { get { return m_DeviceUID; } }
        public DeviceAlarms AlarmType { get { return m_eAlarmTypeID; } }
        public DeviceAlarmState AlarmState { get { return m_eAlarmState; } }
        public List<string> Params { get { return m_sParams; } }

    }
}

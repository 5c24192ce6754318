using System;
using System.Collections.Generic;
using Ixmebex.UID;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Enumaration of alarm types and corresponding ID. Note that some of the alarms
    /// are device specific and will be ignored by other devices.
    /// </summary>
    public enum DeviceAlarms  
    {
        //All Devices            
        RS232Alarm = 1,
        RS485Alarm = 2,
        RS485TransponderAlarm = 3,
        EthernetAlarm = 4,
        ForceOutputMode = 5,

        //Vessel Braodband transponders
        CoreResetAlarm = 11,
        FourVoltRailAlarm = 12,
        PRBSGenerationAlarm = 13,
        PRBSGenerationRateAlarm = 14,
        PRBSStatusAlarm = 15,
        NTPStatusAlarm= 16,
        D1ConnectionFailed = 17,
        InternalParamsIncomplete = 18,
        TemperatureServiceAlarm = 19,
        BoardTemperatureReadout = 20,
        FPGATemperatureReadout = 21
       
    }
    public enum DeviceAlarmState {Cleared, Raised}
    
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
            m_sParams = sParams;
        }
        public Ixmebex.UID.DeviceUID UID { get { return m_DeviceUID; } }
        public DeviceAlarms AlarmType { get { return m_eAlarmTypeID; } }
        public DeviceAlarmState AlarmState { get { return m_eAlarmState; } }
        public List<string> Params { get { return m_sParams; } }

    }
}

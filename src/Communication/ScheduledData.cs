using System;
using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Data waiting to be transmitted on a device at a time on the PC's clock
    /// </summary>
    [Serializable]
    public class ScheduledData
    {
        private readonly byte[] m_Data;
        private readonly ICommunicationDevice m_Device;

        public ScheduledData(PCInstrumentTime transmissionTime, byte[] data, ICommunicationDevice device)
        {
            TransmissionTime = transmissionTime;
            m_Data = data;
            m_Device = device;
        }

        public PCInstrumentTime TransmissionTime { get; private set; }

        /// <summary>
        /// Transmits the data on the device now
        /// </summary>
        public void Execute()
        {
            m_Device.Transmit(m_Data);
        }
    }
}

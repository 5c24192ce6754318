using System;
using Ixmebex.UID;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Used to provide access to data received by a device communications .
    /// </summary>
    [Serializable()]
    public class ReceivedDataEventArgs : EventArgs
    {
        /// <summary>
        /// Both references are stored as passed. The packet can still gain bytes after this object
        /// is built, so readers see its current contents.
        /// </summary>
        private DataPacket m_DataPacket;
        private DeviceUID m_OriginatorUID;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataPacket">Data packet class containing received data in DataByteList format</param>
        public ReceivedDataEventArgs(DataPacket dataPacket, DeviceUID originatorUID = null)
        {
            // Data
            m_DataPacket = dataPacket;

            // Originator - only used in SignalTower (and only by SignalTower currently)
            // Some protocols such as HemisphereGym $PHOCT do not contain a UID in the received messages and therefore it is unable to match the protocol to the originating device UID.
            // A UID cannot be set for a non-UID protocol, so the originator may be supplied here.
            m_OriginatorUID = originatorUID;
        }


        /// <summary>
        /// Data packet for the received data
        /// </summary>
        /// <returns>Data packet class filled with the data</returns>
        public DataPacket DataPkt
        {
            get
            {
                // m_DataPacket may be null if this object is created by one of the new Communications constructor overloads with the
                // IsMessageImmutable parameter specified. Setting IsMessageImmutable to true at construction time was not possible and
                // so IsMessageMutable is set to true immediately before adding any bytes to the DataPacket.m_DataList.
                // Data is added in DataPacket.AddByteToList(), which is called after the Communications.OnDataReceived event subscriber
                // calls this method.
                return m_DataPacket;
            }
        }


        /// <summary>
        /// Gets the UID of the received message originator.
        /// </summary>
        /// <returns>UID of message originator</returns>
        /// <remarks>If a UID cannot be determined from the received message a null reference will be returned.</remarks>
        public DeviceUID OriginatorUID
        {
            get
            {
                // Besides UIDs that cannot be determined, null also results when the constructor's
                // optional originator was left out.
                return m_OriginatorUID;
            }
        }


    }
}

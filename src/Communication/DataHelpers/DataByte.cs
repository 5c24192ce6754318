/*
 * Pairs one received byte with the instrument time it arrived. The byte is fixed, but the
 * timestamp can be reassigned, which UnByteStuffEx uses to stamp a frame's first byte with the
 * frame's start time.
 */
using System;

using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DataByte
    {
        private byte m_DataByte = 0;
        private InstrumentTime m_InstrumentTimeStamp = InstrumentTime.MinValue; 

        public DataByte(byte DataByte, InstrumentTime InstrumentTimeStamp)
        {
            m_DataByte = DataByte;
            m_InstrumentTimeStamp = InstrumentTimeStamp;
        }

        public byte Data { get { return m_DataByte; } }
        public InstrumentTime TimeStamp { get { return m_InstrumentTimeStamp; } set { m_InstrumentTimeStamp = value; } }

        public override string ToString()
        {
            return m_DataByte.ToString() + " " + m_InstrumentTimeStamp.ToString();
        }

    }
}

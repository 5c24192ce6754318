/*
 * A serializable holder for one block of bytes with its instrument timestamp, a character time and
 * an aborted flag. The data comes from a byte array, from a string encoded with the system default
 * encoding, or from a deep copy of another buffer. It is read back as the array, as a list copy,
 * or as one line of text.
 */
using System;
using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DataBuffer
    {
        private byte[] m_Data;
        private int m_DataSize;
        private InstrumentTime m_dTimestamp = InstrumentTime.MinValue;
        private double m_dCharTime = double.NaN;
        private bool m_bAborted;

        public DataBuffer(bool bAborted)
        {
            m_bAborted = bAborted;
        }

        /// <summary>
        /// Deep copy: the byte array is cloned, so later changes to either buffer's bytes stay
        /// separate; a source with no data leaves this one empty with size 0.
        /// </summary>
        public DataBuffer(DataBuffer copy)
        {
            if (copy.m_Data != null)
            {
                m_Data = new byte[copy.m_Data.Length];
                Buffer.BlockCopy(copy.m_Data, 0, m_Data, 0, copy.m_Data.Length);
                m_DataSize = m_Data.Length;
            }
            m_dCharTime = copy.m_dCharTime;
            m_dTimestamp = copy.m_dTimestamp;
            m_bAborted = copy.m_bAborted;
        }

        /// <summary>
        /// Keeps a reference to Data rather than copying it, and reads Data.Length, so Data must
        /// not be null.
        /// </summary>
        public DataBuffer(byte[] Data, InstrumentTime dTimeStamp, double dCharTime, long RoutingUID)
        {
            m_Data = Data;
            m_DataSize = Data.Length;
            m_dTimestamp = dTimeStamp;
            m_dCharTime = dCharTime;
        }

        /// <summary>
        /// When sData is null, nothing is set: the timestamp stays at MinValue and the character
        /// time at NaN, whatever values were passed.
        /// </summary>
        public DataBuffer(string sData, InstrumentTime dTimeStamp, double dCharTime, long RoutingUID)
        {
            System.Text.Encoding encodType = System.Text.Encoding.Default;
            if (sData != null)
            {
                m_Data = encodType.GetBytes(sData);
                m_DataSize = m_Data.Length;
                m_dTimestamp = dTimeStamp;
                m_dCharTime = dCharTime;
            }
        }

        public void SetData(byte[] Data)
        {
            m_Data = Data;
            m_DataSize = (Data != null) ? Data.Length : 0;
        }

        /// <summary>
        /// Returns the stored array itself, so a caller that changes it changes this buffer; with
        /// no data it returns a new empty array.
        /// </summary>
        public byte[] GetDataAsArray()
        {
            if (m_Data != null)
                return m_Data;
            else
                return new byte[0];
        }

        public System.Collections.Generic.List<byte> GetDataAsList()
        {
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();

            if (m_Data != null)
                for (int i = 0; i < m_DataSize; i++)
                {
                    bytes.Add(m_Data[i]);
                }

            return bytes;
        }

        public InstrumentTime GetTimeStamp()
        {
            return m_dTimestamp;
        }

        public double GetCharTime()
        {
            return m_dCharTime;
        }

        public int GetSize()
        {
            return m_DataSize;
        }

        /// <summary>
        /// Gives an empty string when there is no data; otherwise carriage returns and line feeds
        /// are removed from the decoded text so the result stays on one line.
        /// </summary>
        public override string ToString()
        {
            System.Text.Encoding encodType = System.Text.Encoding.Default;
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            if (m_Data != null)
            {
                str.AppendFormat("Time : {0:F3} Data : {1}", m_dTimestamp, encodType.GetString(m_Data));
                str.Replace("\r", string.Empty);
                str.Replace("\n", string.Empty);
            }

            return str.ToString();
        }

        public bool Aborted { get { return m_bAborted; } }

    }
}

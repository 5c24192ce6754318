/*
 * Buffers timestamped bytes and cuts them into packets at delimiter bytes, each returned as a new
 * DataPacket over the popped bytes. New bytes are appended to the buffer, and whole packets are
 * removed from its front. A trailing partial packet stays buffered for the next call. Before new
 * bytes are added, a buffer holding 51200 or more bytes is emptied, so a stream that never
 * delimits cannot grow it without bound.
 */
using System;
using System.Collections.Generic;
using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DataPacket
    {
        private List<DataByte> m_DataBytes;
        private LevelledReaderWriterLockSlim m_DataBytesLock = new LevelledReaderWriterLockSlim(0, "m_DataBytesLock");

        public DataPacket()
        {
            m_DataBytes = new List<DataByte>();
        }

        /// <summary>
        /// Wraps the given list without copying, so the packet and the caller share it.
        /// </summary>
        public DataPacket(List<DataByte> DataByteList)
        {
            m_DataBytes = DataByteList;
        }

        /// <summary>
        /// A packet's time is its first byte's time; an empty packet reports MinValue.
        /// </summary>
        public InstrumentTime Timestamp
        {
            get
            {
                if (m_DataBytes.Count > 0)
                    return m_DataBytes[0].TimeStamp;
                else
                    return InstrumentTime.MinValue;
            }
        }

        public List<DataByte> RawData { get { return m_DataBytes; } }
        public int Count { get { return m_DataBytes.Count; } }

        public void PushData(List<DataByte> bytesToAppend)
        {
            using (IDisposable DataBytesLock = m_DataBytesLock.EnterWrite(33000))
            {
                m_DataBytes.InsertRange(m_DataBytes.Count, bytesToAppend);
            }
        }

        public void Clear()
        {
            if (m_DataBytes != null && m_DataBytes.Count > 0)
            {
                m_DataBytes.Clear();
            }
        }

        /// <summary>
        /// Copies the range out and then removes it from the buffer, so the remaining bytes shift
        /// to the front.
        /// </summary>
        public List<DataByte> PopData(int nStartIndex, int nLength)
        {
            List<DataByte> bytesRead = m_DataBytes.GetRange(nStartIndex, nLength);

            if ((nStartIndex + nLength) > m_DataBytes.Count)
                WindowsEvent.Log("ICommunication:PopData Length out of range");
            else
            {
                using (IDisposable DataBytesLock = m_DataBytesLock.EnterWrite(33000))
                {
                    m_DataBytes.RemoveRange(nStartIndex, nLength);
                }
            }

            return bytesRead;
        }

        /// <summary>
        /// Copies the byte values into a new array under a read lock, giving a snapshot that later
        /// pushes and pops do not change.
        /// </summary>
        public byte[] GetBytes()
        {
            List<byte> byteList = new List<byte>();

            using (IDisposable DataBytesLock = m_DataBytesLock.EnterRead())
            {
                foreach (DataByte db in m_DataBytes)
                    byteList.Add(db.Data);
            }

            return byteList.ToArray();
        }

        private void CheckBufferSizeAndCrop()
        {
            using (IDisposable DataBytesLock = m_DataBytesLock.EnterWrite(33000))
            {
                if (this.Count >= 51200) //Size Equivalent of 100 MiliSecond of PTSP Arrival Rate
                    this.Clear();
            }
        }

        /// <summary>
        /// Each pass finds the first position of every delimiter byte in the buffer, takes the
        /// largest of these, and pops everything up to and including it as one packet. Passes
        /// repeat until no delimiter byte remains. Example: delimiters {0x0D, 0x0A} and buffer
        /// "AB\r\nC" give positions 2 and 3, so "AB\r\n" is popped, and "C", which has neither,
        /// stays buffered. A delimiter byte found alone also ends a packet.
        /// </summary>
        public List<DataPacket> GetDataPacketFromBytes(List<DataByte> dataByteList, byte[] PacketSequnces)
        {
            List<DataPacket> DataPackets = new List<DataPacket>();
            using (IDisposable DataBytesLock = m_DataBytesLock.EnterWrite(33000))
            {
                CheckBufferSizeAndCrop();

                PushData(dataByteList);

                bool bPopped = false;
                do
                {
                    int nIndex = -1;
                    bPopped = false;
                    for (int i = 0; i < PacketSequnces.Length; i++)
                    {
                        int k = Array.IndexOf(GetBytes(), PacketSequnces[i]);
                        nIndex = Math.Max(nIndex, k);
                    }

                    if ((nIndex > -1) && (nIndex + 1 <= Count))
                    {
                        DataPackets.Add(new DataPacket(PopData(0, nIndex + 1)));
                        bPopped = true;
                    }
                } while (bPopped);
            }

            return DataPackets;
        }

        /// <summary>
        /// Appends the given bytes to the buffered data and splits the buffered data into
        /// packets, each ending in the given packet sequence. Bytes after the last packet
        /// sequence stay buffered.
        /// </summary>
        /// <returns>Returns a list of data packets</returns>
        protected List<DataPacket> GetDataPacketsFromBytes(List<DataByte> dataByteList, byte[] PacketSequence)
        {
            List<DataPacket> dataPackets = new List<DataPacket>();
            using (IDisposable DataBytesLock = m_DataBytesLock.EnterWrite(33000))
            {
                CheckBufferSizeAndCrop();

                PushData(dataByteList);
                int nPreviousIndex = 0;
                Boolean bFound = false;
                // The scan runs over this snapshot while packets are popped from the live buffer,
                // so nPreviousIndex records how many snapshot bytes have already been removed.
                byte[] bufferedBytes = GetBytes();
                for (int i = 0; i < bufferedBytes.Length; i++)
                {
                    int matchesRequired = PacketSequence.Length;
                    int matchesFound = 0;

                    // A one-byte sequence matches on that byte alone. A longer sequence is
                    // compared backwards from its last byte, and a match needs every earlier byte
                    // in place.
                    if ((bufferedBytes[i] == PacketSequence[PacketSequence.Length - 1]) && (PacketSequence.Length == 1))
                    {
                        bFound = true;
                    }
                    else if ((bufferedBytes[i] == PacketSequence[PacketSequence.Length - 1]))
                    {
                        matchesFound = 1;
                        int nCompareIndex = i;
                        for (int j = PacketSequence.Length - 2; j >= 0; j--)
                        {
                            nCompareIndex = nCompareIndex - 1;
                            if (nCompareIndex >= 0 && bufferedBytes[nCompareIndex] == PacketSequence[j])
                                matchesFound++;
                        }

                        if (matchesFound == matchesRequired)
                        {
                            bFound = true;
                            matchesFound = 0;
                        }
                    }
                    if (bFound)
                    {
                        // Everything before this packet has already been popped, so the packet
                        // starts at index 0 and runs from the previous match to here. Example:
                        // sequence {0x0D, 0x0A} with buffer "A\r\nB\r\n" matches at 2 and 5,
                        // popping three bytes each time.
                        dataPackets.Add(new DataPacket(PopData(0, (i + 1) - nPreviousIndex)));
                        nPreviousIndex = i + 1;
                        bFound = false;
                    }
                }

            }
            return dataPackets;
        }
    }
}

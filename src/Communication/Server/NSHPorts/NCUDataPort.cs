using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ixmebex.Helpers;
using Ixmebex.Communication;
using Ixmebex.Time;
using Ixmebex.UID;

namespace Ixmebex.NSH
{
    [System.SerializableAttribute()]
    public class NCUDataPort : AsynchronousNetworkClient
    {
        public NCUDataPort(IPAddress ipAddress, int nPort, bool bTimestamping, ITimeProvider itp, NavControllerDeviceUID nshDeviceUID, bool bHighPriority = false) 
            : base(ipAddress, nPort, itp, bHighPriority)
        {
            m_bTimeStamping = bTimestamping;

            m_nshDeviceUID = nshDeviceUID; // We need to know which NSH we are connected to, o we can correctly timestamp the times.  Otherwise the longer tiemstamps could be used from a different NSH/NCU.
        }

        /// <summary>
        /// This constructor leaves the device UID null, so synced timestamps carry device id -1.
        /// </summary>
        public NCUDataPort(bool bTimestamping, ITimeProvider itp)
        {
            m_TimeProvider = itp;
            m_bTimeStamping = bTimestamping;
        }

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so it is not collected
        /// while it is still referenced remotely.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Decode

        private bool m_bTimeStamping;

        // The following variable parts build the timestamp for each byte
        private bool m_bFixDuplicateBytes = true;
        /// <summary>
        /// Counts 32-bit words, not bytes: a 10-byte buffer adds 2.
        /// </summary>
        private ulong m_nRawByteCount;
        private uint m_nCurrentSecond = 0;
        private bool m_bLastBytesWereSeconds;
        /// <summary>
        /// Stays false until the first seconds word arrives; data bytes before that are dropped,
        /// not stamped.
        /// </summary>
        private bool m_bSecondSynced = false;
        private uint m_nPreviousDataWord = 0x3fffffff;  // Initialised to a word that is not a rollover, all bits set apart from 2 message bits set to 0
        /// <summary>
        /// Every byte is 0xff, so the marker reads the same in either byte order.
        /// </summary>
        private static byte[] s_rollover = new byte[] { 0xff, 0xff, 0xff, 0xff };

        /// <summary>
        /// Starting at MinValue means the first byte of each second is never taken as going
        /// backwards.
        /// </summary>
        InstrumentTime m_previousByteTimestanp = InstrumentTime.MinValue;

        private Ixmebex.UID.NavControllerDeviceUID m_nshDeviceUID;
        /// <summary>
        /// Rollover failures are logged at most once per this interval, unless the buffered text
        /// passes 1000 characters.
        /// </summary>
        readonly TimeSpan m_minMessageInterval = TimeSpan.FromMinutes(10);
        private PCInstrumentTime m_lastRolloverFailMessageTime = PCInstrumentTime.MinValue;
        private string m_sRolloverFailMessage = "";

        protected override DataPacket DecodeData(byte[] actualbytesRead)
        {
            List<DataByte> stbList = new List<DataByte>();

            try
            {
                if (m_bTimeStamping == true)
                {
                    if (m_TimeProvider != null)
                    {
                        // Reversing the whole buffer also reverses word order, so words are read
                        // from the end. For example, A0 A1 A2 A3 B0 B1 B2 B3 becomes B3 B2 B1 B0
                        // A3 A2 A1 A0, and index 4 then gives word A with its big-endian bytes
                        // swapped.
                        if (BitConverter.IsLittleEndian == true)
                        {
                            // Data needs to be machine correct endianness
                            // Convert from big endian by swapping whole message using Array.Reverse.
                            Array.Reverse(actualbytesRead, 0, actualbytesRead.Length);
                        }
                  
                        // This must run after the reversal, because GetWord counts words back from
                        // the buffer's end, which is arrival order.
                        FixNshSecondRollover(ref actualbytesRead);
                        
                        m_nRawByteCount += (ulong)actualbytesRead.Length / 4;  // 4 bytes per uint32, 4 fields in NSH messages
                        
                        // Walking down from the end restores arrival order. If the length is not a
                        // multiple of four, the leftover bytes at the start, which are the last
                        // ones received, are never decoded.
                        for (int i = (actualbytesRead.Length - 4); i >= 0; i -= 4)  // Read in 4 byte words  // 4s per uint32, 4 fields in each NSH message
                        {
                            uint currentDataWord = BitConverter.ToUInt32(actualbytesRead, i);

                            // m_nPreviousDataWord survives between calls, so a duplicate split
                            // across two buffers is also skipped.
                            if ((currentDataWord != m_nPreviousDataWord) || (m_bFixDuplicateBytes == false))  // For efficiency if the word is identical to the previous word, nothing will happen.
                            {
                                m_nPreviousDataWord = currentDataWord;
                                
                                if (CheckForSecondsRollover(currentDataWord) == true)
                                {
                                    m_bLastBytesWereSeconds = true; // byte will be flagged as 0xffffffff, there will be 2 of these, and after them an actual time.
                                }
                                else if (m_bLastBytesWereSeconds == true) // Last bytes have been a second, so set the current time equal to the seconds count, setting the upper bits to FFFFFFFF
                                {
                                    m_nCurrentSecond = currentDataWord;
                                    m_bSecondSynced = true;
                                    m_bLastBytesWereSeconds = false;
                                    // A new second has started, so the next byte must not be
                                    // compared against the old second's time.
                                    m_previousByteTimestanp = InstrumentTime.MinValue;
                                }
                                else
                                {
                                    byte currentByte = (byte)(currentDataWord & 0xff);  // read in the actual byte data
                                    InstrumentTime currTime = InstrumentTime.MinValue;

                                    if (m_bSecondSynced == true)  // only fix times once we have a seconds count.
                                    {
                                        // Bits 30-31 are flags and bits 0-7 are the data byte;
                                        // only bits 8-29 remain.
                                        long currentNCUMicroseconds = currentDataWord = (currentDataWord & 0x3fffff00);  // Gets rid of the byte data and message type flag

                                        long deviceUid = -1;
                                        if (m_nshDeviceUID != null)
                                        {
                                            deviceUid = m_nshDeviceUID.Value;
                                        }

                                        // For example, second 2 with a masked field of 25600 gives
                                        // 2 * 10,000,000 + 256 = 20,000,256 ticks.
                                        currTime = new InstrumentTime((m_nCurrentSecond * TimeSpan.TicksPerSecond) + currentNCUMicroseconds / 100, deviceUid);

                                        // A time earlier than the previous byte is taken as a
                                        // missed seconds word, so one second is added to both this
                                        // byte and the running count.
                                        if (currTime < m_previousByteTimestanp)  // If the byte is timestamped before the previous byte, must have rolled over that second
                                        {
                                            // The number appended is this word's byte offset in
                                            // arrival order.
                                            m_sRolloverFailMessage += (currTime + " " + m_previousByteTimestanp + " " + (actualbytesRead.Length - 4 - i) + "\n");

                                            PCInstrumentTime now = PCInstrumentTime.Now;
                                            // A log entry is written on the first failure, once
                                            // the throttle time has passed, or when the buffered
                                            // text exceeds 1000 characters.
                                            if (m_lastRolloverFailMessageTime == PCInstrumentTime.MinValue || now > m_lastRolloverFailMessageTime || m_sRolloverFailMessage.Length > 1000)
                                            {
                                                WindowsEvent.Log("Second rollover failed : Port " + m_nServerPort + "\n" + m_sRolloverFailMessage, EventLogEntryType.Information);

                                                // Throttle the message from the point of view of seeing the log in Notepad
                                                m_lastRolloverFailMessageTime = now + m_minMessageInterval;
                                                m_sRolloverFailMessage = "";
                                            }
                                            
                                            currTime += TimeSpan.FromSeconds(1.0);  // Must have rolled over the second, so add 1 second
                                            m_nCurrentSecond++;
                                        }

                                        DataByte stb = new DataByte(currentByte, currTime);

                                        m_previousByteTimestanp = currTime;

                                        stbList.Add(stb);  // Add the timestamped byte to the list to fill up the packet
                                    }

                                    m_bLastBytesWereSeconds = false;  // Last byte was not a second count, so set this to false.
                                }
                            }                           
                        }
                    }
                }
                else
                {
                    // This path does no reversal or seconds handling. Each byte gets the PC time
                    // at decode, so bytes of one buffer carry nearly the same time.
                    for (int i = 0; i != actualbytesRead.Length; i++)  // If the data aint coming from an NCU IP connection, will not have a timestamp, so contruct a pc instrument timestamp
                    {
                        DataByte stb = new DataByte(actualbytesRead[i], PCInstrumentTime.Now);
                        stbList.Add(stb);
                    }
                }
            }
            catch (System.Exception err)
            {
                // Ensure exceptions do not escape out and cause problems in other code
                WindowsEvent.Log(err.ToString());
            }

            // After an exception or with a null time provider, the packet holds only the bytes
            // decoded so far, possibly none.
            DataPacket packet = new DataPacket(stbList);

            return packet;
        }

        // This method attempts to find a secons rollover word (0xffffffff) by using the last word before it and the higher bits of the word, as these define the number of seconds past 0
        internal static void FixNshSecondRollover(ref byte[] actualBytesRead) 
        {
            // Word n below is the nth word received, since GetWord counts back from the end of the
            // reversed buffer.
            int msgCount = actualBytesRead.Length / 4;

            // Only a rollover marker in the third word is handled; buffers with fewer than three
            // words are left unchanged.
            if (msgCount >= 3)
            {
                uint currWord = GetWord(actualBytesRead, 2);

                if (CheckForSecondsRollover(currWord) == true)
                {
                    if (msgCount < 4)  // Not enough words, attempt a reorder anyway, if 0xffffffff is found, reordering will occur
                    {
                        ReorderFirst3Words(ref actualBytesRead);
                        return;
                    }

                    uint secondLastWord = GetWord(actualBytesRead, 1);
                    uint lastWord = GetWord(actualBytesRead, 4);

                    // If the fourth word is also a marker, the reorder happens without comparing
                    // times.
                    if (CheckForSecondsRollover(lastWord) == true)
                    {
                        ReorderFirst3Words(ref actualBytesRead);
                        return;
                    }

                    if (msgCount >= 6)
                    {
                        // This reads the fifth word; a marker there also forces the reorder.
                        uint fourthLastWord = GetWord(actualBytesRead, 5);

                        if (CheckForSecondsRollover(fourthLastWord) == true)
                        {
                            ReorderFirst3Words(ref actualBytesRead);
                        }
                        else
                        {
                            // Both masks keep bits 8-29, which fit in a positive int, so the
                            // subtraction cannot overflow.
                            int secondLast_microsecs = (int)secondLastWord & 0x3fffff00;  // Masks out 2 bits flagging the message as more than just a time message, and 8 bits of actual data
                            int last_microsecs = (int)lastWord & 0x3fffff00;              // As above
                            int difference = last_microsecs - secondLast_microsecs;
                            
                            // The reorder happens only when the first word's time field is below
                            // the fourth word's.
                            if (difference > 0)
                            {
                                ReorderFirst3Words(ref actualBytesRead);
                            }
                        }
                    }
                    else
                    {
                        int secondLast_microsecs = (int)secondLastWord & 0x3fffff00;
                        int last_microsecs = (int)lastWord & 0x3fffff00;
                        int difference = last_microsecs - secondLast_microsecs;

                        if (difference > 0)
                        {
                            ReorderFirst3Words(ref actualBytesRead);
                        }
                    }
                }
            }
        }

        // Extracts a uint32 from a position in an array of bytes
        private static uint GetWord(byte[] bytes, int index)
        {
            // Index 1 is the last four bytes, so the index must be between 1 and Length / 4.
            return BitConverter.ToUInt32(bytes, bytes.Length - index * 4);
        }

        // Replaces a Rollover word (0xffffffff) with the word before it by moving them down the array and replacing the first u32 converted from -1
        internal static void ReorderFirst3Words(ref byte[] actualBytesRead) 
        {
            // For example, in arrival order w1, w2, w3 become FFFFFFFF, w3, w1, and w2 is
            // overwritten. When w3 is the marker, w1 follows two markers and is read as the
            // seconds count.
            if (actualBytesRead.Length >= 12)
            {
                Array.Copy(actualBytesRead, actualBytesRead.Length - 12, actualBytesRead, actualBytesRead.Length - 8, 4);
                Array.Copy(actualBytesRead, actualBytesRead.Length - 4, actualBytesRead, actualBytesRead.Length - 12, 4);
                Array.Copy(s_rollover, 0, actualBytesRead, actualBytesRead.Length - 4, 4);
            }
        }

        /// <summary>
        /// After this call, identical consecutive words are all decoded; nothing here sets the flag
        /// back.
        /// </summary>
        public void DontFixDuplicateBytes()
        {
            this.m_bFixDuplicateBytes = false;
        }

        public void ResetRawByteCount()
        {
            m_nRawByteCount = 0;
        }

        public ulong RawByteCount
        {
            get
            {
                return m_nRawByteCount;
            }
        }
        #endregion

        #region Seconds rollover stuff

        /// <summary>
        /// Only the exact word 0xffffffff counts; any word with a bit clear is treated as seconds
        /// or data.
        /// </summary>
        private static bool CheckForSecondsRollover(uint nDataWord)
        {
            bool bRollOver = false;

            if (nDataWord == 0xffffffff)
            {
                bRollOver = true;
            }

            return bRollOver;
        }
        #endregion
    }
}

/*
 * Frames outgoing data between DLE STX and DLE ETX markers, with optional checksums, and unframes
 * incoming timestamped bytes. UnByteStuffEx keeps its state in fields: the pending DLE, the
 * in-frame flag and the partial frame. Because of this, a frame split across several calls is
 * still assembled, and one instance serves one byte stream. Static helpers turn a DataByte array
 * into text and compute an XOR checksum string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Diagnostics.Contracts;
using Ixmebex.Helpers;
using Ixmebex.Communication;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DataFormatters
    {
        public bool m_bFoundStart = false;
        public byte m_nPreviousByte = 0;
        private List<DataByte> m_DataByteBuilder = new List<DataByte>();
        private LevelledReaderWriterLockSlim m_DataByteBuilderLock = new LevelledReaderWriterLockSlim(1.0, "m_DataByteBuilderLock");
        private List<byte> m_ByteBuilder = new List<byte>();
        private InstrumentTime m_StartTime = InstrumentTime.MinValue;
        private DataByte m_LastDataByte = new DataByte(0, InstrumentTime.MinValue);
        public StringBuilder m_StringBuilder = new StringBuilder();

        public enum CHARCODES
        {
            STX = 0x02,
            ETX = 0x03,
            ENQ = 0x05,
            ACK = 0x06,
            BEL = 0x07,
            DLE = 0x10, // Data Link Escape
            DC1 = 0x11, // Device Control 1
            DC2 = 0x12, // Device Control 2
            DC3 = 0x13, // Device Control 3
            DC4 = 0x14, // Device Control 4
            NAK = 0x15,
            FS = 0x1c, // File Separator - Table chars
            GS = 0x1d, // Group Separator - Table chars
            RS = 0x1e, // Record Separator - Table chars
            US = 0x1f, // Unit Separator - Table chars
        };

        /// <summary>
        /// Clears the start flag, the previous byte and the string builder, but not the partial
        /// frame or the pending DLE that UnByteStuffEx uses.
        /// </summary>
        private void Reset()
        {
            m_bFoundStart = false;
            m_nPreviousByte = 0;
            m_StringBuilder.Remove(0, m_StringBuilder.Length);
        }

        /// <summary>
        /// Every DLE in the payload is doubled so it cannot be read as a frame marker. The checksum
        /// XORs everything after DLE STX, doubled DLEs included; each pair cancels, so the result
        /// equals the XOR of the raw payload. Example: payload {0x10, 0x41} becomes 10 02 10 10 41,
        /// the checksum is 0x10^0x10^0x41 = 0x41, and the frame is 10 02 10 10 41 41 10 03. A
        /// checksum equal to DLE is doubled too.
        /// </summary>
        public List<byte> ByteStuffNoCrLf(List<byte> bytesToSend, bool bAddChecksum)
        {
            List<byte> newBytes = new List<byte>();
            newBytes.Add((byte)CHARCODES.DLE);
            newBytes.Add((byte)CHARCODES.STX);
            for (int i = 0; i < bytesToSend.Count; i++)
            {
                newBytes.Add(bytesToSend[i]);
                if (bytesToSend[i] == (byte)CHARCODES.DLE)
                    newBytes.Add((byte)CHARCODES.DLE);
            }
            if (bAddChecksum)
            {
                byte checksum = 0;
                for (short i = 2; i < newBytes.Count; i++)
                    checksum ^= newBytes[i];
                newBytes.Add(checksum);
                if (checksum == (byte)CHARCODES.DLE)
                    newBytes.Add((byte)CHARCODES.DLE);
            }
            newBytes.Add((byte)CHARCODES.DLE);
            newBytes.Add((byte)CHARCODES.ETX);

            return newBytes;
        }

        /// <summary>
        /// Builds the frame as text: decoding the two-byte markers as UTF-8 gives the control
        /// characters U+0010 U+0002 and U+0010 U+0003. DLE characters inside sData are not doubled.
        /// With a checksum, the character codes are summed and written as at least four hex digits,
        /// with no CR LF. Without one, CR LF ends the data. Example: "AB" sums to 65+66 = 131, so
        /// "0083" follows the data.
        /// </summary>
        public string ByteStuff(string sData, bool bAddChecksum)
        {
            System.Text.Encoding asciiEncode = System.Text.Encoding.UTF8;
            string sStuffedData;
            byte[] startData = new byte[2];
            byte[] endData = new byte[2];
            startData[0] = (byte)CHARCODES.DLE;
            startData[1] = (byte)CHARCODES.STX; //STX
            endData[0] = (byte)CHARCODES.DLE;
            endData[1] = (byte)CHARCODES.ETX; //ETX

            if (bAddChecksum)
            {
                int iChecksum = 0;
                for (short i = 0; i < sData.Length; i++)
                    iChecksum += sData[i];

                sStuffedData = asciiEncode.GetString(startData) + sData + String.Format("{0:X4}", iChecksum) + asciiEncode.GetString(endData);
            }
            else
                sStuffedData = asciiEncode.GetString(startData) + sData + "\r\n" + asciiEncode.GetString(endData);

            return sStuffedData;
        }

        /// <summary>
        /// Same as ByteStuff, except that the checksum form also appends CR LF after the four hex
        /// digits.
        /// </summary>
        public static string _ByteStuff(string sData, bool bAddChecksum)
        {
            System.Text.Encoding asciiEncode = System.Text.Encoding.UTF8;
            string sStuffedData;
            byte[] startData = new byte[2];
            byte[] endData = new byte[2];
            startData[0] = (byte)CHARCODES.DLE;
            startData[1] = (byte)CHARCODES.STX; //STX
            endData[0] = (byte)CHARCODES.DLE;
            endData[1] = (byte)CHARCODES.ETX; //ETX

            if (bAddChecksum)
            {
                int iChecksum = 0;
                for (short i = 0; i < sData.Length; i++)
                    iChecksum += sData[i];

                sStuffedData = asciiEncode.GetString(startData) + sData + String.Format("{0:X4}", iChecksum) + "\r\n" + asciiEncode.GetString(endData);
            }
            else
                sStuffedData = asciiEncode.GetString(startData) + sData + "\r\n" + asciiEncode.GetString(endData);

            return sStuffedData;
        }

        /// <summary>
        /// A DLE is held in m_LastDataByte, and the next byte decides its meaning. DLE STX starts a
        /// frame, discarding and logging any unfinished one. DLE DLE adds one literal DLE. DLE ETX
        /// closes the frame and returns it. DLE followed by any other byte drops the frame. Bytes
        /// outside a frame are ignored. Example: 10 02 41 10 10 10 03 yields the single frame
        /// {0x41, 0x10}.
        /// </summary>
        public List<DataByte[]> UnByteStuffEx(DataByte[] RXData)
        {
            List<DataByte[]> arrFullMessages = new List<DataByte[]>();
            using (IDisposable dataByteBuilderWriteLock = this.m_DataByteBuilderLock.EnterWrite(33000))
            {
                for (int i = 0; i < RXData.Length; i++)
                {
                    if (m_LastDataByte.Data == (byte)CHARCODES.DLE)
                    {
                        switch (RXData[i].Data)
                        {
                            case (byte)CHARCODES.STX:
                                if (m_bFoundStart == true)
                                {
                                    m_DataByteBuilder.Clear();
                                    WindowsEvent.Log("Found unterminated message - STX found without ETX", System.Diagnostics.EventLogEntryType.Information);
                                }
                                m_bFoundStart = true;
                                // Saved so the finished frame's first byte carries the time its
                                // DLE STX arrived rather than its own time.
                                m_StartTime = m_LastDataByte.TimeStamp;
                                break;                            
                            case (byte)CHARCODES.DLE:
                                if (m_bFoundStart == true)
                                    m_DataByteBuilder.Add(RXData[i]);
                                break;
                            case (byte)CHARCODES.ETX:
                                if (m_bFoundStart == true)
                                {
                                    m_bFoundStart = false;
                                    if (m_DataByteBuilder.Count > 0)
                                        m_DataByteBuilder[0].TimeStamp = m_StartTime;
                                    arrFullMessages.Add(m_DataByteBuilder.ToArray());
                                    m_DataByteBuilder.Clear();
                                }
                                break;
                            default:
                                if (m_bFoundStart == true)
                                {
                                    m_DataByteBuilder.Clear();
                                    WindowsEvent.Log("Found unmatched DLE", System.Diagnostics.EventLogEntryType.Information);
                                }
                                m_bFoundStart = false;
                                break;
                        }
                        // Replacing the held DLE with a zero byte clears the pending state, so the
                        // next DLE begins a new escape.
                        m_LastDataByte = new DataByte(0, InstrumentTime.MinValue);
                    }
                    else
                    {
                        if (RXData[i].Data == (byte)CHARCODES.DLE)
                        {
                            m_LastDataByte = RXData[i];
                        }
                        else if (m_bFoundStart == true)
                        {
                            m_DataByteBuilder.Add(RXData[i]);
                        }
                    }
                }
            }

            return arrFullMessages;
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise the bytes are decoded with the
        /// system default encoding.
        /// </summary>
        public static string GetStringFromDataByteArray(DataByte[] databytes)
        {
            string retval = string.Empty;
            if (databytes != null && databytes.Length > 0)
            {
                byte[] bytes = new byte[databytes.Length];
                for (int i=0; i<databytes.Length; ++i)
                {
                    bytes[i] = databytes[i].Data;
                }

                retval = System.Text.Encoding.Default.GetString(bytes);
            }
            return retval;
        }

        /// <summary>
        /// XORs every character after the first; a string of one character or less gives zero.
        /// Example: "$AB" gives 0x41^0x42 = 0x03, returned as "*03".
        /// </summary>
        public static string GetNMEAChecksumString(string sNMEAData)
        {
            string retVal;

            char checksum = '\0';
            if (sNMEAData.Length > 1)
                for (int i = 1; i < sNMEAData.Length; i++)
                    checksum ^= sNMEAData[i];

            int tempchk = checksum;

            retVal = "*" + tempchk.ToString("X2");
            
            return retVal;
        }
    }
}

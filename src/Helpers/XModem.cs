using System;
using System.Collections.Concurrent;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// Progress of an XModem transfer
    /// </summary>
    public class XModemStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage of the image the receiver has acknowledged (0 - 100)
        /// </summary>
        public double PercentageComplete;

        /// <summary>
        /// 0, or the failure's code: -1 cancelled by the receiver, -2 no start from the receiver,
        /// -4 a block not acknowledged after the retries, -5 the end not acknowledged
        /// </summary>
        public int Error;

        public XModemStatusEventArgs(double dPercentageComplete, int nError)
        {
            PercentageComplete = dPercentageComplete;
            Error = nError;
        }
    }

    /// <summary>
    /// The sending side of XModem (checksum, CRC-16 and 1K blocks).
    /// The transport hands every byte it receives to ReceiveBytes while a transfer runs.
    /// </summary>
    public class XModem
    {
        private const int s__nCancelledByReceiver = -1;
        private const int s__nNoSync = -2;
        private const int s__nTooManyRetries = -4;
        private const int s__nEndNotAcknowledged = -5;

        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte CRC = (byte)'C';
        private const byte PAD = 0x1A;
        private const int s__nWaitMs = 2000;

        private readonly Func<byte[], int, bool> m_Transmit;
        /// <summary>
        /// Filled by the transport's thread through ReceiveBytes and drained by the thread running
        /// XmodemTransmit.
        /// </summary>
        private readonly BlockingCollection<byte> m_ReceivedBytes = new BlockingCollection<byte>();

        public event EventHandler<XModemStatusEventArgs> PacketSent;

        public XModem(Func<byte[], int, bool> transmit)
        {
            m_Transmit = transmit;
        }

        public void ReceiveBytes(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                m_ReceivedBytes.Add(b);
            }
        }

        /// <summary>
        /// Sends an image to a receiver.
        /// </summary>
        /// <param name="src">The image</param>
        /// <param name="srcsz">Number of bytes of the image to send</param>
        /// <param name="n">Number of tries for the receiver's start and for each block</param>
        /// <returns>The number of bytes sent, or a negative failure code</returns>
        public int XmodemTransmit(byte[] src, int srcsz, int n)
        {
            bool bCrc = false;
            int nResult = s__nNoSync;
            // Only time-outs use up a try; stray bytes and a lone CAN (read as 0) are skipped, so
            // steady noise keeps this loop waiting. 'C' selects CRC mode, NAK checksum mode.
            for (int nTry = 0; nTry < n && nResult == s__nNoSync; )
            {
                int c = ReadReply(s__nWaitMs);
                if (c == CRC || c == NAK)
                {
                    bCrc = (c == CRC);
                    nResult = 0;
                }
                else if (c == CAN)
                {
                    nResult = s__nCancelledByReceiver;
                }
                else if (c < 0)
                {
                    nTry++;
                }
            }

            int nSent = 0;
            // XModem numbers the first block 1; the byte wraps after 255.
            byte nPacketNumber = 1;
            while (nResult == 0 && nSent < srcsz)
            {
                nResult = SendBlock(src, srcsz, nSent, nPacketNumber, bCrc, n);
                if (nResult > 0)
                {
                    nSent += nResult;
                    nPacketNumber++;
                    nResult = 0;
                    // For example 1100 bytes in CRC mode report 93.09 after the 1024-byte block
                    // and 100 after the last one.
                    RaisePacketSent(100.0 * nSent / srcsz, 0);
                }
            }

            // An empty image sends no block and goes straight to EOT; success returns srcsz.
            if (nResult == 0)
            {
                nResult = s__nEndNotAcknowledged;
                for (int nTry = 0; nTry < n && nResult != srcsz; nTry++)
                {
                    m_Transmit(new byte[] { EOT }, 1);
                    if (ReadReply(s__nWaitMs) == ACK)
                    {
                        nResult = srcsz;
                    }
                }
                if (nResult != srcsz)
                {
                    // Math.Max keeps an empty image from dividing by zero.
                    RaisePacketSent(100.0 * nSent / Math.Max(srcsz, 1), nResult);
                }
            }
            else
            {
                // Three CANs end every failure except the receiver's own cancel, including a
                // receiver that never started.
                if (nResult != s__nCancelledByReceiver)
                {
                    m_Transmit(new byte[] { CAN, CAN, CAN }, 3);
                }
                RaisePacketSent(100.0 * nSent / Math.Max(srcsz, 1), nResult);
            }

            // Leftover replies are dropped so the next transfer does not read them as its start
            // signal.
            while (m_ReceivedBytes.TryTake(out byte _))
            {
            }
            return nResult;
        }

        /// <summary>
        /// Sends one block until the receiver acknowledges it
        /// </summary>
        /// <returns>The number of image bytes in the block, or a negative failure code</returns>
        private int SendBlock(byte[] src, int srcsz, int nOffset, byte nPacketNumber, bool bCrc, int n)
        {
            // 1K blocks need CRC mode and more than 128 bytes left: 1100 bytes go as 1024 then a
            // 128 block holding 76, while 1200 bytes go as two 1024 blocks.
            int nBlockSize = (bCrc && srcsz - nOffset > 128) ? 1024 : 128;
            int nDataLength = Math.Min(nBlockSize, srcsz - nOffset);
            // Three header bytes, the data field, then one checksum byte or two CRC bytes: 132,
            // 133 or 1029 bytes.
            byte[] block = new byte[3 + nBlockSize + (bCrc ? 2 : 1)];

            block[0] = nBlockSize == 1024 ? STX : SOH;
            block[1] = nPacketNumber;
            block[2] = (byte)~nPacketNumber;
            // Unused data bytes stay 0x1A, so the receiver gets the image rounded up to whole
            // blocks.
            Array.Fill(block, PAD, 3, nBlockSize);
            Array.Copy(src, nOffset, block, 3, nDataLength);

            if (bCrc)
            {
                ushort nCrc = Crc16(block, 3, nBlockSize);
                // The CRC goes high byte first.
                block[3 + nBlockSize] = (byte)(nCrc >> 8);
                block[4 + nBlockSize] = (byte)nCrc;
            }
            else
            {
                // The sum of the 128 data bytes, padding included, modulo 256.
                byte nChecksum = 0;
                for (int i = 3; i < 3 + nBlockSize; i++)
                {
                    nChecksum += block[i];
                }
                block[3 + nBlockSize] = nChecksum;
            }

            // Every try resends the whole block; NAK and time-out both lead to the next try.
            for (int nTry = 0; nTry < n; nTry++)
            {
                m_Transmit(block, block.Length);
                int c = ReadReply(s__nWaitMs);
                // Other bytes are skipped without using a try, each skip waiting up to 2 s again.
                while (c >= 0 && c != ACK && c != NAK && c != CAN)
                {
                    c = ReadReply(s__nWaitMs);
                }
                if (c == ACK)
                {
                    return nDataLength;
                }
                if (c == CAN)
                {
                    return s__nCancelledByReceiver;
                }
            }
            return s__nTooManyRetries;
        }

        /// <summary>
        /// Reads the receiver's next byte; CAN counts only when a second CAN follows it.
        /// </summary>
        /// <returns>The byte, or -1 after the time-out</returns>
        private int ReadReply(int nTimeoutMs)
        {
            byte b;
            if (!m_ReceivedBytes.TryTake(out b, nTimeoutMs))
            {
                return -1;
            }
            // The second read takes the byte after a lone CAN, so that byte is lost and the pair
            // reads as 0, which callers ignore.
            if (b == CAN && !(m_ReceivedBytes.TryTake(out b, nTimeoutMs) && b == CAN))
            {
                return 0;
            }
            return b;
        }

        private void RaisePacketSent(double dPercentageComplete, int nError)
        {
            // A copy, so a handler removed between the test and the call does not leave a null.
            EventHandler<XModemStatusEventArgs> packetSent = PacketSent;
            if (packetSent != null)
            {
                packetSent(this, new XModemStatusEventArgs(dPercentageComplete, nError));
            }
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, initial value 0 and no final XOR.
        /// </summary>
        private static ushort Crc16(byte[] data, int nOffset, int nLength)
        {
            int nCrc = 0;
            for (int i = nOffset; i < nOffset + nLength; i++)
            {
                nCrc ^= data[i] << 8;
                for (int nBit = 0; nBit < 8; nBit++)
                {
                    // Bits shifted above bit 15 stay in the int but never reach the 0x8000 test or
                    // the low 16 bits kept by the cast.
                    nCrc = (nCrc & 0x8000) != 0 ? (nCrc << 1) ^ 0x1021 : nCrc << 1;
                }
            }
            return (ushort)nCrc;
        }
    }
}

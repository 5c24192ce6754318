using System;
using System.Collections.Generic;

namespace Ixmebex.Communication
{
    /// <summary>
    /// MDFT DataPacket
    /// NOT USED AT THE MOMENT.
    /// </summary>
    public class MDFTDataPacket : DataPacket
    {
        private bool m_bContainsBinary;
        private byte[] m_BinaryPart;

        /// <summary>
        /// Default constructor, Obsolete
        /// </summary>
        public MDFTDataPacket()
        {

        }

        /// <summary>
        /// DataPacket construcor
        /// </summary>
        /// <param name="DataByteList">List of data bytes</param>
        /// <param name="IsBinary">Packet contains binary data</param>
        public MDFTDataPacket(List<DataByte> DataByteList, bool isBinary)
            : base(DataByteList)
        {
            // IsBinary is fixed here. SetBinaryData does not change it, so the flag and BinaryData
            // can disagree.
            m_bContainsBinary = isBinary;
        }

        /// <summary>
        /// Get if data packet contains binary data
        /// </summary>
        public bool IsBinary
        {
            get
            {
                return m_bContainsBinary;
            }
        }

        /// <summary>
        /// Get binary data as byte array
        /// </summary>
        public byte[] BinaryData
        {
            get
            {
                return m_BinaryPart;
            }
        }

        /// <summary>
        /// Set the binary data
        /// </summary>
        /// <param name="bData">Binary data</param>
        public void SetBinaryData(byte[] bData)
        {
            // Stores the caller's array reference, so later changes to that array show through
            // BinaryData. BinaryData is null until this is called.
            m_BinaryPart = bData;
        }

    }
}

/*
 * Holds one discovered device's identity and network details as event data, filled mainly by
 * decoding an identify message received via UDP. DecodeFromBytes reads a fixed big-endian field
 * layout starting at a caller-given offset. It stops early if the message type, protocol version
 * or manufacturer does not match the reference constants. Only when every field has been read does
 * it count the message and set IsMessageValid. UpdateDetails copies the changeable network fields
 * from a freshly decoded instance onto a kept one, and CompareTo orders instances by UniqueID.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Used to send details of the Discovered Device i.e. ICommunicationDevice data only, not connection Status.
    /// This is to save producing multiple objects.
    /// This is updated by the SDM_Discovery_Client in SU_ConnectTo
    /// </summary>
    [Serializable()]
    public class DiscoveredDeviceDetails : EventArgs
    {
        #region Enumerations
        /// <summary>
        /// Device Connection Status
        /// </summary>
        public enum EDeviceConnectionStatus
        {
            Unknown = 0,
            FirstSeen = 1,
            Online = 2,
            Offline = 3,
            Reconfigured = 4
        }

        /// <summary>
        /// Lodestar/Cougar Device Instances
        /// LDS MIT (latest version) determines if Instance is Surface/Sub-sea by unique UID model number.
        /// </summary>
        public enum EDeviceInstances_Lodestar
        {
            Unknown = -1,
            AHRSSurfaceSingleTCVR = 0x01,
            /// <summary>
            /// A decoded instance of 0 maps to this member, not to Unknown, which is -1.
            /// </summary>
            AHRSSurfaceDualTCVR = 0,
            AHRSSubsea1km4Conn = 0x0B,
            AHRSSubsea1km5Conn = 1110,
            AHRSSubsea3km5Conn = 3110,
            AHRSSubsea5km5Conn = 5310
        }


        /// <summary>
        /// Device communications status discovered by polling,
        /// </summary>
        public enum EDeviceStatus
        {
            Unknown = -1,
            InBootloader = 0,
            CommandPortNotConnected = 1,
            CommandPortConnected = 2,
            Offline = 3
        }


        /// <summary>
        /// Device Type
        /// </summary>
        public enum EDeviceTypes
        {
            Unknown = -1,
            IxmebexPC = 0x1F5A,
            Lodestar = 0x1F94,
            HPT = 0x1FCE
        }
        #endregion Enumerations


        #region Member Variables

        /// <summary>
        /// DecodeFromBytes accepts only this exact text once trailing NULs are stripped from the
        /// 4-byte version field.
        /// </summary>
        private const string m_szREFERENCE_PROTOCOL_VERSION = "1.0";


        /// <summary>
        /// Compared with the manufacturer text cut at its first NUL, so case and length must match
        /// exactly.
        /// </summary>
        private const string m_szREFERENCE_MANUFACTURER_NAME = "Ixmebex";


        /// <summary>
        /// The only message type DecodeFromBytes goes on to decode; any other type returns at once.
        /// </summary>
        private const int m_n32_MESSAGETYPEIDENTIFY = 0;


        private string m_szProtocolVersion;


        private string m_szManufacturer;


        private EDeviceTypes m_eDeviceType;


        /// <summary>
        /// Raw instance value, exposed both unchanged through HPTInstance and cast through
        /// LodestarInstance.
        /// </summary>
        private int m_u32_DeviceInstance;


        private EDeviceStatus m_eDeviceStatus;


        private Int64 m_n64_UniqueID;


        private UInt32 m_u32_IxmebexUniqueID;


        private string m_szDeviceName;


        private IPAddress m_oSubnetMask;


        private IPAddress m_oIPAddress;


        private UInt16 m_u16_TcpPortNumber;


        private bool bMessageValid;


        /// <summary>
        /// Set only in the constructor and has no setter, so it records when this object was
        /// created.
        /// </summary>
        private DateTime m_oUtcTimeFirstSeen;


        private DateTime m_oUtcTimeLastSeen;


        /// <summary>
        /// Incremented once per fully decoded message and also writable through its property.
        /// </summary>
        private Int32 m_n32_NumberOfIdentifyMessagesReceived;


        private EDeviceConnectionStatus m_oConnectionStatus;


        private Int32 m_n32_DeviceIndex;

        #endregion Member Variables


        #region Properties


        public EDeviceTypes DeviceType
        {
            get
            {
                return m_eDeviceType;
            }
        }


        public int HPTInstance
        {
            get
            {
                return m_u32_DeviceInstance;
            }
        }


        public EDeviceInstances_Lodestar LodestarInstance
        {
            get
            {
                // The cast is unchecked, so a value with no named member, such as 7, comes back as
                // an unnamed enum value.
                return (EDeviceInstances_Lodestar)m_u32_DeviceInstance;
            }
        }


        public EDeviceStatus DeviceStatus
        {
            get
            {
                return m_eDeviceStatus;
            }
            set
            {
                m_eDeviceStatus = value;
            }
        }


        public string ProtocolVersion
        {
            get
            {
                return m_szProtocolVersion;
            }
        }


        public string Manufacturer
        {
            get
            {
                return m_szManufacturer;
            }
        }


        public UInt32 IxmebexUID
        {
            get
            {
                return m_u32_IxmebexUniqueID;
            }
        }


        public Int64 UniqueID
        {
            get
            {
                return m_n64_UniqueID;
            }
        }


        public IPAddress DeviceIPAddress
        {
            get
            {
                return m_oIPAddress;
            }
        }


        public IPAddress DeviceSubnetMask
        {
            get
            {
                return m_oSubnetMask;
            }
        }


        public string DeviceName
        {
            get
            {
                return m_szDeviceName;
            }
        }


        public UInt16 TCPCommandPort
        {
            get
            {
                return m_u16_TcpPortNumber;
            }
        }


        public bool IsMessageValid
        {
            get
            {
                return bMessageValid;
            }
        }


        public DateTime UtcTimeFirstSeen
        {
            get
            {
                return m_oUtcTimeFirstSeen;
            }
        }


        public DateTime UtcTimeLastSeen
        {
            get
            {
                return m_oUtcTimeLastSeen;
            }
            set
            {
                m_oUtcTimeLastSeen = value;
            }
        }


        public Int32 NumberOfIdentifyMessagesReceived
        {
            get
            {
                return m_n32_NumberOfIdentifyMessagesReceived;
            }
            set
            {
                m_n32_NumberOfIdentifyMessagesReceived = value;
            }
        }


        public EDeviceConnectionStatus ConnectionStatus
        {
            get
            {
                return m_oConnectionStatus;
            }
            set
            {
                m_oConnectionStatus = value;
            }
        }


        /// <summary>
        /// NOT USED AT PRESENT.
        /// </summary>
        public Int32 DeviceIndex
        {
            get
            {
                return m_n32_DeviceIndex;
            }
            set
            {
                m_n32_DeviceIndex = value;
            }
        }

        #endregion Properties


        #region Constructor


        public DiscoveredDeviceDetails()
        {
            // Placeholder values that stay in place until a decode gets past the checks that guard
            // each field.
            m_szProtocolVersion = "0.0";
            m_szManufacturer = "Unknown";
            m_eDeviceType = EDeviceTypes.Unknown;
            m_u32_DeviceInstance = (int)EDeviceInstances_Lodestar.Unknown;
            m_eDeviceStatus = EDeviceStatus.Unknown;
            m_n64_UniqueID = 0;
            m_u32_IxmebexUniqueID = 0;
            m_szDeviceName = "Unknown";
            m_oSubnetMask = IPAddress.Parse("0.0.0.0");
            m_oIPAddress = IPAddress.Parse("0.0.0.0");
            m_u16_TcpPortNumber = 0;
            m_oUtcTimeFirstSeen = DateTime.UtcNow;
            m_oUtcTimeLastSeen = DateTime.UtcNow;
            m_n32_NumberOfIdentifyMessagesReceived = 0;
            m_oConnectionStatus = EDeviceConnectionStatus.Unknown;
            // -1 marks that no index has been assigned.
            m_n32_DeviceIndex = -1;
            bMessageValid = false;
        }


        #endregion Constructor


        #region Methods


        /// <summary>
        /// Decode the data received via UDP from the device.
        /// </summary>
        /// <param name="aby_ReceivedData"></param>
        public void DecodeFromBytes(byte[] aby_ReceivedData, Int32 n32_offsetIndex)
        {
            // Counts bytes from n32_offsetIndex. Each read uses the sum of the two, so the message
            // may start anywhere in the buffer.
            Int32 n32_BufferIndex = 0;
            Int32 n32_MessageType;
            byte[] aby_u16 = new byte[2];
            byte[] aby_u32 = new byte[4];
            byte[] aby_u64 = new byte[8];
            ASCIIEncoding oAsciiEncoding = new ASCIIEncoding();

            // Get message type, which is always the first 32-bit value.
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            if( BitConverter.IsLittleEndian )
            {
                aby_u32.Reverse().ToArray();
            }
            n32_MessageType = BitConverter.ToInt32(aby_u32, 0);
            n32_BufferIndex += 4;

            // A wrong type returns before any field changes, leaving the counter and the valid
            // flag as they were.
            if (n32_MessageType != m_n32_MESSAGETYPEIDENTIFY)
            {
                // Should never get here but for safety in case we accidentally decode incorrect message types.
                return;
            }

            // Protocol Version
            string szProtocolVersion = oAsciiEncoding.GetString(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, 4);
            // A version field of "1.0\0" becomes "1.0" and passes, while "1.1\0" makes the method
            // return.
            szProtocolVersion = szProtocolVersion.TrimEnd('\0');
            if (szProtocolVersion != m_szREFERENCE_PROTOCOL_VERSION)
            {
                return;
            }
            m_szProtocolVersion = szProtocolVersion;
            n32_BufferIndex += 4;

            // Manufacturer
            string szManufacturer = oAsciiEncoding.GetString(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, 16);
            int iNullIndex = -1;
            // Everything from the first NUL onward is dropped, so "Ixmebex\0junk" becomes
            // "Ixmebex".
            iNullIndex = szManufacturer.IndexOf('\0');
            if (iNullIndex >= 0)
            {
                szManufacturer = szManufacturer.Remove(iNullIndex);
            }
            if (szManufacturer != m_szREFERENCE_MANUFACTURER_NAME)
            {
                // By this point the protocol version has already been stored, so a rejected
                // manufacturer leaves that one field updated.
                return;
            }
            m_szManufacturer = szManufacturer;
            n32_BufferIndex += 16;

            // DeviceType
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                // Multi-byte integers are big-endian, so the bytes are reversed on little-endian
                // hosts. Wire bytes 00 00 1F 94 give 0x1F94, which is Lodestar.
                Array.Reverse(aby_u32);
            }
            // The cast is unchecked, so unlisted type numbers are stored as they are.
            this.m_eDeviceType = (EDeviceTypes)BitConverter.ToInt32(aby_u32, 0);
            n32_BufferIndex += 4;

            // DeviceInstance
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aby_u32);
            }
            this.m_u32_DeviceInstance = BitConverter.ToInt32(aby_u32, 0);
            n32_BufferIndex += 4;

            // Device Status (eg. InBootloader, CommandPortNotConnected etc.)
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aby_u32);
            }
            this.m_eDeviceStatus = (EDeviceStatus)BitConverter.ToInt32(aby_u32, 0);
            n32_BufferIndex += 4;

            // Unique ID
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex,  aby_u64, 0, 8);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aby_u64);
            }
            this.m_n64_UniqueID = BitConverter.ToInt64(aby_u64, 0);
            n32_BufferIndex += 8;

            // Manufacturer Unique ID
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aby_u32);
            }
            this.m_u32_IxmebexUniqueID = BitConverter.ToUInt32(aby_u32, 0);
            n32_BufferIndex += 4;

            // Device Name
            this.m_szDeviceName = oAsciiEncoding.GetString(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, 32).TrimEnd('\0');
            n32_BufferIndex += 32;

            // Subnet Mask
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            // The bytes are not reversed because IPAddress takes its bytes in network order. For
            // example, FF FF FF 00 gives 255.255.255.0.
            m_oSubnetMask = new IPAddress(aby_u32);
            n32_BufferIndex += 4;

            // IP Address
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u32, 0, 4);
            m_oIPAddress = new IPAddress(aby_u32);
            // Only four address bytes are read, but the index moves 16 bytes, so the port is read
            // at offset 100.
            n32_BufferIndex += 16;

            // TCP Command Port
            Buffer.BlockCopy(aby_ReceivedData, n32_BufferIndex + n32_offsetIndex, aby_u16, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aby_u16);
            }
            // The port occupies offsets 100 and 101, so the buffer needs 102 bytes after the
            // offset. A shorter buffer makes BlockCopy or GetString throw.
            this.m_u16_TcpPortNumber = BitConverter.ToUInt16(aby_u16, 0);

            // Reached only after every field has been read, so a message that is rejected or too
            // short neither counts nor marks the object valid.
            m_n32_NumberOfIdentifyMessagesReceived++;
            bMessageValid = true;
        }


        /// <summary>
        /// Compares this object with another by UniqueID.
        /// At the moment just using to order a list of discovered devices by UniqueID.
        /// https://docs.microsoft.com/en-us/dotnet/api/system.icomparable
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            DiscoveredDeviceDetails oDeviceDetails;

            // The cast throws InvalidCastException if obj is not a DiscoveredDeviceDetails.
            oDeviceDetails = (DiscoveredDeviceDetails)obj;

            // The sign is inverted, which gives descending order. If this ID is 5 and the other is
            // 9, it returns 1, so this instance sorts after the other.
            if (UniqueID < oDeviceDetails.UniqueID)
            {
                return 1;
            }

            if (UniqueID > oDeviceDetails.UniqueID)
            {
                return -1;
            }

            return 0;
        }


        /// <summary>
        /// Update the details
        /// </summary>
        /// <param name="mNewDetails"></param>
        public void UpdateDetails(DiscoveredDeviceDetails mNewDetails)
        {
            //NOTE: This function should NOT update UID!

            m_oIPAddress = mNewDetails.DeviceIPAddress;
            // The IPAddress references are shared with mNewDetails, not copied.
            m_oSubnetMask = mNewDetails.DeviceSubnetMask;
            m_szDeviceName = mNewDetails.DeviceName;
            // Device type, instance, port, UniqueID, counters, timestamps and connection status
            // are left untouched.
            m_eDeviceStatus = mNewDetails.DeviceStatus;
        }

        #endregion Methods

    }
}

namespace Ixmebex.Communication
{
    public class DeviceDescriptors
    {
        #region Public Variables

        /// <summary>
        /// Device type postfixes
        /// When iWAND is selected in MCS, bits of device are renamed slightly, like Receiver is renamed to HPT3000 (iWAND)
        /// The SSB instrument is renamed to TGT5000 (iWAND)
        /// </summary>
        public static readonly string s__iWANDDescriptor = " (iWAND)";

        #endregion Public Variables


        #region Constructor

        /// <summary>
        /// Holds no instance state; the descriptor is static. Its leading space lets it be appended
        /// directly to a name.
        /// </summary>
        public DeviceDescriptors()
        {
        }

        #endregion Constructor
    }

}

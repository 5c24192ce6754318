using System;
using Ixmebex.UID;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Reports the modification of the defined field of a NavController port
    /// </summary>
    [Serializable]
    public class NavControllerPropertyUpdateEventArgs : EventArgs, ICloneable
    {
        #region Private members


        private DeviceUID m_UpdatedDevice;


        private NavControllerPropertyField m_ModifiedField;

        #endregion


        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public NavControllerPropertyUpdateEventArgs(DeviceUID UpdatedDevice, NavControllerPropertyField ModifiedField)
        {
            m_UpdatedDevice = UpdatedDevice;
            m_ModifiedField = ModifiedField;
        }


        #endregion


        #region Properties

        /// <summary>
        /// UID of the port who's properties were changed
        /// </summary>
        public DeviceUID UpdatedDeviceUID
        {
            get
            {
                return m_UpdatedDevice;
            }
        }


        /// <summary>
        /// Field that was updated
        /// </summary>
        public NavControllerPropertyField ModifiedField
        {
            get
            {
                return m_ModifiedField;
            }
        }


        #endregion


        #region ICloneable member methods

        /// <summary>
        /// Returns this object
        /// </summary>
        /// <returns>This object</returns>
        public virtual object Clone()
        {
            // Callers get the same object rather than a copy. This holds up only while both fields
            // have no setters; adding one would let a clone change the original.
            return this;
        }

        #endregion
    }
}

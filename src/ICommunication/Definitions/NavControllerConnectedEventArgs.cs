using System;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Reports the connection of a NavController port
    /// </summary>
    [Serializable]
    public class NavControllerConnectedEventArgs : EventArgs
    {
        #region Private members

        private string m_NSHConnectionName;

        private bool m_bCanProvidePTPTime;

        #endregion


        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the NSH connection</param>
        /// <param name="bCanProvidePTPTime">True if the connection can provide PTP time</param>
        public NavControllerConnectedEventArgs(string name, bool bCanProvidePTPTime)
        {
            // Both values are fixed at construction and have no setters, so every handler sees the
            // same values. A null name is stored as it is.
            m_NSHConnectionName = name;
            m_bCanProvidePTPTime = bCanProvidePTPTime;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Name of the NSH connection
        /// </summary>
        public string NSHConnectionName
        {
            get
            {
                return m_NSHConnectionName;
            }
        }


        /// <summary>
        /// True if the connection can provide PTP time
        /// </summary>
        public bool CanProvidePTPTime
        {
            get
            {
                return m_bCanProvidePTPTime;
            }
        }

        #endregion
    }
}

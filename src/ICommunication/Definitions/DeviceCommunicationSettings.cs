/*
 * Marks as serializable a communications settings class that declares no members.
 */
using System;

namespace Ixmebex.Communication
{
    [Serializable]
    public class DeviceCommunicationsSettings
    {
        #region Member Variables


        #endregion Member Variables
    }
}

using System;

namespace Ixmebex.Communication
{
    /// <summary>
	/// Enum for the type of device a port refers to
	/// </summary>
    [Serializable]
    public enum PortType
    {
        /// <summary>
        /// Unknown is -1, so StandardSerial is 0 and default(PortType) is StandardSerial, not
        /// Unknown.
        /// </summary>
        Unknown = -1,

        StandardSerial,

        NCUSerial,
    };
}

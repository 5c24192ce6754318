namespace Ixmebex.Communication
{
    /// <summary>
    /// The UDP Transfer modes
    /// </summary>
    public enum UDPTransferMode
    {
        /// <summary>
        /// Implicit values are 0, 1 and 2, so default(UDPTransferMode) is Broadcast.
        /// </summary>
        Broadcast,
        Multicast,
        Unicast,
    };
}

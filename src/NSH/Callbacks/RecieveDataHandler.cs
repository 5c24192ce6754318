using System;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Delegates for recieving data form an NCU that will be used when an NC is doing the receiving
    /// </summary>
    /// <param name="sender">Who is sending the reply</param>
    /// <param name="e">Event parameters</param>
    public delegate void ReceiveDiscoveredData(object sender, EventArgs e); //called when an NC(loacted through DynamicDeviceDiscovery) receives a piece of data

    /// <summary>
    /// Delegate for handling a reply from commands, that will be used when an NCU receives data
    /// </summary>
    /// <param name="sender">Who is sending the reply</param>
    /// <param name="e">Event parameters</param>
    public delegate void ReceiveData(object sender, EventArgs e);
}

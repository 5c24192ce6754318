using System;
using System.Net;
using Ixmebex.Helpers;
using Ixmebex.Time;
using Ixmebex.Communication;

[Serializable]
public class LodestarPort : AsynchronousNetworkClient
{
    #region Constructor
    /// <summary>
        /// Constructor
        /// </summary>
    public LodestarPort(IPAddress ipAddress, Int32 nPort, ITimeProvider itp)
        : base(ipAddress, nPort, itp, false)
    {
        m_TimeProvider = itp;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public LodestarPort(ITimeProvider itp)
    {
        m_TimeProvider = itp;
    }


    /// <summary>
    /// Overriden Method, to stop object destruction.
    /// </summary>
    /// <returns></returns>
    public override Object InitializeLifetimeService()
    {
        // Returning null gives a remoting lease that never expires, so the object is not
        // disconnected while remote callers hold it.
        return null;
    }

    #endregion Constructor

}

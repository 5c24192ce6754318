using System.Collections.Generic;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    /// <summary>
    /// This provides an interface for controlling the 
    /// creation of ICommunications in the model layer
    /// </summary>
    /// <remarks>
    /// This provides a GetPort() method that is meant to take
    /// parameters to identify the type and quantity of port that is to be opened
    /// </remarks>
    public interface ICommunicationsController
    {
        #region Public Methods

        /// <summary>
        /// Get a list of the available ports
        /// </summary>
        /// <param name="sPortType"> The name of the port</param>
        /// <returns>List<string> -  A collection of port names that are possible to open</returns>
        List<string> GetAvailablePorts(string sPortType);
        /// <summary>
        /// This overload takes no port type to filter by. Names from either overload are meant to
        /// be passed to GetPort as sPort.
        /// </summary>
        List<string> GetAvailablePorts();

        /// <summary>
        /// Create a communications port to the caller
        /// </summary>
        /// <param name="sPort"></param>
        /// <param name="itp">Time Provider</param>
        /// <param name="bHighPriority">Logical decision for windows thread</param>
        /// <returns></returns>
        ICommunicationDevice GetPort(string sPort, ITimeProvider itp, bool bHighPriority);

        #endregion
    }
}

using System;
using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Contains details about the firmware update status
    /// </summary>
    public class FPGAUpdateStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Summary of the firmware update progress
        /// </summary>
        public FPGAUpdateStatus Status;

        /// <summary>
        /// The percentage of completion
        /// </summary>
        public double PercentageComplete;

        /// <summary>
        /// Error code encountered whilst updating
        /// </summary>
        public int Error;

        /// <summary>
        /// xmodem status
        /// </summary>
        public XModemStatusEventArgs xModemStatusEventArgs;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eStatus"></param>
        /// <param name="dPercentageComplete"></param>
        /// <param name="nError"></param>
        /// <param name="xModemStatus"></param>
        public FPGAUpdateStatusEventArgs(FPGAUpdateStatus eStatus, double dPercentageComplete,
                                            int nError, XModemStatusEventArgs xModemStatus)
        {
            // The fields are public and writable, so handlers sharing one instance see each
            // other's changes. The XModem status is kept as the same reference that was passed.
            Status = eStatus;
            PercentageComplete = dPercentageComplete;
            Error = nError;
            xModemStatusEventArgs = xModemStatus;
        }

    }
}

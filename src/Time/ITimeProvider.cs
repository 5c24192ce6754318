using System;
using Ixmebex.Generic.DataTypes.Primitives;
using Ixmebex.Helpers;

namespace Ixmebex.Time
{
    /// <summary>
    /// The navigation system's time service. The library's caller hands it in (CommunicationFactory(ITimeProvider)).
    /// </summary>
    public interface ITimeProvider
    {
        /// <summary>
        /// Registers a device that keeps its own instrument clock; the provider calls requestTimeOffset when it wants a new offset.
        /// </summary>
        void RegisterTimeOriginator(long nUID, Action requestTimeOffset);

        void DeregisterTimeOriginator(long nUID);

        /// <summary>
        /// A device reports its instrument time at the given PTP (common) time.
        /// </summary>
        void NewTimeOffsetHandler(long nUID, InstrumentTime nshTime, CommonTime ptpTime);

        CommonTime GetApproximateCommonTime();

        void NSHTimeSetFromPC();

        bool IsTimeStable();
    }
}

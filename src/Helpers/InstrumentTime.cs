/*
 * Timestamps stay tied to the clock they came from. Equality needs both the ticks and the
 * originator to match. The ordering operators compare ticks only, so comparing times from two
 * originators just orders their raw tick counts.
 */
using System;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// A time in 100 ns ticks on one originator's clock.
    /// Originator 1 is the PC's clock; an NSH's clock uses that NSH's UID value.
    /// </summary>
    [Serializable]
    public struct InstrumentTime : IEquatable<InstrumentTime>
    {
        /// <summary>
        /// MinValue has originator 0; PCInstrumentTime maps its own MinValue to this one.
        /// </summary>
        public static readonly InstrumentTime MinValue = new InstrumentTime(long.MinValue, 0);

        private readonly long m_nTicks;
        private readonly long m_nOriginator;

        public InstrumentTime(long nTicks, long nOriginator)
        {
            m_nTicks = nTicks;
            m_nOriginator = nOriginator;
        }

        public long Ticks { get { return m_nTicks; } }

        public long Originator { get { return m_nOriginator; } }

        public static bool operator ==(InstrumentTime a, InstrumentTime b) { return a.Equals(b); }
        public static bool operator !=(InstrumentTime a, InstrumentTime b) { return !a.Equals(b); }
        public static bool operator <(InstrumentTime a, InstrumentTime b) { return a.m_nTicks < b.m_nTicks; }
        public static bool operator >(InstrumentTime a, InstrumentTime b) { return a.m_nTicks > b.m_nTicks; }
        public static bool operator <=(InstrumentTime a, InstrumentTime b) { return a.m_nTicks <= b.m_nTicks; }
        public static bool operator >=(InstrumentTime a, InstrumentTime b) { return a.m_nTicks >= b.m_nTicks; }

        /// <summary>
        /// Adding a TimeSpan moves the ticks and keeps the originator: 10,000,000 ticks plus 1.5 s
        /// gives 25,000,000.
        /// </summary>
        public static InstrumentTime operator +(InstrumentTime a, TimeSpan ts)
        {
            return new InstrumentTime(a.m_nTicks + ts.Ticks, a.m_nOriginator);
        }

        public bool Equals(InstrumentTime other)
        {
            return m_nTicks == other.m_nTicks && m_nOriginator == other.m_nOriginator;
        }

        public override bool Equals(object obj)
        {
            return obj is InstrumentTime && Equals((InstrumentTime)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_nTicks, m_nOriginator);
        }

        public override string ToString()
        {
            // Checked first because MinValue's tick count would otherwise print as about
            // -922337203685 seconds.
            if (this == MinValue)
            {
                return "MinValue";
            }
            // Ticks are shown as seconds with seven decimals: 25,000,000 ticks from originator 1
            // print "2.5000000s (1)".
            return string.Format("{0:F7}s ({1})", m_nTicks / 1e7, m_nOriginator);
        }
    }
}

/*
 * Ticks of the PC's Stopwatch clock, converted to 100 ns units and stamped as originator 1 when
 * turned into an InstrumentTime. Subtracting two values gives a TimeSpan, and adding a TimeSpan
 * gives a new time, so scheduling and elapsed-time checks can stay on this type. MinValue survives
 * the round trip to InstrumentTime and back.
 */
using System;
using System.Diagnostics;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// The PC's instrument clock (originator 1): a monotonic time in 100 ns ticks.
    /// </summary>
    [Serializable]
    public struct PCInstrumentTime : IEquatable<PCInstrumentTime>
    {
        private const long s__nPCOriginator = 1;

        public static readonly PCInstrumentTime MinValue = new PCInstrumentTime(long.MinValue);

        private readonly long m_nTicks;

        public PCInstrumentTime(long nTicks)
        {
            m_nTicks = nTicks;
        }

        public static PCInstrumentTime Now
        {
            get
            {
                long nTimestamp = Stopwatch.GetTimestamp();
                long nFrequency = Stopwatch.Frequency;
                // Whole seconds and the remainder are scaled separately, so the timestamp is never
                // multiplied by 10,000,000 as a whole, which could overflow a long. Example with a
                // frequency of 3,000,000: timestamp 7,500,000 gives 2 s, which is 20,000,000, plus
                // 1,500,000 × 10,000,000 / 3,000,000 = 5,000,000, for 25,000,000 ticks.
                return new PCInstrumentTime(nTimestamp / nFrequency * TimeSpan.TicksPerSecond
                                            + nTimestamp % nFrequency * TimeSpan.TicksPerSecond / nFrequency);
            }
        }

        public static implicit operator InstrumentTime(PCInstrumentTime t)
        {
            // MinValue maps to InstrumentTime.MinValue (originator 0), not to long.MinValue ticks
            // on originator 1, so both types agree on the sentinel.
            return t == MinValue ? InstrumentTime.MinValue : new InstrumentTime(t.m_nTicks, s__nPCOriginator);
        }

        public static explicit operator PCInstrumentTime(InstrumentTime t)
        {
            // The originator is not checked: any InstrumentTime, including one from an NSH's
            // clock, converts by taking its ticks.
            return t == InstrumentTime.MinValue ? MinValue : new PCInstrumentTime(t.Ticks);
        }

        public static TimeSpan operator -(PCInstrumentTime a, PCInstrumentTime b) { return new TimeSpan(a.m_nTicks - b.m_nTicks); }
        public static PCInstrumentTime operator +(PCInstrumentTime a, TimeSpan ts) { return new PCInstrumentTime(a.m_nTicks + ts.Ticks); }
        public static PCInstrumentTime operator -(PCInstrumentTime a, TimeSpan ts) { return new PCInstrumentTime(a.m_nTicks - ts.Ticks); }
        public static bool operator ==(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks == b.m_nTicks; }
        public static bool operator !=(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks != b.m_nTicks; }
        public static bool operator <(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks < b.m_nTicks; }
        public static bool operator >(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks > b.m_nTicks; }
        public static bool operator <=(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks <= b.m_nTicks; }
        public static bool operator >=(PCInstrumentTime a, PCInstrumentTime b) { return a.m_nTicks >= b.m_nTicks; }

        public bool Equals(PCInstrumentTime other)
        {
            return m_nTicks == other.m_nTicks;
        }

        public override bool Equals(object obj)
        {
            return obj is PCInstrumentTime && Equals((PCInstrumentTime)obj);
        }

        public override int GetHashCode()
        {
            return m_nTicks.GetHashCode();
        }

        public override string ToString()
        {
            return ((InstrumentTime)this).ToString();
        }
    }
}

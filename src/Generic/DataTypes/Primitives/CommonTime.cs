using System;
using System.Globalization;

namespace Ixmebex.Generic.DataTypes.Primitives
{
    /// <summary>
    /// A UTC date and time (the navigation system's common time), in 100 ns ticks since 0001-01-01.
    /// </summary>
    [Serializable]
    public struct CommonTime
    {
        private readonly long m_nTicks;

        public CommonTime(long nTicks)
        {
            m_nTicks = nTicks;
        }

        public string ToString(string sFormat)
        {
            return new DateTime(m_nTicks, DateTimeKind.Utc).ToString(sFormat, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return ToString("yyyy-MM-dd HH:mm:ss.fffffff");
        }
    }
}

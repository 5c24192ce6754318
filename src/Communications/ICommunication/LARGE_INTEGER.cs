/*
 * Overlays an 8-byte value with its 32-bit halves; LowPart at offset 0 holds the low half only on
 * little-endian hosts.
 */
using System.Runtime.InteropServices;

namespace Ixmebex.Communication
{
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal struct LARGE_INTEGER
    {
        [FieldOffset(0)]
        public long QuadPart;

        [FieldOffset(0)]
        public uint LowPart;

        [FieldOffset(4)]
        public int HighPart;
    }
}

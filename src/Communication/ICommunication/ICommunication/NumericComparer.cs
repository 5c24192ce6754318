/*
 * Compares two strings through StringLogicalComparer for use where a non-generic IComparer is
 * needed; any other pair of objects compares as -1.
 */
using System.Collections;
using System.Collections.Generic;

namespace ns
{
    public class NumericComparer : IComparer
    {
        public NumericComparer() { }
        public int Compare(object x, object y)
        {
            if ((x is string) && (y is string))
            {
                return StringLogicalComparer.Compare((string)x, (string)y);
            }
            else
            {
                return -1;
            }
        }
    }
}

/*
 * Keeps usage counts in a static in-memory dictionary, with one count per category and ordered
 * list of name/value identifiers.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixmebex.UsageCounters
{
    public enum Category
    {
        Communications
    }

    public enum Type
    {
        String
    }

    /// <summary>
    /// One identifier of a usage counter's instance
    /// </summary>
    public class NameValue
    {
        public NameValue(string sName, string sValue, Type eType)
        {
            Name = sName;
            Value = sValue;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// Counts how often things happen, per category and instance identifiers.
    /// </summary>
    public static class UsageCounterManager
    {
        private static readonly Dictionary<string, long> s__Counters = new Dictionary<string, long>();

        public static void IncrementCounter(Category eCategory, List<NameValue> instanceIdentifier, int nIncrement, bool bImmediate)
        {
            // Identifiers are joined in the order given, so the same pairs in another order count
            // separately; Communications with Port=COM1 and Baud=9600 gives the key
            // "Communications:Port=COM1;Baud=9600".
            string sKey = eCategory + ":" + string.Join(";", instanceIdentifier.Select(nv => nv.Name + "=" + nv.Value));
            lock (s__Counters)
            {
                long nCount;
                // A missing key leaves nCount at 0, so the first increment creates the entry; the
                // lock makes this read and write one step across threads.
                s__Counters.TryGetValue(sKey, out nCount);
                s__Counters[sKey] = nCount + nIncrement;
            }
        }
    }
}

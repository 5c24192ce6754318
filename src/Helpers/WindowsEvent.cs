using System;
using System.Diagnostics;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// The library's log. There is no Windows event log here: each entry is one line on standard error.
    /// </summary>
    public static class WindowsEvent
    {
        public static void Log(string sMessage)
        {
            Log(sMessage, EventLogEntryType.Information);
        }

        public static void Log(Exception ex)
        {
            Log(ex.ToString(), EventLogEntryType.Error);
        }

        public static void Log(Exception ex, string sMessage)
        {
            Log(sMessage + ": " + ex, EventLogEntryType.Error);
        }

        public static void Log(string sMessage, EventLogEntryType eType)
        {
            Console.Error.WriteLine("{0}: {1}", eType, sMessage.Replace(Environment.NewLine, " ").Replace('\n', ' '));
        }
    }
}

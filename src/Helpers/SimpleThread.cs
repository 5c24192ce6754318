/*
 * Creates, configures and starts a thread in one call and returns it. Everything is set before
 * Start; a background thread does not keep the process running after all foreground threads end.
 */
using System.Threading;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// Starts named threads.
    /// </summary>
    public static class SimpleThread
    {
        public static Thread Start(ThreadStart start, bool bBackground, string sName)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = bBackground;
            thread.Name = sName;
            thread.Start();
            return thread;
        }

        public static Thread Start(ParameterizedThreadStart start, object state, ThreadPriority ePriority, bool bBackground, string sName)
        {
            Thread thread = new Thread(start);
            thread.Priority = ePriority;
            thread.IsBackground = bBackground;
            thread.Name = sName;
            // The state object is what the ParameterizedThreadStart receives as its argument.
            thread.Start(state);
            return thread;
        }
    }
}

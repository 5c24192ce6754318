/*
 * Wraps System.Timers.Timer, whose Elapsed can fire on thread-pool threads while the previous tick
 * is still running. Ticks are forwarded to this class's own Elapsed only when none is in progress.
 */
using System.Threading;
using System.Timers;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// A timer whose Elapsed handler never runs twice at once: a tick is skipped while the previous one still runs.
    /// </summary>
    public class NonReEntrantTimer
    {
        private readonly System.Timers.Timer m_Timer;
        private int m_nInElapsed;

        public event ElapsedEventHandler Elapsed;

        public NonReEntrantTimer()
        {
            m_Timer = new System.Timers.Timer();
            m_Timer.Elapsed += OnElapsed;
        }

        public NonReEntrantTimer(double dIntervalMs)
            : this()
        {
            m_Timer.Interval = dIntervalMs;
        }

        public double Interval
        {
            get { return m_Timer.Interval; }
            set { m_Timer.Interval = value; }
        }

        public bool IsEnabled { get { return m_Timer.Enabled; } }

        public void Start()
        {
            m_Timer.Start();
        }

        public void Stop()
        {
            m_Timer.Stop();
        }

        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            // Exchange sets the flag and returns its old value in one step, so of two ticks racing
            // here only one sees 0 and runs; the other is dropped, not queued.
            if (Interlocked.Exchange(ref m_nInElapsed, 1) == 1)
            {
                return;
            }
            try
            {
                ElapsedEventHandler elapsed = Elapsed;
                if (elapsed != null)
                {
                    elapsed(this, e);
                }
            }
            finally
            {
                // Reset in finally so that a handler that throws does not block every later tick.
                m_nInElapsed = 0;
            }
        }
    }
}

// Stand-in for the Windows multimedia (winmm) timer, Multimedia.Timer, that the library's
// schedulers (AsynchronousNetworkClient, StandardSerial) use to send scheduled data.
// It runs on a .NET timer: Tick fires every Period milliseconds, one tick at a time.
using System;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        OneShot,
        Periodic
    }

    public class Timer
    {
        private System.Threading.Timer m_Timer;
        private int m_nInTick;

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        public int Period { get; set; } = 1;

        public int Resolution { get; set; }

        public bool IsRunning { get { return m_Timer != null; } }

        public event EventHandler Tick;

        public void Start()
        {
            lock (this)
            {
                if (m_Timer == null)
                {
                    m_Timer = new System.Threading.Timer(OnTimer, null, Period,
                        Mode == TimerMode.Periodic ? Period : Timeout.Infinite);
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (m_Timer != null)
                {
                    m_Timer.Dispose();
                    m_Timer = null;
                }
            }
        }

        private void OnTimer(object state)
        {
            // Like the winmm timer's callback thread: ticks never overlap
            if (Interlocked.Exchange(ref m_nInTick, 1) == 1)
            {
                return;
            }
            try
            {
                if (Mode == TimerMode.OneShot)
                {
                    Stop();
                }
                EventHandler tick = Tick;
                if (tick != null)
                {
                    tick(this, EventArgs.Empty);
                }
            }
            finally
            {
                m_nInTick = 0;
            }
        }
    }
}

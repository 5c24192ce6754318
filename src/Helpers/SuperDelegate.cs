/*
 * Fire copies the subscription list under its lock, then calls each subscription outside the lock
 * and logs any exception under the delegate's name, so one failing handler does not stop the
 * others. A subscription with a positive rate queues each event and starts a one-shot
 * System.Threading.Timer, whose Flush later hands the whole batch to the handler on a thread-pool
 * thread. A subscription with rate 0 or less runs its handler on the thread that called Fire.
 * Unsubscribing marks the subscription cancelled, so a timer that has not yet flushed drops its
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// The list holds one event for an immediate subscriber, or the whole batch for a rate-limited
    /// one.
    /// </summary>
    public delegate void BaseSuperDelegate(object sender, IList<EventArgs> eaList);

    /// <summary>
    /// An event whose subscribers each choose the minimum time in milliseconds between their notifications.
    /// A subscriber with rate 0 gets every event at once; one with rate N gets, at most once every N ms,
    /// all the events fired since its last notification, in order.
    /// </summary>
    public class SuperDelegate
    {
        private readonly string m_sName;
        private readonly List<Subscription> m_Subscriptions = new List<Subscription>();

        public SuperDelegate(string sName)
        {
            m_sName = sName;
        }

        public void SubscribeTo(BaseSuperDelegate handler, long nMaxNotifyRateMs)
        {
            lock (m_Subscriptions)
            {
                // Delegates compare by target and method, so subscribing the same handler again is
                // ignored and its first rate stays.
                if (!m_Subscriptions.Exists(s => s.Handler == handler))
                {
                    m_Subscriptions.Add(new Subscription(handler, nMaxNotifyRateMs));
                }
            }
        }

        public void UnSubscribeTo(BaseSuperDelegate handler)
        {
            lock (m_Subscriptions)
            {
                int nIndex = m_Subscriptions.FindIndex(s => s.Handler == handler);
                if (nIndex >= 0)
                {
                    // A subscription's flush timer may still be pending, and cancelling makes that
                    // Flush drop its batch.
                    m_Subscriptions[nIndex].Cancel();
                    m_Subscriptions.RemoveAt(nIndex);
                }
            }
        }

        public void Fire(object sender, EventArgs e)
        {
            Subscription[] subscriptions;
            lock (m_Subscriptions)
            {
                // Handlers run on a copy and outside the lock, so they may subscribe or
                // unsubscribe during Fire.
                subscriptions = m_Subscriptions.ToArray();
            }

            foreach (Subscription subscription in subscriptions)
            {
                try
                {
                    subscription.Notify(sender, e);
                }
                catch (Exception ex)
                {
                    WindowsEvent.Log(ex, m_sName);
                }
            }
        }

        private class Subscription
        {
            public readonly BaseSuperDelegate Handler;
            private readonly long m_nMaxNotifyRateMs;
            private List<EventArgs> m_Pending = new List<EventArgs>();
            private object m_Sender;
            private long m_nLastNotifiedMs;
            private Timer m_FlushTimer;
            private bool m_bCancelled;

            public Subscription(BaseSuperDelegate handler, long nMaxNotifyRateMs)
            {
                Handler = handler;
                m_nMaxNotifyRateMs = nMaxNotifyRateMs;
                // This puts the last notification one interval in the past, so the first event
                // flushes at once: with rate 500 and tick count 10000, the last is 9500 and the
                // delay is max(0, 9500 + 500 - 10000) = 0.
                m_nLastNotifiedMs = Environment.TickCount64 - nMaxNotifyRateMs;
            }

            public void Notify(object sender, EventArgs e)
            {
                if (m_nMaxNotifyRateMs <= 0)
                {
                    Handler(sender, new List<EventArgs> { e });
                    return;
                }

                lock (this)
                {
                    m_Pending.Add(e);
                    // Only the latest sender is kept, and the batch is delivered with it.
                    m_Sender = sender;
                    // While a timer is pending, the event joins the batch that timer will flush.
                    if (m_FlushTimer == null)
                    {
                        // With rate 500 and the last flush at 20000, an event at 20200 waits 300
                        // ms, and one at 21000 waits 0.
                        long nDueMs = Math.Max(0, m_nLastNotifiedMs + m_nMaxNotifyRateMs - Environment.TickCount64);
                        m_FlushTimer = new Timer(Flush, null, nDueMs, Timeout.Infinite);
                    }
                }
            }

            public void Cancel()
            {
                lock (this)
                {
                    m_bCancelled = true;
                }
            }

            private void Flush(object state)
            {
                List<EventArgs> batch;
                object sender;
                lock (this)
                {
                    // Swapping the list lets events that arrive while the handler runs start a new
                    // batch and a new timer.
                    batch = m_Pending;
                    sender = m_Sender;
                    m_Pending = new List<EventArgs>();
                    m_FlushTimer.Dispose();
                    m_FlushTimer = null;
                    m_nLastNotifiedMs = Environment.TickCount64;
                    if (m_bCancelled)
                    {
                        return;
                    }
                }
                try
                {
                    // The handler runs outside the lock so that Notify is not held up, and its
                    // exceptions are logged here because they would otherwise go unhandled on the
                    // timer thread.
                    Handler(sender, batch);
                }
                catch (Exception ex)
                {
                    WindowsEvent.Log(ex);
                }
            }
        }
    }
}

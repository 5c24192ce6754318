/*
 * Wraps one ReaderWriterLockSlim so that callers can release it with using blocks: each Enter
 * takes the lock and returns a Releaser bound to the matching Exit. The level and the name appear
 * only in the timeout message.
 */
using System;
using System.Threading;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// A re-entrant reader/writer lock: a thread holding the write lock may take it again, or take the read lock.
    /// Each Enter returns an IDisposable that releases what it took.
    /// </summary>
    public class LevelledReaderWriterLockSlim
    {
        /// <summary>
        /// With SupportsRecursion a thread may re-enter a lock it holds, but a thread holding only
        /// the read lock still can't take the write lock: ReaderWriterLockSlim throws.
        /// </summary>
        private readonly ReaderWriterLockSlim m_Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly double m_dLevel;
        private readonly string m_sName;

        public LevelledReaderWriterLockSlim(double dLevel, string sName)
        {
            m_dLevel = dLevel;
            m_sName = sName;
        }

        public IDisposable EnterRead()
        {
            m_Lock.EnterReadLock();
            return new Releaser(m_Lock.ExitReadLock);
        }

        public IDisposable EnterWrite()
        {
            return EnterWrite(Timeout.Infinite);
        }

        public IDisposable EnterWrite(int nTimeoutMs)
        {
            // A timeout throws instead of returning, so callers never get a releaser for a lock
            // they don't hold; Timeout.Infinite waits forever.
            if (!m_Lock.TryEnterWriteLock(nTimeoutMs))
            {
                throw new TimeoutException(string.Format("Timed out after {0} ms waiting for the write lock {1} (level {2})", nTimeoutMs, m_sName, m_dLevel));
            }
            return new Releaser(m_Lock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action m_Release;

            public Releaser(Action release)
            {
                m_Release = release;
            }

            public void Dispose()
            {
                Action release = m_Release;
                // Clearing the action first makes a second Dispose do nothing, so each Enter is
                // released exactly once.
                m_Release = null;
                if (release != null)
                {
                    release();
                }
            }
        }
    }
}

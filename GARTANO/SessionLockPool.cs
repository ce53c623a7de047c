using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Web;

namespace GARTANO
{
    /// <summary>
    /// Lock pool for session locks
    /// </summary>
    static class SessionLockPool
    {
        /// <summary>
        /// Pairs a lock with how many allocations for its session are still outstanding; a count of
        /// zero sends it back to the pool.
        /// </summary>
        private class RefCountedReaderWriteLock
        {
            public int refCount;
            public ReaderWriterLock rwLock = new ReaderWriterLock();
        }

        /// <summary>
        /// List of initialized locks ready to be allocated for a session
        /// </summary>
        private static LinkedList<RefCountedReaderWriteLock> lockPool =
            new LinkedList<RefCountedReaderWriteLock>();

        /// <summary>
        /// Locks that are currently allocated for sessions
        /// </summary>
        private static Dictionary<string, RefCountedReaderWriteLock> activeLocks =
            new Dictionary<string, RefCountedReaderWriteLock>();

        /// <summary>
        /// Reserve a lock from pool
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        public static ReaderWriterLock AllocateLock(string sessionId)
        {
            RefCountedReaderWriteLock rwLock = null;
            // One monitor guards both the pool and the active map, so counts and membership change
            // together.
            lock (activeLocks)
            {
                if (activeLocks.TryGetValue(sessionId, out rwLock))
                {
                    // Repeat allocations for one session share a single lock, and each needs a
                    // matching ReleaseLock.
                    rwLock.refCount++;
                }
                else
                {
                    if (lockPool.Count > 0)
                    {
                        // Take a lock from the pool
                        rwLock = lockPool.First.Value;
                        // Freed locks are added at the front, so the most recently freed one is
                        // reused first.
                        lockPool.RemoveFirst();
                    }
                    else
                    {
                        // Create new one if no free ones are available
                        rwLock = new RefCountedReaderWriteLock();
                    }

                    // A session allocated twice has a count of 2, and its lock returns to the pool
                    // only after the second release.
                    rwLock.refCount = 1;
                    activeLocks[sessionId] = rwLock;
                }
            }


            // The caller takes reader or writer locks on this itself, outside the monitor.
            return rwLock.rwLock;
        }

        /// <summary>
        /// Release the lock when session is removed
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        public static void ReleaseLock(string sessionId)
        {
            RefCountedReaderWriteLock rwLock = null;
            lock (activeLocks)
            {
                if (activeLocks.TryGetValue(sessionId, out rwLock))
                {
                    rwLock.refCount--;
                }
                else
                {
                    // No lock to release, can happen when session has timed out
                    return;
                }

                // A lock still held here is logged to the Application event log and released
                // before it can be pooled.
                if (rwLock.rwLock.IsReaderLockHeld || rwLock.rwLock.IsWriterLockHeld)
                {
                    EventLog eventLog = new EventLog("Application");
                    eventLog.Source = "Vaultware";
                    eventLog.WriteEntry("FATAL. Lock pooled before release: " + HttpContext.Current.Request.RawUrl,
                        EventLogEntryType.Error, 3);
                    eventLog.Close();
                    rwLock.rwLock.ReleaseLock();
                }

                // Only the last release pools the lock and removes the session's entry.
                if (rwLock.refCount == 0)
                {
                    lockPool.AddFirst(rwLock);
                    activeLocks.Remove(sessionId);
                }
            }
        }
    }
}

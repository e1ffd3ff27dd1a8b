/*
 * Wraps a ReaderWriterLockSlim so that threads which cannot enter at once are queued and released
 * oldest first, with a cap on concurrent read holders and optional trace logging. Each Enter
 * method either takes the inner lock with a zero timeout or appends an entry to m_WaitingTasks and
 * blocks on an event. Each Exit method may call ReleaseNextWaitingTask to signal the oldest
 * eligible entry before it leaves the inner lock. Writers and upgradeable readers queue one entry
 * each, while all waiting readers share a single entry and event. Every Enter must be matched by
 * the Exit of the same mode.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using static SPIBaseSource;
namespace LandaRia
{
    /// <summary>
    /// Two monitors are used: m_LockObject guards the counters and m_WaitingTasks guards the queue.
    /// The Exit methods hold the first while ReleaseNextWaitingTask takes the second, and no method
    /// of this class takes them in the other order. New code that needs both must take m_LockObject
    /// first.
    /// </summary>
    public class MELRADEXFifoLock : IDisposable
    {
        /// <summary>
        /// One queue entry. A writer or upgradeable entry carries its own event and thread id. The
        /// shared read entry has a null WaitEvent and thread id 0, and its readers wait on
        /// m_WaitingReadEvent instead; ReleaseNextWaitingTask tells the kinds apart by that null
        /// event.
        /// </summary>
        private class WaitTaskInfo : IDisposable
        {
            public ManualResetEvent WaitEvent { get; set; }
            public Int32 ManagedThreadId { get; set; }
            public bool IsWriteLock { get; set; }
            public bool IsUpgradeableLock { get; set; }
            public LinkedListNode<WaitTaskInfo> WaitListNode { get; set; }
            /// <summary>
            /// Disposes the event and clears the property, so a second call does nothing; on the
            /// read entry there is no event and nothing happens.
            /// </summary>
            public void Dispose()
            {
                if (WaitEvent is object)
                {
                    WaitEvent.Dispose();
                    WaitEvent = null;
                }
            }
        }

        /// <summary>
        /// Read cap used by the three constructors without a MaxReadLocks argument, as both the
        /// initial and the maximum count of the throttle semaphore.
        /// </summary>
        private static int s_DefaultMaxReadLocks = 30;

        /// <summary>
        /// Queue of waiting entries, oldest first. It holds at most one read entry at a time,
        /// tracked by m_ReadEventInWaitingTasks, so any number of waiting readers occupy one slot
        /// and are released together.
        /// </summary>
        private LinkedList<WaitTaskInfo> m_WaitingTasks = new LinkedList<WaitTaskInfo>();
        /// <summary>
        /// Event that readers behind the queued read entry wait on. ReleaseNextWaitingTask sets it
        /// and then installs a fresh unset event for later readers.
        /// </summary>
        private ManualResetEvent m_WaitingReadEvent = new ManualResetEvent(false);
        private bool m_ReadEventInWaitingTasks;
        private SemaphoreSlim m_ThrottleReadLocks;
        /// <summary>
        /// Read entries that bypassed the semaphore because the thread already held the lock; the
        /// count is shared by all threads. ExitReadLock uses these up before it releases a permit.
        /// For example, a reader that takes a permit and then re-enters a read sets skips to 1. Its
        /// first exit drops skips to 0, and its second exit returns the permit.
        /// </summary>
        private int m_NumThrottleSkips;
        private int m_MaxReadLocks;

        /// <summary>
        /// The inner lock, also used as the monitor that guards the counters, the stopwatch and
        /// m_UpgradeLockOwnerId in the Exit methods.
        /// </summary>
        private ReaderWriterLockSlim m_LockObject;
        /// <summary>
        /// Enter calls minus Exit calls across all threads and modes; each recursive entry counts
        /// separately.
        /// </summary>
        private int m_NumActiveLocks;
        /// <summary>
        /// Thread id of the upgradeable waiter last released by ReleaseNextWaitingTask, and zero
        /// otherwise; ExitUpgradeableReadLock clears it. While it is nonzero, writer and
        /// upgradeable entries of other threads are skipped, and ExitReadLock hands nothing off.
        /// </summary>
        private int m_UpgradeLockOwnerId;

        public string LockName { get; set; }
        public bool DisplayCaller { get; set; }
        public bool TraceWriteLocks { get; set; } = true;
        public bool TraceReadLocks { get; set; }
        /// <summary>
        /// Set to the thread of the latest Enter and cleared to 0 only when the active count
        /// reaches 0, so with several readers it names only the most recent one.
        /// </summary>
        public Int32 OwningManagedThreadId { get; set; }

        /// <summary>
        /// Highest value m_NumActiveLocks has reached.
        /// </summary>
        private int _MaxLocksCreated = 0;
        public int MaxLocksCreated => _MaxLocksCreated;

        /// <summary>
        /// Created on the first Enter and restarted each time the active count goes from 0 to 1;
        /// the Exit logs report its elapsed time as the hold duration.
        /// </summary>
        private Stopwatch m_LockStopwatch;
        private bool m_UseGlobalLockId;
        /// <summary>
        /// Counter shared by all instances built with UseGlobalLockId. It is advanced with
        /// Interlocked.Increment, so ids stay unique across those instances.
        /// </summary>
        private static Int64 s_GlobalLockId = 0L;
        /// <summary>
        /// Id of the current hold period, used to tag log lines. It starts at 1 and advances
        /// whenever the active count goes from 0 to 1.
        /// </summary>
        private Int64 m_LockId = 1L;

        public Int64 CurrentLockId => m_LockId;

        /// <summary>
        /// Uses the ReaderWriterLockSlim default recursion policy, under which the inner lock
        /// throws LockRecursionException when a thread re-enters a mode it already holds.
        /// </summary>
        public MELRADEXFifoLock(string LockName)
        {
            m_LockObject = new ReaderWriterLockSlim();
            this.LockName = LockName;
            m_MaxReadLocks = s_DefaultMaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }

        public MELRADEXFifoLock(string LockName, LockRecursionPolicy recursionPolicy)
        {
            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);
            this.LockName = LockName;
            m_MaxReadLocks = s_DefaultMaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }

        /// <summary>
        /// With UseGlobalLockId the first id is drawn from the shared counter, and
        /// IncrementLockCount draws later ids from it too.
        /// </summary>
        public MELRADEXFifoLock(string LockName, LockRecursionPolicy recursionPolicy, bool UseGlobalLockId)
        {
            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);
            this.LockName = LockName;
            m_UseGlobalLockId = UseGlobalLockId;
            if (m_UseGlobalLockId)
            {
                m_LockId = Interlocked.Increment(ref s_GlobalLockId);
            }
            m_MaxReadLocks = s_DefaultMaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }

        /// <summary>
        /// MaxReadLocks becomes both counts of the throttle semaphore; SemaphoreSlim throws
        /// ArgumentOutOfRangeException when the value is not positive.
        /// </summary>
        public MELRADEXFifoLock(string LockName, LockRecursionPolicy recursionPolicy, bool UseGlobalLockId, int MaxReadLocks)
        {
            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);
            this.LockName = LockName;
            m_UseGlobalLockId = UseGlobalLockId;
            if (m_UseGlobalLockId)
            {
                m_LockId = Interlocked.Increment(ref s_GlobalLockId);
            }
            m_MaxReadLocks = MaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(MaxReadLocks, MaxReadLocks);
        }

        /// <summary>
        /// Records a successful Enter under the m_LockObject monitor. Only the transition from 0 to
        /// 1 active entries starts a new hold period. With local ids, an instance at id 5 that
        /// becomes idle and is entered again moves to id 6 and restarts the stopwatch. A nested or
        /// concurrent Enter keeps the id and the timing.
        /// </summary>
        private void IncrementLockCount()
        {
            lock (m_LockObject)
            {
                m_NumActiveLocks += 1;
                OwningManagedThreadId = Thread.CurrentThread.ManagedThreadId;

                if (m_NumActiveLocks > MaxLocksCreated)
                {
                    _MaxLocksCreated = m_NumActiveLocks;
                }

                if (m_NumActiveLocks == 1)
                {
                    if (m_UseGlobalLockId)
                    {
                        m_LockId = Interlocked.Increment(ref s_GlobalLockId);
                    }
                    else
                    {
                        m_LockId += 1L;
                    }

                    if (m_LockStopwatch is null)
                    {
                        m_LockStopwatch = Stopwatch.StartNew();
                    }
                    else
                    {
                        m_LockStopwatch.Restart();
                    }
                }
            }
        }

        public bool IsWriteLockHeld => m_LockObject.IsWriteLockHeld;
        public bool IsReadLockHeld => m_LockObject.IsReadLockHeld;

        public bool IsUpgradeableReadLockHeld => m_LockObject.IsUpgradeableReadLockHeld;

        /// <summary>
        /// Takes one throttle permit before a read entry and blocks while all permits are held. A
        /// thread that already holds the lock in any mode takes no permit and counts a skip
        /// instead, so a thread already inside never blocks on the throttle.
        /// </summary>
        private void WaitOnMaxLocks()
        {
            lock (m_LockObject)
            {
                if (m_LockObject.IsWriteLockHeld || m_LockObject.IsUpgradeableReadLockHeld || m_LockObject.IsReadLockHeld)
                {
                    // Thread already has an active lock
                    m_NumThrottleSkips += 1;
                    return;
                }
            }

            // CurrentCount only decides whether the wait is timed and logged; both branches take a
            // permit the same way.
            if (m_ThrottleReadLocks.CurrentCount == 0)
            {
                Stopwatch w = Stopwatch.StartNew();
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"Waiting on MaxLocks for {LockName}-{m_LockId:n0}");
                }

                m_ThrottleReadLocks.Wait();
                w.Stop();
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"MaxLocks wait for {LockName}-{m_LockId:n0}, Duration={SPIBase.FormatDuration(w.Elapsed.TotalMilliseconds)}, m_MaxReadLocks={m_MaxReadLocks:n0}, CurrentCount={m_ThrottleReadLocks.CurrentCount:n0}");
                }
            }
            else
            {
                m_ThrottleReadLocks.Wait();
            }
        }

        /// <summary>
        /// Takes the write lock behind earlier waiters. Under the queue monitor, a thread that
        /// holds neither the write nor the upgradeable lock is queued whenever the queue is
        /// non-empty, even if the inner lock is free. Otherwise the thread tries the inner lock
        /// with a zero timeout and is queued only when that attempt fails.
        /// </summary>
        public void EnterWriteLock()
        {
            Stopwatch w = null;
            WaitTaskInfo waitTask = null;
            lock (m_WaitingTasks)
            {
                if (m_WaitingTasks.Count > 0)
                {
                    // A thread that holds the write or upgradeable lock skips the queue, because
                    // queuing it would wait on entries that only its own exit can release.
                    if (m_LockObject.IsWriteLockHeld == false && m_LockObject.IsUpgradeableReadLockHeld == false)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"Waiting for WriteLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                        }
                        w = Stopwatch.StartNew();
                        waitTask = new WaitTaskInfo() { WaitEvent = new ManualResetEvent(false), IsWriteLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                        m_WaitingReadEvent.Reset();
                    }
                    else if (m_LockObject.TryEnterWriteLock(0) == false)
                    {
                        // Need to wait for the lock
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"Waiting for WriteLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                        }
                        w = Stopwatch.StartNew();
                        waitTask = new WaitTaskInfo() { WaitEvent = new ManualResetEvent(false), IsWriteLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                        m_WaitingReadEvent.Reset();
                    }
                }
                else if (m_LockObject.TryEnterWriteLock(0) == false)
                {
                    // Need to wait for the lock
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Waiting for WriteLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                    }
                    w = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo() { WaitEvent = new ManualResetEvent(false), IsWriteLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                    m_WaitingReadEvent.Reset();
                }
            }

            // After the signal the thread still calls the blocking EnterWriteLock, because
            // ReleaseNextWaitingTask runs before the releasing Exit leaves the inner lock. The
            // wait there can last until that exit finishes.
            if (waitTask is object)
            {
                waitTask.WaitEvent.WaitOne();
                waitTask.Dispose();
                waitTask = null;
                m_LockObject.EnterWriteLock();
                w.Stop();
            }

            // The count is taken only after the inner lock is held, so m_NumActiveLocks never
            // includes queued threads.
            IncrementLockCount();

            if (cSPI.cSPILog.LogIsActive)
            {
                // Wait occurred or TraceWriteLocks is turned on so log the lock
                if (TraceWriteLocks || (w is object && w.Elapsed.TotalMilliseconds > 0d))
                {
                    cSPI.cSPILog.InsertMsg($"EnterWriteLock locked {LockName}-{m_LockId:n0}, LockWait={(w is null ? "0.0ms" : SPIBase.FormatDuration(w.Elapsed.TotalMilliseconds))}, m_NumActiveLocks={m_NumActiveLocks:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                }
            }
        }

        /// <summary>
        /// Queues like EnterWriteLock, except that a thread holding neither the upgradeable nor the
        /// write lock also queues when the inner lock reports waiting writers, even with an empty
        /// queue.
        /// </summary>
        public void EnterUpgradeableReadLock()
        {
            Stopwatch w = null;
            WaitTaskInfo waitTask = null;

            lock (m_WaitingTasks)
            {
                if ((m_WaitingTasks.Count > 0 || m_LockObject.WaitingWriteCount > 0) && m_LockObject.IsUpgradeableReadLockHeld == false && m_LockObject.IsWriteLockHeld == false)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Waiting for UpgradeableReadLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                    }
                    w = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo() { WaitEvent = new ManualResetEvent(false), IsUpgradeableLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                    m_WaitingReadEvent.Reset();
                }
                else if (m_LockObject.TryEnterUpgradeableReadLock(0) == false)
                {
                    // Need to wait for the lock
                    cSPI.cSPILog.InsertMsg($"Waiting for UpgradeableReadLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                    w = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo() { WaitEvent = new ManualResetEvent(false), IsUpgradeableLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                    m_WaitingReadEvent.Reset();
                }
            }

            // As for writers, the thread waits for the signal first and then makes the blocking
            // inner Enter.
            if (waitTask is object)
            {
                waitTask.WaitEvent.WaitOne();
                waitTask.Dispose();
                waitTask = null;
                m_LockObject.EnterUpgradeableReadLock();
                w.Stop();
            }

            IncrementLockCount();

            if (cSPI.cSPILog.LogIsActive)
            {
                // Wait occurred or TraceWriteLocks is turned on so log the lock
                if (TraceWriteLocks || (w is object && w.Elapsed.TotalMilliseconds > 0d))
                {
                    cSPI.cSPILog.InsertMsg($"EnterUpgradeableReadLock locked {LockName}-{m_LockId:n0}, LockWait={(w is null ? "0.0ms" : SPIBase.FormatDuration(w.Elapsed.TotalMilliseconds))}, m_NumActiveLocks={m_NumActiveLocks:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                }
            }
        }

        /// <summary>
        /// Takes a read lock. The throttle permit comes first and is held while the thread waits in
        /// the queue. A thread holding no mode queues when the list is non-empty or when writers
        /// wait in the inner lock; any other thread tries the inner lock with a zero timeout. Every
        /// waiting reader shares the one read entry: only the first reader adds it, and later ones
        /// wait on the same event.
        /// </summary>
        public void EnterReadLock()
        {
            WaitOnMaxLocks();

            Stopwatch w = null;
            WaitTaskInfo waitTask = null;
            ManualResetEvent readEvent;

            lock (m_WaitingTasks)
            {
                // The event of the read entry this reader waits for, taken while the list is
                // locked.
                readEvent = m_WaitingReadEvent;
                // Check for recursive lock, we don't limit those
                if ((m_WaitingTasks.Count > 0 || m_LockObject.WaitingWriteCount > 0) && m_LockObject.IsReadLockHeld == false && m_LockObject.IsUpgradeableReadLockHeld == false && m_LockObject.IsWriteLockHeld == false)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Waiting for ReadLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                    }
                    w = Stopwatch.StartNew();
                    // This object only marks that the thread must wait. It joins the list only
                    // when no read entry is queued yet; otherwise it is never added.
                    waitTask = new WaitTaskInfo() { WaitEvent = null, ManagedThreadId = 0 };
                    if (m_ReadEventInWaitingTasks)
                    {
                        // Read event is already waiting
                    }
                    else
                    {
                        m_WaitingReadEvent.Reset();
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                        m_ReadEventInWaitingTasks = true;
                    }
                }
                else if (m_LockObject.TryEnterReadLock(0) == false)
                {
                    // Need to wait for the lock
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Waiting for ReadLock {LockName}-{m_LockId:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}" + AddCaller());
                    }
                    w = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo() { WaitEvent = null, ManagedThreadId = 0 };
                    if (m_ReadEventInWaitingTasks == false)
                    {
                        m_WaitingReadEvent.Reset();
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                        m_ReadEventInWaitingTasks = true;
                    }
                }
            }

            if (waitTask is object)
            {
                // Reading m_WaitingReadEvent at this point could pick up the replacement event and
                // wait for a later release instead of the one this reader queued for.
                readEvent.WaitOne();
                m_LockObject.EnterReadLock();
                w.Stop();
            }

            IncrementLockCount();

            // Unlike the write path, reads are logged only when TraceReadLocks is set or after a
            // wait.
            if (TraceReadLocks || (w is object && w.Elapsed.TotalMilliseconds > 0d))
            {
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"EnterReadLock locked {LockName}-{m_LockId:n0}, LockWait={(w is null ? "0.0ms" : SPIBase.FormatDuration(w.Elapsed.TotalMilliseconds))}, m_NumActiveLocks={m_NumActiveLocks:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                }
            }
        }

        /// <summary>
        /// Leaves the write lock under the m_LockObject monitor. The outermost exit, when this
        /// thread holds no upgradeable lock, hands off to the next queued entry before the inner
        /// ExitWriteLock. A write taken inside an upgradeable lock hands off from
        /// ExitUpgradeableReadLock instead.
        /// </summary>
        public void ExitWriteLock()
        {
            lock (m_LockObject)
            {
                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0)
                {
                    OwningManagedThreadId = 0;
                }

                if (cSPI.cSPILog.LogIsActive && TraceWriteLocks)
                {
                    // RecursiveWriteCount is read before the inner exit, so a value of 1 marks the
                    // outermost write, whose hold duration is logged.
                    if (m_LockObject.RecursiveWriteCount <= 1)
                    {
                        m_LockStopwatch.Stop();
                        cSPI.cSPILog.InsertMsg($"ExitWriteLock {LockName}-{m_LockId:n0}, LockDuration={SPIBase.FormatDuration(m_LockStopwatch.Elapsed)}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}");
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg($"ExitWriteLock {LockName}-{m_LockId:n0}, m_NumActiveLocks={m_NumActiveLocks:n0}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}");
                    }
                }


                if (m_LockObject.RecursiveWriteCount == 1 && m_LockObject.IsUpgradeableReadLockHeld == false)
                {
                    ReleaseNextWaitingTask();
                }

                m_LockObject.ExitWriteLock();
            }
        }

        /// <summary>
        /// Leaves the upgradeable lock and clears m_UpgradeLockOwnerId. On the outermost exit it
        /// hands off to the next entry when at most one reader remains or a read entry is queued.
        /// </summary>
        public void ExitUpgradeableReadLock()
        {
            lock (m_LockObject)
            {
                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0)
                {
                    OwningManagedThreadId = 0;
                }

                if (cSPI.cSPILog.LogIsActive && TraceWriteLocks)
                {
                    if (m_LockObject.RecursiveUpgradeCount <= 1)
                    {
                        m_LockStopwatch.Stop();
                        cSPI.cSPILog.InsertMsg($"ExitUpgradeableReadLock {LockName}-{m_LockId:n0}, LockDuration={SPIBase.FormatDuration(m_LockStopwatch.Elapsed)}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}" + Environment.NewLine + $"    m_WaitingTasks.Count={m_WaitingTasks.Count:n0}, CurrentReadCount={m_LockObject.CurrentReadCount:n0}, m_ReadEventInWaitingTasks={m_ReadEventInWaitingTasks}, m_NumActiveLocks={m_NumActiveLocks:n0}");
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg($"ExitUpgradeableReadLock {LockName}-{m_LockId:n0}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}" + Environment.NewLine + $"    m_WaitingTasks.Count={m_WaitingTasks.Count:n0}, CurrentReadCount={m_LockObject.CurrentReadCount:n0}, m_ReadEventInWaitingTasks={m_ReadEventInWaitingTasks}, m_NumActiveLocks={m_NumActiveLocks:n0}");
                    }
                }

                // Cleared before the hand-off so ReleaseNextWaitingTask no longer skips other
                // threads' entries; if it releases another upgradeable waiter, that waiter's id is
                // stored instead.
                m_UpgradeLockOwnerId = 0;
                if (m_LockObject.CurrentReadCount <= 1 || m_ReadEventInWaitingTasks)
                {
                    // This is our last read lock, so release the events
                    if (m_LockObject.RecursiveUpgradeCount == 1)
                    {
                        ReleaseNextWaitingTask();
                    }
                }

                m_LockObject.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Leaves a read lock. A hand-off needs this to be the thread's outermost read, no recorded
        /// upgradeable owner, and either at most one reader left or a queued read entry. The
        /// throttle permit is settled after the inner exit.
        /// </summary>
        public void ExitReadLock()
        {
            lock (m_LockObject)
            {
                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0)
                {
                    OwningManagedThreadId = 0;
                }

                if (cSPI.cSPILog.LogIsActive && TraceReadLocks)
                {
                    if (m_LockObject.RecursiveReadCount <= 1)
                    {
                        m_LockStopwatch.Stop();
                        cSPI.cSPILog.InsertMsg($"ExitReadLock {LockName}-{m_LockId:n0}, LockDuration={SPIBase.FormatDuration(m_LockStopwatch.Elapsed)}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}" + Environment.NewLine + $"    m_WaitingTasks.Count={m_WaitingTasks.Count:n0}, CurrentReadCount={m_LockObject.CurrentReadCount:n0}, m_ReadEventInWaitingTasks={m_ReadEventInWaitingTasks}, m_NumActiveLocks={m_NumActiveLocks:n0}");
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg($"ExitReadLock {LockName}-{m_LockId:n0}, WaitingReadCount={m_LockObject.WaitingReadCount:n0}, WaitingUpgradeCount={m_LockObject.WaitingUpgradeCount:n0}, WaitingWriteCount={m_LockObject.WaitingWriteCount:n0}" + Environment.NewLine + $"    RecursiveReadCount={m_LockObject.RecursiveReadCount:n0}, RecursiveUpgradeCount={m_LockObject.RecursiveUpgradeCount:n0}, RecursiveWriteCount={m_LockObject.RecursiveWriteCount:n0}" + Environment.NewLine + $"    m_WaitingTasks.Count={m_WaitingTasks.Count:n0}, CurrentReadCount={m_LockObject.CurrentReadCount:n0}, m_ReadEventInWaitingTasks={m_ReadEventInWaitingTasks}, m_NumActiveLocks={m_NumActiveLocks:n0}");
                    }
                }

                // With a read entry queued, any exiting reader may release the front entry. If
                // that entry is a writer, the writer then waits in the inner lock until the
                // remaining readers leave.
                if (m_LockObject.CurrentReadCount <= 1 || m_ReadEventInWaitingTasks)
                {
                    // This is our last read lock, so release the events
                    if (m_LockObject.RecursiveReadCount == 1 && m_UpgradeLockOwnerId == 0)
                    {
                        ReleaseNextWaitingTask();
                    }
                }

                m_LockObject.ExitReadLock();

                // Each exit either returns one permit or consumes one recorded skip, so permits
                // returned plus skips consumed equal the read entries made.
                if (m_NumThrottleSkips == 0)
                {
                    m_ThrottleReadLocks.Release();
                }
                else
                {
                    m_NumThrottleSkips -= 1;
                }
            }
        }

        /// <summary>
        /// Stack depth 3 points at the caller of Enter. When that frame is inside the
        /// MELRADEXReaderWriterWait wrapper, one more frame is skipped.
        /// </summary>
        private string AddCaller()
        {
            // Returns an empty string when DisplayCaller is false; otherwise returns a comma
            // followed by the frame text, which is appended to the wait log line.
            string ret;
            if (DisplayCaller)
            {
                ret = ", " + SPIBase.StackFrame(true, 3);

                if (ret.Contains("MELRADEXReaderWriterWait"))
                {
                    ret = ", " + SPIBase.StackFrame(true, 4);
                }
            }
            else
            {
                ret = "";
            }

            return ret;
        }

        #region Dispose

        private bool disposedValue;

        /// <summary>
        /// Disposes the waiting entries' events, the inner lock and the read event, and stops the
        /// stopwatch only if it is running. The flag makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Stop the stopwatch if it is running
                    if (m_LockStopwatch != null && m_LockStopwatch.IsRunning)
                    {
                        m_LockStopwatch.Stop();
                        m_LockStopwatch = null;
                    }

                    // Deal with any waiting objects
                    if (m_WaitingTasks is object)
                    {
                        lock (m_WaitingTasks)
                        {
                            // This releases them and releases objects
                            foreach (WaitTaskInfo item in new List<WaitTaskInfo>(m_WaitingTasks))
                            {
                                item.Dispose();
                            }
                        }
                    }

                    if (m_LockObject is object)
                    {
                        m_LockObject.Dispose();
                        m_LockObject = null;
                    }

                    if (m_WaitingReadEvent is object)
                    {
                        m_WaitingReadEvent.Dispose();
                        m_WaitingReadEvent = null;
                    }
                }
            }

            disposedValue = true;
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Read/Write/Upgrade Lock members

        /// <summary>
        /// These members forward straight to the inner ReaderWriterLockSlim, so they report its
        /// state and not the queue.
        /// </summary>
        public int CurrentReadCount => m_LockObject.CurrentReadCount;

        public int RecursiveReadCount => m_LockObject.RecursiveReadCount;

        public int RecursiveUpgradeCount => m_LockObject.RecursiveUpgradeCount;

        public int RecursiveWriteCount => m_LockObject.RecursiveWriteCount;

        public int WaitingReadCount => m_LockObject.WaitingReadCount;

        public int WaitingUpgradeCount => m_LockObject.WaitingUpgradeCount;

        public int WaitingWriteCount => m_LockObject.WaitingWriteCount;

        public LockRecursionPolicy RecursionPolicy => m_LockObject.RecursionPolicy;

        #endregion

        /// <summary>
        /// Scans from the front and signals at most one entry, removing it from the list; an empty
        /// list returns at once.
        /// </summary>
        private void ReleaseNextWaitingTask()
        {
            // always called from an exit that has a lock
            lock (m_WaitingTasks)
            {
                if (m_WaitingTasks.Count == 0)
                {
                    return;
                }

                // Scan the wait events
                LinkedListNode<WaitTaskInfo> waitNode = m_WaitingTasks.First;

                while (waitNode is object)
                {
                    WaitTaskInfo waitTask = waitNode.Value;

                    // Always honor upgradeable lock if active
                    if (m_UpgradeLockOwnerId != 0 && waitTask.ManagedThreadId != m_UpgradeLockOwnerId && waitTask.WaitEvent is object)
                    {
                        // Skip this one, wait for the owner to exit the lock
                        waitNode = waitNode.Next;
                        continue;
                    }

                    // Found something we can release
                    m_WaitingTasks.Remove(waitNode);
                    // Releasing the read entry frees every reader waiting on its event at once.
                    // Clearing m_ReadEventInWaitingTasks lets the next blocked reader queue a new
                    // entry.
                    if (waitTask.WaitEvent is null)
                    {
                        m_ReadEventInWaitingTasks = false;
                        m_WaitingReadEvent.Set();
                        // The released readers keep the set event. Later read entries and the
                        // writers' resets use a new one, so no reset can catch a released reader
                        // before its wait.
                        m_WaitingReadEvent = new ManualResetEvent(false);
                    }
                    else
                    {
                        if (waitTask.IsUpgradeableLock)
                        {
                            // Recorded so that, until this thread exits its upgradeable lock,
                            // writer and upgradeable entries of other threads are not released
                            // ahead of it.
                            m_UpgradeLockOwnerId = waitTask.ManagedThreadId;
                        }

                        waitTask.WaitEvent.Set();
                    }

                    // Debugging info
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        if (waitTask.WaitEvent is null)
                        {
                            cSPI.cSPILog.InsertMsg($"{nameof(ReleaseNextWaitingTask)} released task for Read, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                        }
                        else if (waitTask.IsWriteLock)
                        {
                            cSPI.cSPILog.InsertMsg($"{nameof(ReleaseNextWaitingTask)} released task for Write, ThreadId={waitTask.ManagedThreadId}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                        }
                        else
                        {
                            cSPI.cSPILog.InsertMsg($"{nameof(ReleaseNextWaitingTask)} released task for Upgradeable, ThreadId={waitTask.ManagedThreadId}, m_WaitingTasks.Count={m_WaitingTasks.Count:n0}");
                        }
                    }

                    // Stops after one release, so each Exit hands off at most one entry; a
                    // released read entry still covers all of its readers.
                    break;
                }
            }
        }
    }
}

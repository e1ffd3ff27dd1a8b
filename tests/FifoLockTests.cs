/*
 * Tests MELRADEXFifoLock's grant order by running contenders on background threads and detecting
 * that a thread has queued from the "Waiting for ..." lines the lock writes to the log file. The
 * constructor points the global SPIBase log at a fresh temp file, which ReadLog polls. A test
 * holds the lock on its own thread, starts contenders one at a time, waits until each is logged as
 * queued, then releases and compares the order recorded in a ConcurrentQueue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using LandaRia;
using Xunit;

// Every test sets the one global SPIBaseSource.cSPI, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MftDb.Tests
{
    public class FifoLockTests : IDisposable
    {
        /// <summary>
        /// Bounds the log polls and the joins, so a deadlocked lock fails the test instead of
        /// hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// GetTempFileName creates the empty file, so ReadLog can open it with FileMode.Open before
        /// the lock has logged anything.
        /// </summary>
        private readonly string m_LogPath = Path.GetTempFileName();

        public FifoLockTests()
        {
            // xUnit builds a new instance per test, so each test gets its own SPIBase and its own
            // log file.
            SPIBaseSource.cSPI = new SPIBase("MftDbTests");
            SPIBaseSource.cSPI.cSPILog.LogFilePath = m_LogPath;
        }

        public void Dispose()
        {
            File.Delete(m_LogPath);
        }

        /// <summary>
        /// Waits until the lock has logged the given line count times: that is how a test knows a
        /// thread is queued.
        /// </summary>
        private void WaitForLog(string text, int count)
        {
            // Count lets a test wait for the n-th queued thread: with three writers, the third
            // waits for three matching lines, not one.
            Assert.True(SpinWait.SpinUntil(() => ReadLog().Count(l => l.Contains(text)) >= count, Timeout), "no log line: " + text);
        }

        /// <summary>
        /// Reads the log without denying the lock's threads their writes to it.
        /// </summary>
        private string[] ReadLog()
        {
            using (StreamReader reader = new StreamReader(new FileStream(m_LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Splitting on '\n' leaves '\r' on the lines, which does not matter because
                // matching uses Contains.
                return reader.ReadToEnd().Split('\n');
            }
        }

        private static Thread Start(Action action)
        {
            // A background thread still stuck in the lock after a failed join does not keep the
            // test process alive.
            Thread t = new Thread(() => action()) { IsBackground = true };
            t.Start();
            return t;
        }

        private static void JoinAll(params Thread[] threads)
        {
            foreach (Thread t in threads)
            {
                Assert.True(t.Join(Timeout));
            }
        }

        [Fact]
        public void WaitingWritersAreGrantedInArrivalOrder()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("order");
            ConcurrentQueue<string> granted = new ConcurrentQueue<string>();
            fifo.EnterWriteLock();
            // Select is lazy and ToArray runs it in order, so each writer is started and seen
            // queued before the next starts; that fixes the arrival order A, B, C.
            Thread[] writers = new[] { "A", "B", "C" }.Select((name, i) =>
            {
                Thread t = Start(() => { fifo.EnterWriteLock(); granted.Enqueue(name); fifo.ExitWriteLock(); });
                WaitForLog("Waiting for WriteLock", i + 1);
                return t;
            }).ToArray();

            // The main thread still holds the write lock, so no writer may have got in yet.
            Assert.Empty(granted);
            fifo.ExitWriteLock();
            JoinAll(writers);
            Assert.Equal(new[] { "A", "B", "C" }, granted);
        }

        [Fact]
        public void ReadersShareTheReadLock()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("share");
            fifo.EnterReadLock();
            int countInside = 0;
            // Join makes countInside visible here; 2 means the second reader entered while the
            // first still held the lock.
            JoinAll(Start(() => { fifo.EnterReadLock(); countInside = fifo.CurrentReadCount; fifo.ExitReadLock(); }));
            fifo.ExitReadLock();
            Assert.Equal(2, countInside);
        }

        [Fact]
        public void QueuedWriterHoldsBackLaterReaders()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("writer first");
            ConcurrentQueue<string> granted = new ConcurrentQueue<string>();
            fifo.EnterReadLock();
            // The writer queues behind the read lock the main thread holds.
            Thread writer = Start(() => { fifo.EnterWriteLock(); granted.Enqueue("W"); fifo.ExitWriteLock(); });
            WaitForLog("Waiting for WriteLock", 1);
            // This reader arrives after the queued writer, so it must wait even though the lock is
            // only read-held.
            Thread reader = Start(() => { fifo.EnterReadLock(); granted.Enqueue("R"); fifo.ExitReadLock(); });
            WaitForLog("Waiting for ReadLock", 1);

            Assert.Empty(granted);
            fifo.ExitReadLock();
            JoinAll(writer, reader);
            // Expected W then R: the writer came first, so it is granted first.
            Assert.Equal(new[] { "W", "R" }, granted);
        }

        [Fact]
        public void ReleasedReaderIsNotHeldBackByAWriterQueuedAfterIt()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("late writer");
            ConcurrentQueue<string> granted = new ConcurrentQueue<string>();
            ManualResetEventSlim queued = new ManualResetEventSlim();
            Thread holder = Start(() =>
            {
                fifo.EnterWriteLock();
                queued.Wait();
                // The reader's entry is released first; queueing again right away must not undo that.
                fifo.ExitWriteLock();
                fifo.EnterWriteLock();
                granted.Enqueue("W2");
                fifo.ExitWriteLock();
            });
            // Waits until the holder owns the write lock, so the reader and writer started next
            // both queue behind it.
            Assert.True(SpinWait.SpinUntil(() => fifo.OwningManagedThreadId != 0, Timeout));
            Thread reader = Start(() => { fifo.EnterReadLock(); granted.Enqueue("R"); fifo.ExitReadLock(); });
            WaitForLog("Waiting for ReadLock", 1);
            Thread writer = Start(() => { fifo.EnterWriteLock(); granted.Enqueue("W"); fifo.ExitWriteLock(); });
            WaitForLog("Waiting for WriteLock", 1);

            queued.Set();
            JoinAll(reader, writer, holder);
            // Arrival order decides: the reader, then the writer, and the holder's second request,
            // made last, comes after both.
            Assert.Equal(new[] { "R", "W", "W2" }, granted);
        }

        [Fact]
        public void UpgradeableHolderTakesTheWriteLock()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("upgrade");
            fifo.EnterUpgradeableReadLock();
            // The same thread holding the upgradeable lock can take the write lock.
            fifo.EnterWriteLock();
            Assert.True(fifo.IsWriteLockHeld);
            fifo.ExitWriteLock();
            // Leaving the write lock returns the thread to the upgradeable lock, which it must
            // still exit itself.
            Assert.True(fifo.IsUpgradeableReadLockHeld);
            fifo.ExitUpgradeableReadLock();
            Assert.False(fifo.IsUpgradeableReadLockHeld);
        }

        [Fact]
        public void MaxReadLocksMakesTheNextReaderWait()
        {
            // The last argument caps read locks at 1, so the second reader must wait for the
            // first.
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("cap", LockRecursionPolicy.NoRecursion, false, 1);
            bool entered = false;
            fifo.EnterReadLock();
            Thread reader = Start(() => { fifo.EnterReadLock(); entered = true; fifo.ExitReadLock(); });
            WaitForLog("Waiting on MaxLocks", 1);

            Assert.False(entered);
            fifo.ExitReadLock();
            JoinAll(reader);
            Assert.True(entered);
        }

        [Fact]
        public void LockWaitDisposeExitsTheKindItEnteredOnce()
        {
            MELRADEXFifoLock fifo = new MELRADEXFifoLock("scoped");
            // Pairs each factory with a check on the lock kind it should enter.
            var kinds = new (Func<MELRADEXFifoLock, MELRADEXFifoLockWait> create, Func<bool> held)[]
            {
                (MELRADEXFifoLockWait.CreateReadLock, () => fifo.IsReadLockHeld),
                (MELRADEXFifoLockWait.CreateUpgradeableReadLock, () => fifo.IsUpgradeableReadLockHeld),
                (MELRADEXFifoLockWait.CreateWriteLock, () => fifo.IsWriteLockHeld),
            };
            foreach (var kind in kinds)
            {
                MELRADEXFifoLockWait wait = kind.create(fifo);
                Assert.True(kind.held());
                wait.Dispose();
                // A second exit of the same kind would throw SynchronizationLockException.
                wait.Dispose();
                Assert.False(kind.held());
            }
        }
    }
}

/*
 * Wraps one Enter on a MELRADEXFifoLock in a disposable object whose Dispose calls the matching
 * Exit, for use in a using block. Each factory enters the lock first and records the mode only
 * after Enter returns, so an Enter that throws leaves no object to dispose.
 */
using System;
namespace LandaRia
{
    public class MELRADEXFifoLockWait : IDisposable
    {
        // Choice of locks created by the class for Dispose
        private enum LockTypeCreated
        {
            /// <summary>
            /// Values start at 1, so the default 0 of m_LockTypeCreated matches no case and Dispose
            /// then exits nothing.
            /// </summary>
            ReadLock = 1,
            Upgradeable,
            Write
        }

        private MELRADEXFifoLock m_SPILock;
        private LockTypeCreated m_LockTypeCreated;

        /// <summary>
        /// Private, so instances come only from the factories, which also set the mode.
        /// </summary>
        private MELRADEXFifoLockWait(MELRADEXFifoLock LockObject)
        {
            m_SPILock = LockObject;
        }

        public static MELRADEXFifoLockWait CreateReadLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait WaitObject = new MELRADEXFifoLockWait(LockObject);
            LockObject.EnterReadLock();
            WaitObject.m_LockTypeCreated = LockTypeCreated.ReadLock;
            return WaitObject;
        }

        public static MELRADEXFifoLockWait CreateWriteLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait WaitObject = new MELRADEXFifoLockWait(LockObject);
            LockObject.EnterWriteLock();
            WaitObject.m_LockTypeCreated = LockTypeCreated.Write;
            return WaitObject;
        }

        public static MELRADEXFifoLockWait CreateUpgradeableReadLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait WaitObject = new MELRADEXFifoLockWait(LockObject);
            LockObject.EnterUpgradeableReadLock();
            WaitObject.m_LockTypeCreated = LockTypeCreated.Upgradeable;
            return WaitObject;
        }

        #region IDisposable Support

        private bool disposedValue;

        /// <summary>
        /// The disposedValue flag makes Dispose exit the lock at most once, even when it is called
        /// again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (m_SPILock is object)
                    {
                        // Exits exactly the mode that the factory entered.
                        switch (m_LockTypeCreated)
                        {
                            case LockTypeCreated.ReadLock:
                                {
                                    m_SPILock.ExitReadLock();
                                    break;
                                }

                            case LockTypeCreated.Upgradeable:
                                {
                                    m_SPILock.ExitUpgradeableReadLock();
                                    break;
                                }

                            case LockTypeCreated.Write:
                                {
                                    m_SPILock.ExitWriteLock();
                                    break;
                                }
                        }
                    }
                }
            }

            disposedValue = true;
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

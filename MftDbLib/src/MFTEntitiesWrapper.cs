using System;
using System.Threading;
using static SPIBaseSource;

namespace MftDbLib
{
    // Wrapper class to EntityFramework MFTEntities constructor that also maintains a count of actively
    // open contexts extant at any given time. Allows a caller to dispose of the context in an automatic
    // recycling fashion NOT as a Singleton, as is MFTDBController class. This is useful when accessing 
    // EntityFramework from a different thread than the main thread and simultaneous use of its 
    // context is not needed.

    public class MFTEntitiesWrapper : IDisposable
    {
        //--------------------------------------------------------------------------------
        private static int _NumActiveContexts = 0;
        public  static int NumActiveContexts { get { return _NumActiveContexts; } }

        private static int _MaxNumActiveContexts = 0;
        public static int  MaxNumActiveContexts { get { return _MaxNumActiveContexts; } }
        

        //--------------------------------------------------------------------------------
        private MftEntities _MFTEntities;
        public MftEntities MFTEntities { get { return _MFTEntities; } }

        private int m_RoutineIdx = -1;

        //--------------------------------------------------------------------------------
        private static int s_InstanceCount = 0;
        
        public MFTEntitiesWrapper(string ConnectionString)
        {
            // Each wrapper gets a distinct trace name from a shared counter, e.g. the third one
            // created is "MFTEntitiesWrapper.3".
            int l_InstanceNum = Interlocked.Increment(ref s_InstanceCount);
            m_RoutineIdx = cSPI.SPIEnter(string.Format("MFTEntitiesWrapper.{0}", l_InstanceNum), LandaRia.SPIBase.EnterExitTraceLevels.Standard);

            _MFTEntities = new MftEntities(ConnectionString);
            // Counted only after the context constructor returns, so a constructor that throws
            // leaves the count unchanged.
            int l_NumActive = Interlocked.Increment(ref _NumActiveContexts);

            // The maximum only ever grows; nothing here resets it. The compare and store is retried
            // until no other thread has changed the maximum in between.
            int l_Max;
            while ((l_Max = _MaxNumActiveContexts) < l_NumActive && Interlocked.CompareExchange(ref _MaxNumActiveContexts, l_NumActive, l_Max) != l_Max) { }
        }



        // Standard boilerplate to track if Dispose has been called already. (To detect redundant calls).
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // No finalizer is defined, so counts fall only on an explicit Dispose; a wrapper
                // never disposed keeps NumActiveContexts raised.
                if (disposing)
                {
                    if (_MFTEntities != null)
                    {
                        // Decremented before disposing, so the count drops even if the context's
                        // Dispose throws.
                        Interlocked.Decrement(ref _NumActiveContexts);

                        _MFTEntities.Dispose();
                        _MFTEntities = null;

                        if (cSPI.cSPILog.LogIsActive)
                        { 
                            cSPI.cSPILog.InsertMsg(string.Format("Disposed MFTEntities. NumActiveContexts={0:n0}, MaxNumActiveContexts={1:n0}", MFTEntitiesWrapper.NumActiveContexts, MFTEntitiesWrapper.MaxNumActiveContexts), true, true);
                        }
                        // Closes the trace opened by SPIEnter in the constructor.
                        cSPI.SPIExit(m_RoutineIdx);
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose ... disposing' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

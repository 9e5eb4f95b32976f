/*
 * Adapts a Mutex to IMutex, giving up ownership and then the handle on Dispose.
 */
using System;
using System.Threading;
using DaltaRen.Client.Contract;


namespace DaltaRen.Client.Threading
{
    internal class MutexWrapper : IMutex
    {
        private readonly Mutex m_mutex;


        public MutexWrapper(Mutex mutex)
        {
            this.m_mutex = mutex;
        }
        

        
        public void Dispose()
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex. Catching it lets a wrapper that was never acquired, or is disposed
                // from another thread, still reach Dispose.
                this.m_mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            this.m_mutex.Dispose();
        }


        public bool WaitOne()
        {
            return this.m_mutex.WaitOne();
        }

        public bool WaitOne(int millisecondsTimeout, bool exitContext)
        {
            return this.m_mutex.WaitOne(millisecondsTimeout, exitContext);
        }
    }
}

/*
 * Disposable mutex whose waits mirror the WaitHandle.WaitOne overloads.
 */
using System;

namespace DaltaRen.Client.Threading
{
    internal interface IMutex : IDisposable
    {
        bool WaitOne();
        bool WaitOne(int totalMillisecondsTimeoutWaiting, bool exitContextForWait);
    }
}

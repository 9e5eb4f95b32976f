/*
 * Disposable task whose delayed start can be triggered or whose pending run can be cancelled.
 */
using System;

namespace DaltaRen.Client.Threading
{
    internal interface IDelayedTask : IDisposable
    {
        void TriggerDelayedStart();
        void CancelPendingTask();
    }
}

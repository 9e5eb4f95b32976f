/*
 * Runs an action when a timer expires after the latest trigger, and each new trigger restarts the
 * countdown, so a burst of triggers collapses into one run. The timer's Elapsed event calls
 * Timeout, which invokes the action under the same lock that guards triggering, cancelling and
 * disposal, so those calls wait while the action runs.
 */
using System;
using System.Threading;
using DaltaRen.Client.Common;

namespace DaltaRen.Client.Threading
{
    internal class DelayedTask : IDelayedTask, IDisposable
    {
        private readonly Action taskAction;

        private readonly ITimer timer;

        private readonly object syncRoot;

        private bool disposed;

        /// <summary>
        /// Set when the timer fires and cleared by each trigger, so one trigger leads to at most
        /// one run of the action.
        /// </summary>
        private bool triggerPending;

        public DelayedTask(Action taskAction, int timeoutMs, ITimerFactory timerFactory)
        {
            this.taskAction = taskAction;
            this.timer = timerFactory.CreateTimer(timeoutMs);
            timer.Elapsed += Timeout;
            timer.AutoReset = false;
            syncRoot = new Object();
        }

        public void TriggerDelayedStart()
        {
            lock (syncRoot)
            {
                timer.Stop();
                timer.Start();
                triggerPending = false;
            }
        }

        /// <summary>
        /// Stops the timer but leaves triggerPending unchanged, so a later trigger still starts a
        /// fresh countdown.
        /// </summary>
        public void CancelPendingTask()
        {
            lock (syncRoot)
            {
                timer.Stop();
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                Dispose(disposing: true);
            }
        }

        private void InvokeTaskAction()
        {
            taskAction?.Invoke();
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    timer.Stop();
                    timer.Dispose();
                }

                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        private void Timeout(object sender, EventArgs e)
        {
            lock (syncRoot)
            {
                if (triggerPending)
                {
                    return;
                }

                triggerPending = true;
                InvokeTaskAction();
            }
        }
    }
}

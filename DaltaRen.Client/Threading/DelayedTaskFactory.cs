/*
 * Shared MEF factory that checks arguments and builds DelayedTask instances, all using the
 * imported timer factory.
 */
using System;
using System.ComponentModel.Composition;
using DaltaRen.Client.Common;

namespace DaltaRen.Client.Threading
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDelayedTaskFactory))]
    internal class DelayedTaskFactory : IDelayedTaskFactory
    {
        private readonly ITimerFactory timerFactory;

        [ImportingConstructor]
        public DelayedTaskFactory(ITimerFactory timerFactory)
        {
            this.timerFactory = timerFactory;
        }

        public IDelayedTask CreateDelayedTask(Action taskAction, int timeoutMs)
        {
            // A null action throws here, before any timer is created.
            if (taskAction == null)
            {
                throw new ArgumentNullException(nameof(taskAction));
            }

            // A zero or negative timeout is rejected, so a timeoutMs of 0 throws instead of
            // building a task.
            if (timeoutMs <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutMs));
            }

            return new DelayedTask(taskAction, timeoutMs, timerFactory);
        }
    }
}

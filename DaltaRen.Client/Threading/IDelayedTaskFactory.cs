/*
 * Wraps a callback into a delayed task with a delay in milliseconds.
 */
using System;

namespace DaltaRen.Client.Threading
{
    internal interface IDelayedTaskFactory
    {
        IDelayedTask CreateDelayedTask(
            Action callback,
            int delayMilliseconds);
    }
}

/*
 * Counting semaphore whose callers await tasks instead of blocking threads. Free slots are tracked
 * in count; when none remain, WaitAsync queues a completion source, and Release passes its slot
 * straight to the oldest waiter in FIFO order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaRen.Client.Threading
{
    internal class AsyncSemaphore
    {
        private readonly Queue<TaskCompletionSource<bool>> waiters = new Queue<TaskCompletionSource<bool>>();

        private static readonly Task CompletedTask;
        
        /// <summary>
        /// With count 1, the first WaitAsync drops it to 0 and returns at once, the second is
        /// queued, and Release completes that waiter while count stays 0.
        /// </summary>
        private int count;

        static AsyncSemaphore()
        {
            var source = new TaskCompletionSource<bool>();
            source.SetResult(true);
            CompletedTask = source.Task;
        }

        public AsyncSemaphore(int count = 1)
        {
            if (count < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(count));
            }

            this.count = count;
        }

        public Task WaitAsync()
        {
            lock (waiters)
            {
                if (count > 0)
                {
                    --count;
                    return CompletedTask;
                }
                else
                {
                    var waiter = new TaskCompletionSource<bool>();
                    waiters.Enqueue(waiter);
                    return waiter.Task;
                }
            }
        }

        public void Release()
        {
            TaskCompletionSource<bool> toRelease = null;
            lock (waiters)
            {
                if (waiters.Count > 0)
                {
                    toRelease = waiters.Dequeue();
                }
                else
                {
                    ++count;
                }
            }

            // Completed outside the lock so that continuations which run synchronously don't
            // execute while the lock is held.
            toRelease?.SetResult(true);
        }
    }
}

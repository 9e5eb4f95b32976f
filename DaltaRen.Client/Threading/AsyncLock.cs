/*
 * Mutual-exclusion lock that can be awaited, built on a one-slot AsyncSemaphore. Acquiring it
 * returns a Releaser whose Dispose frees the slot, so callers wrap the critical section in a using
 * block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaRen.Client.Threading
{
    internal class AsyncLock
    {
        private readonly AsyncSemaphore semaphore;

        private readonly Task<Releaser> releaserTask;

        public AsyncLock()
        {
            semaphore = new AsyncSemaphore(1);
            // An uncontended acquire returns this precompleted task, so no new task or releaser is
            // created for each lock.
            var releaser = new TaskCompletionSource<Releaser>();
            releaser.SetResult(new Releaser(this));
            releaserTask = releaser.Task;
        }

        public async Task<Releaser> LockAsync()
        {
            Task wait = this.semaphore.WaitAsync();
            if (wait.IsCompleted)
            {
                return await releaserTask.ConfigureAwait(false);
            }

            // When the slot was busy, this continuation runs once Release completes the queued
            // waiter and hands out a fresh Releaser.
            return await wait.ContinueWith(GetReleaser, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).ConfigureAwait(false);
        }

        public Releaser Lock()
        {
            LockAsync().Wait();
            return releaserTask.Result;
        }

        private Releaser GetReleaser(Task unused)
        {
            return new Releaser(this);
        }

        public struct Releaser : IDisposable
        {
            private readonly AsyncLock toRelease;

            internal Releaser(AsyncLock toRelease)
            {
                this.toRelease = toRelease;
            }

            /// <summary>
            /// Each call frees one semaphore slot, so dispose an acquired releaser only once; a
            /// default Releaser has no owner and does nothing.
            /// </summary>
            public void Dispose()
            {
                if (toRelease != null)
                {
                    toRelease.semaphore.Release();
                }
            }
        }
    }
}

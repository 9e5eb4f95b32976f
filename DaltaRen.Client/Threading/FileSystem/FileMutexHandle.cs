/*
 * Wraps one FileDistributedLock as a counted, reentrant hold. The first successful Wait or
 * WaitAsync acquires the file lock, later ones only raise a counter, and each Dispose lowers it.
 * When the counter reaches zero, Dispose raises Disposing, releases the file lock and marks the
 * handle disposed, after which it cannot wait again. An AsyncLock serializes these steps within
 * the handle.
 */
using System;
using System.Threading.Tasks;
using Medallion.Threading.FileSystem;
using DaltaRen.Client.Contract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;


namespace DaltaRen.Client.Threading.FileSystem
{
    internal class FileMutexHandle : IFileMutexHandle
    {
        public event EventHandler Disposing;
        

        private readonly AsyncLock m_lock = new AsyncLock();
        /// <summary>
        /// A new Guid per handle, used in trace output to tell handles for the same file apart.
        /// </summary>
        private readonly Guid m_id;
        private readonly string m_fileName;
        private readonly FileDistributedLock m_fileDistributedLock;

        private bool m_isDisposed;
        /// <summary>
        /// Counts successful waits not yet matched by a Dispose; it never goes below zero.
        /// </summary>
        private int m_handleCount;
        private FileDistributedLockHandle m_fileLockHandle;
        
        
        public FileMutexHandle(FileDistributedLock lockAccess, string fileName)
        {
            this.m_fileName = fileName;
            this.m_id = Guid.NewGuid();
            m_fileDistributedLock = lockAccess;
        }
        

        public Guid Id => this.m_id;
        public string FileName => this.m_fileName;


        public bool IsDisposed => this.m_isDisposed;


        private void ChangeStateToDisposed(bool state)
        {
            this.m_isDisposed = state;
        }

        private bool IsHandleAvailable()
        {
            return this.m_fileLockHandle != null;
        }


        public override string ToString()
        {
            string template = "{0}: Id={1}, FileName={2}";
            return string.Format(template, nameof(FileMutexHandle), this.Id, this.FileName);
        }


        /// <summary>
        /// Clamping at zero keeps an extra Dispose from making the count negative.
        /// </summary>
        private void DecreaseNumberOfHandles()
        {
            if (this.m_handleCount == 0)
            {
                return;
            }

            this.m_handleCount--;
        }


        public async Task<IFileMutexHandle> WaitAsync(int timeout)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(FileMutexHandle));
            }

            // Timeout is in seconds: 30 becomes a 30-second TimeSpan, while 0 becomes null and
            // passes no timeout to the file lock.
            TimeSpan? span = timeout == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(timeout);

            using (await this.m_lock.LockAsync().ConfigureAwait(true))
            {
                try
                {
                    // Only the first hold acquires the file lock; two waits leave the count at 2
                    // with one file lock held.
                    if (!this.IsHandleAvailable())
                    {
                        this.m_fileLockHandle = await this.m_fileDistributedLock.AcquireAsync(span).ConfigureAwait(true);
                    }

                    this.m_handleCount++;
                }
                catch (TimeoutException ex)
                {
                    // A timeout leaves the count unchanged and no file lock held, so the failed
                    // attempt needs no Dispose.
                    throw new LockFileException($"Lock for '{this.FileName}' can't be acquired.", ex);
                }
            }

            // Returning the handle itself lets the awaited result be disposed directly in a using
            // statement.
            return this;
        }

        public void Wait(int timeout)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(FileMutexHandle));
            }

            TimeSpan? span = timeout == 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(timeout);

            using (this.m_lock.Lock())
            {
                try
                {
                    if (!this.IsHandleAvailable())
                    {
                        this.m_fileLockHandle = m_fileDistributedLock.Acquire(span);
                    }

                    this.m_handleCount++;
                }
                catch (TimeoutException ex)
                {
                    throw new LockFileException($"Lock for '{this.FileName}' can't be acquired.", ex);
                }
            }
        }


        /// <summary>
        /// With the count at 2, the first Dispose lowers it to 1 and returns, and the second lowers
        /// it to 0 and performs the release below. A Dispose with the count already at 0 also
        /// releases.
        /// </summary>
        public void Dispose()
        {
            using (this.m_lock.Lock())
            {
                this.DecreaseNumberOfHandles();
                if (this.m_handleCount > 0)
                {
                    return;
                }


                // Disposing is raised first, while m_lock is still held, so FileMutexCreator
                // clears this flow's registration before the file lock is released.
                EventHelper.RaiseEvent(this, this.Disposing, null);

                this.m_fileLockHandle?.Dispose();
                this.m_fileLockHandle = null;


                // Marking disposed last makes later Wait or WaitAsync calls throw
                // ObjectDisposedException, so a new handle must be created for the file.
                this.ChangeStateToDisposed(true);
            }
        }
    }
}

// Stand-in for FileDistributedLock of the DistributedLock.FileSystem package, which is not served here:
// the members the DRM client calls, on DistributedLock.Core's interfaces. The lock is a file "<name>.lock" in the
// given directory whose first byte is locked (FileStream.Lock, a lock between processes) while the lock is held.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Medallion.Threading.FileSystem
{
    public sealed class FileDistributedLock : IDistributedLock
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(20);
        private readonly string _lockFileName;

        public FileDistributedLock(DirectoryInfo lockFileDirectory, string name)
        {
            Name = name;
            _lockFileName = Path.Combine(lockFileDirectory.FullName, name + ".lock");
        }

        public string Name { get; }

        public FileDistributedLockHandle Acquire(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            return TryAcquire(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken) ?? throw new TimeoutException($"Timed out after {timeout} waiting for the lock {_lockFileName}.");
        }

        public Task<FileDistributedLockHandle> AcquireAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => Acquire(timeout, cancellationToken), cancellationToken);
        }

        public FileDistributedLockHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var deadline = DateTime.UtcNow + (timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromDays(3650) : timeout);
            Directory.CreateDirectory(Path.GetDirectoryName(_lockFileName));
            while (true)
            {
                var lockFile = new FileStream(_lockFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                try
                {
                    lockFile.Lock(0, 1);
                    return new FileDistributedLockHandle(lockFile);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    lockFile.Dispose();
                    cancellationToken.WaitHandle.WaitOne(RetryInterval);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (IOException)
                {
                    lockFile.Dispose();
                    return null;
                }
            }
        }

        IDistributedSynchronizationHandle IDistributedLock.Acquire(TimeSpan? timeout, CancellationToken cancellationToken) => Acquire(timeout, cancellationToken);

        IDistributedSynchronizationHandle IDistributedLock.TryAcquire(TimeSpan timeout, CancellationToken cancellationToken) => TryAcquire(timeout, cancellationToken);

        async ValueTask<IDistributedSynchronizationHandle> IDistributedLock.AcquireAsync(TimeSpan? timeout, CancellationToken cancellationToken) => await AcquireAsync(timeout, cancellationToken).ConfigureAwait(false);

        ValueTask<IDistributedSynchronizationHandle> IDistributedLock.TryAcquireAsync(TimeSpan timeout, CancellationToken cancellationToken) => new ValueTask<IDistributedSynchronizationHandle>(Task.Run<IDistributedSynchronizationHandle>(() => TryAcquire(timeout, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// A held lock; disposing it releases the lock.
    /// </summary>
    public sealed class FileDistributedLockHandle : IDistributedSynchronizationHandle
    {
        private FileStream _lockFile;

        internal FileDistributedLockHandle(FileStream lockFile)
        {
            _lockFile = lockFile;
        }

        public CancellationToken HandleLostToken => CancellationToken.None;

        public void Dispose()
        {
            Interlocked.Exchange(ref _lockFile, null)?.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return default;
        }
    }
}

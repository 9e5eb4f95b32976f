/*
 * Hands out reentrant cross-process locks on files, built on Medallion's FileDistributedLock and
 * keyed by each file's full path. A static dictionary shared by all instances maps each path to an
 * AsyncLocal slot holding the current async flow's FileMutexHandle. A repeated request in the same
 * flow reuses that handle and only raises its hold count, while other flows create their own
 * handle and contend on the file lock itself. A handle's Disposing event clears its slot, and
 * lookups also drop handles that are already disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Medallion.Threading;
using Medallion.Threading.FileSystem;
using DaltaRen.Client.Contract;
using DaltaRen.Contract.Logging;


namespace DaltaRen.Client.Threading.FileSystem
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IFileMutexCreator))]
    internal class FileMutexCreator : IFileMutexCreator
    {
        /// <summary>
        /// Keys are added once and never removed; releasing only sets a flow's value to null. The
        /// lock statement on this dictionary guards adding and looking up keys, while each
        /// AsyncLocal value is seen only by the flow that set it and by flows started from it.
        /// </summary>
        private static readonly Dictionary<string, AsyncLocal<FileMutexHandle>> s_acquiredFileLockHandles = new Dictionary<string, AsyncLocal<FileMutexHandle>>();
        
        private readonly IPath m_path;
        private readonly ILogger m_logger;


        [ImportingConstructor]
        public FileMutexCreator(IPath path, ILoggerFactory loggerFactory)
        {
            this.m_path = path;
            this.m_logger = loggerFactory.GetLogger(typeof(FileMutexCreator));
        }
        

        /// <summary>
        /// For an existing key only the current flow's value is replaced, so a handle registered by
        /// an unrelated flow stays visible to that flow.
        /// </summary>
        private static void AddToAcquiredFileLockHandles(string key, FileMutexHandle fileLockHandle)
        {
            lock (s_acquiredFileLockHandles)
            {
                if (s_acquiredFileLockHandles.ContainsKey(key))
                {
                    s_acquiredFileLockHandles[key].Value = fileLockHandle;
                }
                else
                {
                    s_acquiredFileLockHandles.Add(key, new AsyncLocal<FileMutexHandle>() { Value = fileLockHandle });
                }
            }
        }
        

        /// <summary>
        /// The timeout is in seconds and 0 passes no timeout to the file lock, as converted in
        /// FileMutexHandle; a timed-out first acquisition throws LockFileException.
        /// </summary>
        public Task<IFileMutexHandle> AcquireAccessAsync(string file, int timeout)
        {
            file = this.GetFullFilePath(file);

            this.m_logger.TraceFormat("Try to acquire mutex for {0}", file);
            // Reuse in the same flow raises the handle's count, and the file lock is acquired only
            // if the handle does not hold it yet.
            if (this.TryGetExistingFileLockHandle(file, out FileMutexHandle existingFileLockHandle))
            {
                this.m_logger.TraceFormat("Found an non disposed mutex with id {0} for {1}", existingFileLockHandle.Id, file);
                return existingFileLockHandle.WaitAsync(timeout);
            }

            // The new handle is registered before it waits, so after a timed-out wait a retry in
            // the same flow finds it again and tries the file lock anew.
            FileMutexHandle newFileLockHandle = this.CreateFileLockHandle(file);
            this.m_logger.Trace("Waiting for lock.");

            return newFileLockHandle.WaitAsync(timeout);
        }


        /// <summary>
        /// Follows the same lookup and registration as AcquireAccessAsync but blocks the calling
        /// thread. The returned handle must be disposed once for each successful acquisition before
        /// the file lock is released.
        /// </summary>
        public IFileMutexHandle AcquireAccess(string file, int timeout)
        {
            file = this.GetFullFilePath(file);

            this.m_logger.TraceFormat("Try to acquire mutex for {0}", file);
            if (this.TryGetExistingFileLockHandle(file, out FileMutexHandle existingFileLockHandle))
            {
                this.m_logger.TraceFormat("Found an non disposed mutex with id {0} for {1}", existingFileLockHandle.Id, file);
                existingFileLockHandle.Wait(timeout);
                return existingFileLockHandle;
            }

            FileMutexHandle newFileLockHandle = this.CreateFileLockHandle(file);
            this.m_logger.Trace("Waiting for lock.");

            newFileLockHandle.Wait(timeout);
            return newFileLockHandle;
        }


        private FileMutexHandle CreateFileLockHandle(string key)
        {
            // The lock is built from the target file's directory and file name. Disposing is
            // subscribed so that releasing the last hold clears the registration.
            var fileLockHandle = new FileMutexHandle(new FileDistributedLock(new System.IO.DirectoryInfo(this.m_path.GetDirectoryName(key)), this.m_path.GetFileName(key)), key);
            fileLockHandle.Disposing += this.OnFileLockDisposing;
            this.m_logger.TraceFormat("Created new mutex with id {0} for {1}.", fileLockHandle.Id, key);

            AddToAcquiredFileLockHandles(key, fileLockHandle);

            return fileLockHandle;
        }


        /// <summary>
        /// Runs inside FileMutexHandle.Dispose when the hold count reaches zero, so it sees only
        /// the slot value of whichever flow calls Dispose.
        /// </summary>
        private void OnFileLockDisposing(object sender, EventArgs e)
        {
            FileMutexHandle disposing = (FileMutexHandle)sender;
            var key = disposing.FileName;

            this.m_logger.TraceFormat("Removing {0} from the acquired file locks.", disposing.Id);

            AsyncLocal<FileMutexHandle> acquired;
            lock (s_acquiredFileLockHandles)
            {
                if (!s_acquiredFileLockHandles.ContainsKey(key))
                {
                    return;
                }

                acquired = s_acquiredFileLockHandles[key];
            }

            // Null means this flow has no registered handle, for example when it was already
            // cleared or Dispose runs in a flow that never saw the value.
            if (acquired.Value == null)
            {
                this.m_logger.Trace("Disposable already removed.");
                return;
            }

            // FileMutexHandle does not override Equals, so this is a reference check; a different
            // handle in the slot is cleared only if it is already disposed.
            if (!acquired.Value.Equals(disposing))
            {
                this.m_logger.TraceFormat("Disposing is {0} but dictionary contains {1}.", disposing.Id, acquired.Value.Id);

                if (acquired.Value.IsDisposed)
                {
                    acquired.Value = null;
                }

                return;
            }

            acquired.Value = null;
        }


        /// <summary>
        /// The dictionary lock is held only for the lookup; the AsyncLocal value read and cleared
        /// below belongs to the current flow.
        /// </summary>
        private bool TryGetExistingFileLockHandle(string key, out FileMutexHandle existingFileLockHandle)
        {
            existingFileLockHandle = null;
            AsyncLocal<FileMutexHandle> acquired;
            bool canBeFound;
            lock (s_acquiredFileLockHandles)
            {
                canBeFound = s_acquiredFileLockHandles.TryGetValue(key, out acquired);
            }

            if ((!canBeFound) || (acquired is null))
            {
                return false;
            }

            existingFileLockHandle = acquired.Value;

            if (existingFileLockHandle is null)
            {
                return false;
            }

            // Clearing in OnFileLockDisposing reaches only the disposing flow, so a disposed
            // handle can remain in this flow's slot. It is dropped here instead of being reused,
            // because reusing it would throw ObjectDisposedException.
            if (existingFileLockHandle.IsDisposed)
            {
                this.m_logger.TraceFormat("Acquired {0} is disposed and thus removed.", key);
                existingFileLockHandle = null;
                acquired.Value = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolving to a full path gives relative and absolute spellings of one file, such as
        /// a.lck and .\a.lck, the same key and so the same handle.
        /// </summary>
        private string GetFullFilePath(string file)
        {
            return this.m_path.GetFullPath(file);
        }
    }
}

/*
 * Groups license status updates and status-track entries into one unit that is committed or rolled
 * back together. BeginTransaction opens a transaction on both the license repository and the
 * status track manager. While it is alive, UpdateLicensesStatus and AddTrack write into those
 * transactions; otherwise they write straight to the repositories. CommitAsync writes each
 * transaction that has pending changes under its own file lock, and Cancel rolls both back; either
 * one ends the transaction. A ManualResetEvent gate, closed by LockTransaction and reopened by
 * UnlockTransaction, holds back begin, commit and cancel while it is closed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Licensing
{
    internal class AssignmentManagerTransaction : IAssignmentManagerTransaction
    {
        /// <summary>
        /// True from a BeginTransaction until the next CommitAsync or Cancel completes; decides
        /// whether writes go into the transactions or directly to the repositories.
        /// </summary>
        private bool _isAlive;
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly ILicenseStatusTrackManager _statusTrackManager;
        private readonly IDrmFileLocker _drmFileLocker;
        private readonly ILogger _logger;
        private ILicenseRepositoryTransaction _licenseRepositoryTransaction;
        private ILicenseStatusTrackTransaction _statusTrackTransaction;
        /// <summary>
        /// Starts signalled, so begin, commit and cancel run at once until LockTransaction resets
        /// it.
        /// </summary>
        private readonly ManualResetEvent _mutableSection = new ManualResetEvent(true);

        internal AssignmentManagerTransaction(
            ILicenseRepositoryExtended licenseRepository,
            ILicenseStatusTrackManager statusTrackManager,
            IDrmFileLocker drmFileLocker,
            ILoggerFactory loggerFactory)
        {
            _licenseRepository = licenseRepository;
            _statusTrackManager = statusTrackManager;
            _drmFileLocker = drmFileLocker;
            _logger = loggerFactory.GetLogger(typeof(AssignmentManagerTransaction));
        }

        public bool IsAlive => _isAlive;

        private void SetIsAlive(bool value) => _isAlive = value;

        /// <summary>
        /// Closes the gate so that later BeginTransaction, CommitAsync and Cancel calls block until
        /// UnlockTransaction; calls already past their wait are not held.
        /// </summary>
        internal void LockTransaction() => _mutableSection.Reset();

        internal void UnlockTransaction() => _mutableSection.Set();

        internal void BeginTransaction()
        {
            _mutableSection.WaitOne();

            // A second begin while alive does nothing, so the open transactions and their pending
            // changes are kept.
            if (IsAlive)
            {
                _logger.Debug(@"Transaction has already been started.");
                return;
            }
            
            _logger.Debug(@"Begin transaction...");
            
            // Transaction objects left from an earlier commit or cancel are disposed before being
            // replaced.
            _licenseRepositoryTransaction?.Dispose();
            _licenseRepositoryTransaction = _licenseRepository.BeginTransaction();
            
            _statusTrackTransaction?.Dispose();
            _statusTrackTransaction = _statusTrackManager.BeginTransaction();

            SetIsAlive(true);
        }

        internal void UpdateLicensesStatus(IEnumerable<ILicense> licenses)
        {
            if (IsAlive)
            {
                _licenseRepositoryTransaction.UpdateLicenseStatus(licenses);
                return;
            }

            _licenseRepository.UpdateLicenseStatus(licenses, false);
        }

        internal void AddTrack(ILicense license, LicenseStatus oldStatus, LicenseStatus newStatus, string message)
        {
            if (IsAlive)
            {
                _statusTrackTransaction.AddTrack(license.LicenseKey, license.CustomerName, oldStatus, newStatus, message);
                return;
            }

            _statusTrackManager.AddTrack(license.LicenseKey, license.CustomerName, oldStatus, newStatus, message);
        }

        public async Task CommitAsync()
        {
            // The blocking wait runs on a thread-pool thread, so the awaiting caller is not
            // blocked while the gate is closed.
            await Task.Run(WaitOne).ConfigureAwait(false);

            // A commit after a commit or cancel, or without any begin, just returns.
            if (IsAlive == false)
            {
                _logger.Debug(@"Another thread has committed the transaction before.");
                return;
            }

            if (_licenseRepositoryTransaction.AnyPendingChanges)
            {
                _logger.Info(@"Pending changes detected in license repository => commit.");

                // Each file is locked only around its own commit and only when there is something
                // to write; the license repository is committed before the status track.
                using (await _drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
                {
                    _licenseRepositoryTransaction.Commit();
                }
            }

            if (_statusTrackTransaction.AnyPendingChanges)
            {
                _logger.Info(@"Pending changes detected in license status track repository => commit.");

                using (await _drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
                {
                    _statusTrackTransaction.Commit();
                }
            }

            // Reached only if both commits return; an exception leaves the transaction alive.
            SetIsAlive(false);
        }

        public void Cancel()
        {
            _mutableSection.WaitOne();

            // Nothing to roll back when no transaction is open.
            if (!IsAlive)
                return;

            _logger.Info(@"Performe transaction roll back.");

            _licenseRepositoryTransaction.Cancel();
            _statusTrackTransaction.Cancel();

            SetIsAlive(false);
        }

        private bool WaitOne() => _mutableSection.WaitOne();
    }
}

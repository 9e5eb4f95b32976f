/*
 * Coordinates license assignment, unassignment and release for license demands by handing each
 * request to an assign, unassign or release workflow. Every one of these operations first goes
 * through LockForeignAssignTransactionAsync, which locks the shared AssignmentManagerTransaction.
 * When that transaction is not alive, it also takes file mutexes on the license-track file and the
 * license file. The returned handle is disposed when the using block ends, which unlocks the
 * transaction and frees any mutexes. The same transaction object is passed to every workflow call.
 * Callers can start it through BeginTransaction, and while it reports IsAlive the file locks are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Device.Licensing.Workflows;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Licensing
{
    /// <summary>
    /// With a shared creation policy the container hands out one instance, so the single
    /// transaction object and its lock are shared by every importer of IAssignmentManager.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IAssignmentManager))]
    internal class AssignmentManager : IAssignmentManager
    {
        /// <summary>
        /// Created once in the constructor, this object is locked around each operation and passed
        /// to every workflow call.
        /// </summary>
        private readonly AssignmentManagerTransaction _assignmentManagerTransaction;
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly IDummyDemandCreator _dummyDemandCreator;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly IAssignmentValidator _assignmentValidator;
        private readonly IAssignWorkflow _assignWorkflow;
        private readonly IUnassignWorkflow _unassignWorkflow;
        private readonly IReleaseWorkflow _releaseWorkflow;
        private readonly ILicenseAssignmentStatusSynchronization _licenseAssignmentStatusSynchronization;
        private readonly ILogger _logger;
        private readonly IDrmFileLocker _fileLocker;

        /// <summary>
        /// licenseStatusTrackManager is used only to build the transaction. The logger comes from
        /// the factory and is keyed to this type.
        /// </summary>
        [ImportingConstructor]
        public AssignmentManager(ILicenseRepositoryExtended licenseRepository,
                                 ILicenseStatusTrackManager licenseStatusTrackManager,
                                 ILicenseHelper licenseHelper,
                                 IMaximumAssignmentChecker maximumAssignmentChecker,
                                 IDummyDemandCreator dummyDemandCreator,
                                 ILicenseFormatter licenseFormatter,
                                 IDeviceLicensingCalculator deviceLicensingCalculator,
                                 IAssignmentValidator assignmentValidator,
                                 IAssignWorkflow assignWorkflow,
                                 IUnassignWorkflow unassignWorkflow,
                                 IReleaseWorkflow releaseWorkflow,
                                 ILicenseAssignmentStatusSynchronization licenseAssignmentStatusSynchronization,
                                 ILoggerFactory loggerFactory,
                                 IDrmFileLocker fileLocker)
        {
            _licenseRepository = licenseRepository;
            _dummyDemandCreator = dummyDemandCreator;
            _licenseFormatter = licenseFormatter;
            _assignmentValidator = assignmentValidator;
            _assignWorkflow = assignWorkflow;
            _unassignWorkflow = unassignWorkflow;
            _releaseWorkflow = releaseWorkflow;
            _licenseAssignmentStatusSynchronization = licenseAssignmentStatusSynchronization;
            _fileLocker = fileLocker;
            _logger = loggerFactory.GetLogger(typeof(AssignmentManager));
            // The transaction is built here, not imported, and gets the same repository, file
            // locker and logger factory as this manager.
            _assignmentManagerTransaction = new AssignmentManagerTransaction(licenseRepository, licenseStatusTrackManager, fileLocker, loggerFactory);
        }

        /// <summary>
        /// Subscriptions are attached directly to the unassign workflow's event, so handlers
        /// receive whatever sender and arguments that workflow raises.
        /// </summary>
        public event EventHandler UnassigningBoundOrActivated
        {
            add { _unassignWorkflow.UnassigningBoundOrActivated += value; }
            remove { _unassignWorkflow.UnassigningBoundOrActivated -= value; }
        }

        /// <summary>
        /// Each call starts the one shared transaction and returns that same object; no new
        /// transaction instance is created per call.
        /// </summary>
        public IAssignmentManagerTransaction BeginTransaction()
        {
            _assignmentManagerTransaction.BeginTransaction();
            return _assignmentManagerTransaction;
        }

        /// <summary>
        /// Demands marked IsFactoryCovered are dropped before anything else. For example, with
        /// demands A (factory covered) and B, only B is logged and offered licenses. The supplied
        /// licenses are then filtered by the validator, and the rest are assigned with AutoAssign
        /// as the assignment type.
        /// </summary>
        public async Task<IDemandLicenseAssignResult[]> AutoAssignAsync(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> assignables)
        {
            // Materialising with ToArray means logging and assignment both walk the same fixed
            // set, instead of re-running the Where filter or re-enumerating the caller's sequence.
            ILicenseDemand[] licenseDemands = demands.Where(a => !a.IsFactoryCovered).ToArray();
            ILicense[] licenses = assignables.ToArray();

            _logger.Info("Auto assigning licenses to demands.");
            _logger.Debug("Attempting to auto assign for demands (Article No, Demand, Missing):");
            LogDemands(licenseDemands);
            _logger.Debug("Found licenses (Key, Customer, Article No, Points):");
            LogLicenses(licenses);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                // The licenses are filtered only after the lock is held.
                var assignableLicenses = _assignmentValidator.FilterAssignableLicenses(licenses).ToArray();

                return _assignWorkflow.AssignLicenses(licenseDemands, assignableLicenses, AssignmentType.AutoAssign, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// This overload takes no licenses. It uses the repository's free runtime licenses, which
        /// are not passed through FilterAssignableLicenses.
        /// </summary>
        public async Task<IDemandLicenseAssignResult[]> AutoAssignAsync(IEnumerable<ILicenseDemand> demands)
        {
            ILicenseDemand[] licenseDemands = demands.Where(a => !a.IsFactoryCovered).ToArray();

            _logger.Info("Auto assigning free runtime licenses to demands.");
            _logger.Debug("Attempting to auto assign for demands (Article No, Demand, Missing):");
            LogDemands(licenseDemands);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                // The free runtime licenses are read from the repository while the lock is held.
                return _assignWorkflow.AssignLicenses(licenseDemands, _licenseRepository.GetFreeRuntimeLicenses(), AssignmentType.AutoAssign, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// Unlike AutoAssignAsync, this neither drops factory-covered demands nor filters licenses
        /// through the validator. All supplied licenses go to CreateAssignResult with the
        /// UploadAssign type.
        /// </summary>
        public async Task<IDeviceLicenseAssignResult> UploadAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<ILicense> assignables)
        {
            ILicense[] licenses = assignables.ToArray();
            _logger.Info("Upload assigning licenses to license demands for device.");
            _logger.Debug("Attempting to assign for demands (Article No, Demands, Missing):");
            LogDemands(deviceLicenseDemandInfo.LicenseDemands);
            _logger.Debug("Found licenses (Key, Customer, Article No, Points):");
            LogLicenses(licenses);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                return CreateAssignResult(deviceLicenseDemandInfo, licenses, AssignmentType.UploadAssign, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// The license is checked with IsAssignableLicense before any lock is taken. On failure a
        /// DeviceLicenseAssignResult holding only the demand info and two nulls is returned
        /// straight away. Otherwise the single license is wrapped in a list and assigned with the
        /// ManualAssign type.
        /// </summary>
        public async Task<IDeviceLicenseAssignResult> ForceAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, ILicense assignable)
        {
            _logger.Info("Force license to license demand.");
            _logger.Debug("Attempting to assign for demands (Article No, Demands, Missing):");
            LogDemands(deviceLicenseDemandInfo.LicenseDemands);
            _logger.Debug("License: ");
            LogLicense(assignable);

            if (!_assignmentValidator.IsAssignableLicense(assignable))
            {
                return new DeviceLicenseAssignResult(deviceLicenseDemandInfo, null, null);
            }

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                return CreateAssignResult(deviceLicenseDemandInfo, new List<ILicense> { assignable }, AssignmentType.ManualAssign, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// The licenses are filtered first. Dummy demands are built from the filtered set, the
        /// device's real demands are smart-assigned against that same set, and the workflow merges
        /// both into one device result.
        /// </summary>
        public async Task<IDeviceLicenseAssignResult> SmartAssignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<ILicense> assignables)
        {
            ILicense[] licenses = assignables.ToArray();
            _logger.Info("Smart assign: using the matching license selection algorithm to assign licenses to demands.");
            _logger.Debug("Attempting to assign for demands (Article No, Demands, Missing):");
            LogDemands(deviceLicenseDemandInfo.LicenseDemands);
            _logger.Debug("Found licenses (Key, Customer, Article No, Points):");
            LogLicenses(licenses);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                var assignableLicenses = _assignmentValidator.FilterAssignableLicenses(licenses).ToArray();

                // Dummy demands are built from the validated licenses, not from the raw input.
                IReadOnlyCollection<ILicenseDemand> dummyDemands = _dummyDemandCreator.CreateDummyDemandsForDevice(deviceLicenseDemandInfo, assignableLicenses);
                IReadOnlyCollection<IDemandLicenseAssignResult> assignResults = _assignWorkflow.SmartAssignLicensesToDemands(deviceLicenseDemandInfo.LicenseDemands.ToArray(), assignableLicenses, _assignmentManagerTransaction);
                return _assignWorkflow.CreateDeviceLicenseAssignResult(deviceLicenseDemandInfo, assignResults, dummyDemands);
            }
        }

        /// <summary>
        /// Unlike AutoAssignAsync, factory-covered demands are kept here. The filtered license
        /// sequence is passed on as returned, without ToArray.
        /// </summary>
        public async Task<IDemandLicenseAssignResult[]> SmartAssignAsync(IEnumerable<ILicenseDemand> demands, IEnumerable<ILicense> assignables)
        {
            ILicense[] licenses = assignables.ToArray();
            ILicenseDemand[] licenseDemands = demands.ToArray();
            _logger.Info("Smart assign: using the matching license selection algorithm to assign licenses to demands.");
            _logger.Debug("Attempting to smart assign for demands (Article No, Demand, Missing):");
            LogDemands(licenseDemands);
            _logger.Debug("Found licenses (Key, Customer, Article No, Points):");
            LogLicenses(licenses);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                var assignableLicenses = _assignmentValidator.FilterAssignableLicenses(licenses);
                return _assignWorkflow.SmartAssignLicensesToDemands(licenseDemands, assignableLicenses, _assignmentManagerTransaction).ToArray();
            }
        }

        /// <summary>
        /// All three checks run while the lock is held, in this order: the license must match the
        /// demand, must be assignable, and TryAssignLicense must succeed. Each failure logs a
        /// warning and returns a result with null licenses. Success returns a one-element array
        /// holding the assigned license.
        /// </summary>
        public async Task<IDemandLicenseAssignResult> ForceAssignAsync(ILicenseDemand demand, ILicense assignable)
        {
            _logger.Info("Force license to license demand.");
            _logger.Debug("License demand: ");
            LogDemand(demand);
            _logger.Debug("License: ");
            LogLicense(assignable);

            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                if (!_assignmentValidator.IsMatchingLicense(demand, assignable))
                {
                    _logger.Warn("License doesn't match demand.");
                    return new DemandLicenseAssignResult(demand, null);
                }

                if (!_assignmentValidator.IsAssignableLicense(assignable))
                {
                    _logger.Warn("License cannot be assigned.");
                    return new DemandLicenseAssignResult(demand, null);
                }

                if (_assignWorkflow.TryAssignLicense(demand, assignable, AssignmentType.ManualAssign, _assignmentManagerTransaction))
                {
                    return new DemandLicenseAssignResult(demand, new[] { assignable });
                }

                _logger.Warn("License could not be assigned.");
                return new DemandLicenseAssignResult(demand, null);
            }
        }

        /// <summary>
        /// Takes the same lock as the assign methods, then delegates entirely to the unassign
        /// workflow with the shared transaction.
        /// </summary>
        public async Task<IDemandLicenseUnassignResult> UnassignAsync(ILicenseDemand demand, IEnumerable<ILicenseAssignment> assignment)
        {
            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                return _unassignWorkflow.Unassign(demand, assignment, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// The device-level overload returns one unassign result per demand as produced by the
        /// workflow, under the same lock.
        /// </summary>
        public async Task<IDemandLicenseUnassignResult[]> UnassignAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<ILicenseAssignment> assignments)
        {
            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                return _unassignWorkflow.Unassign(deviceLicenseDemandInfo, assignments, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// Release runs under the lock and is delegated to the release workflow with the shared
        /// transaction.
        /// </summary>
        public async Task<IDeviceLicenseUnassignResult> ReleaseAsync(IDeviceLicenseDemandInfo deviceLicenseDemandInfo)
        {
            using (await LockForeignAssignTransactionAsync().ConfigureAwait(false))
            {
                return _releaseWorkflow.Release(deviceLicenseDemandInfo, _assignmentManagerTransaction);
            }
        }

        /// <summary>
        /// Unlike the other operations, this does not call LockForeignAssignTransactionAsync, so
        /// neither the transaction lock nor any file mutex is taken here.
        /// </summary>
        public Task<bool> SynchronizeAssignmentStatusWithRepositoryAsync(IEnumerable<IDeviceLicenseDemandInfo> deviceLicenseDemandInfos, StatusSynchronizationDirection statusSynchronizationDirection)
        {
            return _licenseAssignmentStatusSynchronization.SynchronizeAsync(deviceLicenseDemandInfos, statusSynchronizationDirection);
        }

        /// <summary>
        /// The transaction is always locked first. If it is alive, the handle carries no file
        /// mutexes. Otherwise the license-track file is locked before the license file, and the
        /// handle holds both so disposal frees them.
        /// </summary>
        private async Task<NoTransactionHandle> LockForeignAssignTransactionAsync()
        {
            _assignmentManagerTransaction.LockTransaction();
            if (_assignmentManagerTransaction.IsAlive)
            {
                // With no mutex arguments, the params array is empty, so disposing this handle
                // only unlocks the transaction.
                return new NoTransactionHandle(_assignmentManagerTransaction);
            }

            IFileMutexHandle mutexHandle = await _fileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false);
            IFileMutexHandle licenseFileMutexHandle = await _fileLocker.LockLicenseFileAsync().ConfigureAwait(false);
            return new NoTransactionHandle(_assignmentManagerTransaction, mutexHandle, licenseFileMutexHandle);
        }

        /// <summary>
        /// Returned by LockForeignAssignTransactionAsync and meant to be disposed by a using block.
        /// Disposal unlocks the transaction and then disposes each file mutex in the order it was
        /// acquired: track file, then license file.
        /// </summary>
        private sealed class NoTransactionHandle : IDisposable
        {
            private readonly AssignmentManagerTransaction _transaction;
            private readonly IFileMutexHandle[] _mutexHandles;

            public NoTransactionHandle(AssignmentManagerTransaction transaction, params IFileMutexHandle[] mutexHandles)
            {
                _transaction = transaction;
                _mutexHandles = mutexHandles;
            }

            public void Dispose()
            {
                // The transaction is unlocked before the file mutexes are released.
                _transaction.UnlockTransaction();
                foreach (IFileMutexHandle fileMutexHandle in _mutexHandles)
                {
                    fileMutexHandle.Dispose();
                }
            }
        }

        /// <summary>
        /// Dummy demands are created from the candidate licenses before assignment, and ToList
        /// snapshots them. The device's real demands are then assigned with the given type and
        /// transaction. Both are combined into one device result by the workflow.
        /// </summary>
        private IDeviceLicenseAssignResult CreateAssignResult(IDeviceLicenseDemandInfo demand, IReadOnlyCollection<ILicense> assignable, AssignmentType assignmentType, AssignmentManagerTransaction transaction)
        {
            List<ILicenseDemand> deviceDemands = demand.LicenseDemands;
            List<ILicenseDemand> dummyDemands = _dummyDemandCreator.CreateDummyDemandsForDevice(demand, assignable).ToList();

            IDemandLicenseAssignResult[] assignLicenses = _assignWorkflow.AssignLicenses(deviceDemands, assignable, assignmentType, transaction);
            return _assignWorkflow.CreateDeviceLicenseAssignResult(demand, assignLicenses, dummyDemands);
        }

        /// <summary>
        /// Writes one debug line per demand through LogDemand.
        /// </summary>
        private void LogDemands(IEnumerable<ILicenseDemand> demands)
        {
            foreach (var licenseDemand in demands)
            {
                LogDemand(licenseDemand);
            }
        }

        private void LogDemand(ILicenseDemand licenseDemand)
        {
            // Each demand is logged with its required article number, demand and missing values.
            _logger.DebugFormat("Demand (articleNumber: {0}, demand: {1}, missing: {2})",
                                licenseDemand.RequiredArticleNumber,
                                licenseDemand.Demand,
                                licenseDemand.Missing);
        }

        /// <summary>
        /// Writes one debug line per license through LogLicense.
        /// </summary>
        private void LogLicenses(IEnumerable<ILicense> licenses)
        {
            foreach (var license in licenses)
            {
                LogLicense(license);
            }
        }

        private void LogLicense(ILicense license)
        {
            // The key is masked by the formatter before logging, so the full key never reaches the
            // log text.
            string licenseKey = _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            // When Points is null, "-" is logged instead. For example, Points 5 is written as "5",
            // and a missing value is written as "-".
            _logger.DebugFormat("License (key: {0}, customer: {1}, articleNumber {2}, points {3})",
                                licenseKey,
                                license.CustomerName,
                                license.ArticleNumber,
                                license.ArticleInfo.Points != null ? license.ArticleInfo.Points.ToString() : "-");
        }
    }
}

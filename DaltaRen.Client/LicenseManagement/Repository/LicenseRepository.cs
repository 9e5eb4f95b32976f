using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.LicenseManagement.Validation;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    /// <summary>
    /// The licence repository: the licences of the repository file as models, validated when loaded, kept until the
    /// file is changed by another process. Changes are written to the file entry by entry, so entries that could not
    /// be loaded stay in the file.
    /// </summary>
    [Export(typeof(ILicenseRepositoryExtended))]
    [Export(typeof(ILicenseRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseRepository : ILicenseRepositoryExtended
    {
        private readonly object _syncRoot = new object();
        private readonly List<LicenseRepositoryTransaction> _transactions = new List<LicenseRepositoryTransaction>();
        private readonly ILicenseRepositoryAccessor _accessor;
        private readonly ILicenseModelCreator _modelCreator;
        private readonly IPersistenceLicenseCreator _persistenceLicenseCreator;
        private readonly ILicenseValidator _validator;
        private readonly IDeleteLicenseWorkflow _deleteWorkflow;
        private readonly ILicenseStatusTrackManager _trackManager;
        private readonly IDeviceDataEncryptor _deviceDataEncryptor;
        private readonly IDrmFileLocker _fileLocker;
        private readonly ILicenseFormatter _formatter;
        private readonly IEnumerable<Lazy<IAddingLicensesRule>> _addingRules;
        private readonly Lazy<ILicenseStatusSynchronizer> _statusSynchronizer;
        private readonly Lazy<ILicenseRepositoryTransactionFactory> _transactionFactory;
        private readonly ILogger _logger;
        private List<LicenseModel> _licenses;

        [ImportingConstructor]
        public LicenseRepository(
            ILicenseRepositoryAccessor accessor,
            ILicenseModelCreator modelCreator,
            IPersistenceLicenseCreator persistenceLicenseCreator,
            ILicenseValidator validator,
            IDeleteLicenseWorkflow deleteWorkflow,
            ILicenseStatusTrackManager trackManager,
            IDeviceDataEncryptor deviceDataEncryptor,
            IDrmFileLocker fileLocker,
            ILicenseFormatter formatter,
            [ImportMany] IEnumerable<Lazy<IAddingLicensesRule>> addingRules,
            [ImportMany] IEnumerable<IRepositoryChangeNotification> changeNotifications,
            Lazy<ILicenseStatusSynchronizer> statusSynchronizer,
            Lazy<ILicenseRepositoryTransactionFactory> transactionFactory,
            ILoggerFactory loggerFactory)
        {
            _accessor = accessor;
            _modelCreator = modelCreator;
            _persistenceLicenseCreator = persistenceLicenseCreator;
            _validator = validator;
            _deleteWorkflow = deleteWorkflow;
            _trackManager = trackManager;
            _deviceDataEncryptor = deviceDataEncryptor;
            _fileLocker = fileLocker;
            _formatter = formatter;
            _addingRules = addingRules;
            _statusSynchronizer = statusSynchronizer;
            _transactionFactory = transactionFactory;
            _logger = loggerFactory.GetLogger(typeof(LicenseRepository));

            _accessor.RepositoryFileUpdated += OnRepositoryFileUpdatedAsync;
            _deleteWorkflow.BeforeDelete += (sender, e) => EventHelper.RaiseEvent(this, BeforeDelete, e);
            foreach (var notification in changeNotifications)
            {
                notification.AddingLicenses += (sender, e) => EventHelper.RaiseAsync(this, AddingLicenses, e);
                notification.DeletingLicenses += (sender, e) => EventHelper.RaiseAsync(this, DeletingLicenses, e);
                notification.LicensesAdded += (sender, e) => OnLicensesChanged(e.AffectedLicenses, LicensesAdded);
                notification.LicensesStatusUpdated += (sender, e) => OnLicensesChanged(e.AffectedLicenses, LicensesStatusUpdated);
                notification.LicensesDeleted += (sender, e) =>
                {
                    RemoveFromCache(e.AffectedLicenses);
                    RaiseChanged(LicensesDeleted, e.AffectedLicenses);
                };
            }
        }

        public event EventHandler<BeforeDeleteEventArgs> BeforeDelete;

        public event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        public event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        public event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;

        public event EventHandler RepositoryUpdated;

        public event AsyncEventHandler<AddExistingLicenseRequestedEventArgs> AddExistingLicenseRequested;

        public event AsyncEventHandler<AddingLicenseEventArgs> AddingLicenses;

        public event AsyncEventHandler<LicensesChangedEventArgs> DeletingLicenses;

        public event AsyncEventHandler UpdatingRepository;

        /// <summary>
        /// The licence models, loaded on first use; callers hold the lock.
        /// </summary>
        private List<LicenseModel> Cache => _licenses ?? (_licenses = LoadLicenses());

        public bool AnyPendingChanges
        {
            get
            {
                lock (_syncRoot)
                {
                    return _transactions.Any(transaction => transaction.AnyPendingChanges);
                }
            }
        }

        public IReadOnlyCollection<LicenseModel> GetAllLicenseModels()
        {
            lock (_syncRoot)
            {
                return Cache.ToList().AsReadOnly();
            }
        }

        public IReadOnlyCollection<ILicense> GetAllLicenses() => GetAllLicenseModels();

        /// <summary>
        /// The licences that are not blocked.
        /// </summary>
        public IReadOnlyCollection<ILicense> GetLicenses() => GetAllLicenseModels().Where(license => !license.IsBlocked).ToList().AsReadOnly();

        /// <summary>
        /// The runtime licences that are neither blocked nor assigned to a device.
        /// </summary>
        public IReadOnlyCollection<ILicense> GetFreeRuntimeLicenses() =>
            GetLicenses().Where(license => license.LicenseType == LicenseType.Runtime && license.DeviceId == Guid.Empty).ToList().AsReadOnly();

        public ILicenseRepositoryTransaction BeginTransaction()
        {
            var transaction = _transactionFactory.Value.CreateTransaction();
            transaction.Committing += (sender, e) =>
            {
                EndTransaction(transaction);
                UpdateLicenseStatus(e.AffectedLicenses);
            };
            transaction.Cancelling += (sender, e) =>
            {
                EndTransaction(transaction);
                RestoreFromRepositoryFile(e.AffectedLicenses);
            };
            transaction.LicenseUpdated += (sender, e) => EventHelper.RaiseEvent(this, LicensesStatusUpdated, e);
            lock (_syncRoot)
            {
                _transactions.Add(transaction);
            }
            return transaction;
        }

        public Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, bool synchronizeWithServer = true)
        {
            return AddLicensesAsync(licenseKeys, customerName, synchronizeWithServer, CancellationToken.None);
        }

        public Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, CancellationToken cancellationToken)
        {
            return AddLicensesAsync(licenseKeys, customerName, true, cancellationToken);
        }

        public async Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, bool synchronizeWithServer, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var keys = licenseKeys.Select(_formatter.GetFormattedCorrectedLicenseKey).Distinct().ToList();
            customerName = _formatter.StandardizeCustomerName(customerName);
            var errors = new List<IAddLicenseErrorDetail>();
            var addedLicenses = new List<ILicense>();

            using (await _fileLocker.LockLicenseFileAsync().ConfigureAwait(false))
            {
                var newKeys = new List<string>();
                foreach (var key in keys)
                {
                    var existingLicense = GetAllLicenseModels().FirstOrDefault(license => license.IsTheSameLicense(key));
                    if (existingLicense == null)
                    {
                        newKeys.Add(key);
                        continue;
                    }

                    var requested = new AddExistingLicenseRequestedEventArgs(existingLicense);
                    await EventHelper.RaiseAsync(this, AddExistingLicenseRequested, requested).ConfigureAwait(false);
                    if (requested.Handled)
                    {
                        addedLicenses.Add(existingLicense);
                    }
                    else
                    {
                        var error = requested.CustomizedAddLicenseError == AddLicenseError.None ? AddLicenseError.LicenseExistsInRepository : requested.CustomizedAddLicenseError;
                        errors.Add(new AddLicenseErrorDetail(key, customerName, error));
                    }
                }

                if (newKeys.Any())
                {
                    var validationResults = await _validator.ValidateLicensesAsync(newKeys, customerName, cancellationToken).ConfigureAwait(false);
                    errors.AddRange(validationResults.Where(result => !result.IsValid)
                        .Select(result => new AddLicenseErrorDetail(result.LicenseKey, customerName, result.Reason.ToAddLicenseError())));

                    var validResults = validationResults.Where(result => result.IsValid).ToList();
                    var ruleErrors = _addingRules.SelectMany(rule => rule.Value.ValidateLicenses(validResults)).ToList();
                    errors.AddRange(ruleErrors);

                    var addingLicenses = validResults
                        .Where(result => !ruleErrors.Any(error => _formatter.IsTheSameLicenseKey(error.LicenseKey, result.LicenseKey)))
                        .Select(result => new AddingLicense(_modelCreator.FromValidationResult(result)))
                        .ToList();
                    addingLicenses.ForEach(adding => adding.License.Status = LicenseStatus.Claimed);
                    await EventHelper.RaiseAsync(this, AddingLicenses, new AddingLicenseEventArgs(addingLicenses)).ConfigureAwait(false);

                    var licensesToAdd = addingLicenses.Where(adding => !adding.PreventAdding).Select(adding => adding.License).ToList();
                    if (licensesToAdd.Any())
                    {
                        Persist(licensesToAdd);
                        licensesToAdd.ForEach(license => _trackManager.AddTrack(license.LicenseKey, license.CustomerName, LicenseStatus.Created, license.Status, string.Empty));
                        UpdateCache(licensesToAdd);
                        RaiseChanged(LicensesAdded, licensesToAdd);
                    }
                    addedLicenses.AddRange(licensesToAdd);
                }
            }

            if (synchronizeWithServer && addedLicenses.Any())
            {
                await _trackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
                await _statusSynchronizer.Value.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
            }

            if (errors.Any())
            {
                throw new AddLicenseException(errors);
            }

            return addedLicenses.AsReadOnly();
        }

        public void AddLicenses(IEnumerable<ILicense> licenses)
        {
            var addingLicenses = licenses.Select(license => new AddingLicense((LicenseModel)license)).ToList();
            EventHelper.RaiseAsync(this, AddingLicenses, new AddingLicenseEventArgs(addingLicenses)).GetAwaiter().GetResult();
            var licensesToAdd = addingLicenses.Where(adding => !adding.PreventAdding).Select(adding => (ILicense)adding.License).ToList();
            Persist(licensesToAdd);
            UpdateCache(licensesToAdd);
            RaiseChanged(LicensesAdded, licensesToAdd);
        }

        public IReadOnlyCollection<ILicense> FromLicenseKeys(IEnumerable<string> licenseKeys, string customerName)
        {
            return licenseKeys.Select(licenseKey => FromLicenseKey(licenseKey, customerName)).ToList().AsReadOnly();
        }

        public ILicense FromLicenseKey(string licenseKey, string customerName)
        {
            return _modelCreator.FromLicenseKey(licenseKey, customerName);
        }

        public IReadOnlyCollection<ILicense> FromEncryptedLicenseData(byte[] encryptedLicenseData, byte[] hardwareId)
        {
            DeviceLicenseData[] deviceLicenses;
            try
            {
                deviceLicenses = _deviceDataEncryptor.Decrypt(encryptedLicenseData, hardwareId);
            }
            catch (LicenseDecryptionException exception)
            {
                throw new InvalidLicenseDataException(exception);
            }

            return deviceLicenses.Select(license => FromLicenseKey(license.LicenseKey, license.CustomerName)).ToList().AsReadOnly();
        }

        public Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool addTrack = true, bool synchronizeWithServer = true)
        {
            return DeleteLicensesAsync(licenseKeys, addTrack, synchronizeWithServer, CancellationToken.None);
        }

        public Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, CancellationToken cancellationToken)
        {
            return DeleteLicensesAsync(licenseKeys, true, true, cancellationToken);
        }

        public async Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool addTrack, bool synchronizeWithServer, CancellationToken cancellationToken)
        {
            var keys = licenseKeys.ToList();
            var licenses = GetAllLicenseModels().Where(license => keys.Any(license.IsTheSameLicense)).ToList<ILicense>();
            var errors = keys.Where(key => !licenses.Any(license => license.IsTheSameLicense(key)))
                .Select(key => (IDeleteLicenseErrorDetail)new DeleteLicenseErrorDetail(key, DeleteLicenseError.NotExist))
                .ToList();

            if (licenses.Any())
            {
                await EventHelper.RaiseAsync(this, DeletingLicenses, new LicensesChangedEventArgs(licenses)).ConfigureAwait(false);
                var results = await _deleteWorkflow.DeleteLicensesAsync(licenses, addTrack, synchronizeWithServer, cancellationToken).ConfigureAwait(false);
                errors.AddRange(results.Where(result => !result.IsDeletionSucceeded).Select(result => result.ErrorDetail));

                var deletedLicenses = results.Where(result => result.IsDeletionSucceeded).Select(result => result.License).ToList();
                if (deletedLicenses.Any())
                {
                    RemoveFromCache(deletedLicenses);
                    RaiseChanged(LicensesDeleted, deletedLicenses);
                }
            }

            if (errors.Any())
            {
                throw new DeleteLicenseException(errors);
            }
        }

        public bool CanDelete(ILicense license)
        {
            return _deleteWorkflow.CanDeleteLicense(license);
        }

        public IReadOnlyCollection<ILicenseOperationCheckResult<ILicense>> CanDelete(IEnumerable<ILicense> licenses)
        {
            return licenses.Select(license => new LicenseOperationCheckResult<ILicense>(license, CanDelete(license))).ToList().AsReadOnly();
        }

        public void UpdateLicenseStatus(IEnumerable<ILicense> licenses, bool rollbackOnException = true)
        {
            var licensesToUpdate = licenses.ToList();
            if (!licensesToUpdate.Any())
            {
                return;
            }

            try
            {
                Persist(licensesToUpdate);
            }
            catch (Exception) when (rollbackOnException)
            {
                RestoreFromRepositoryFile(licensesToUpdate);
                throw;
            }

            UpdateCache(licensesToUpdate);
            RaiseChanged(LicensesStatusUpdated, licensesToUpdate);
        }

        public Task UpdateLicenseStatusAsync(IEnumerable<ILicense> licenses, bool rollbackOnException = true)
        {
            UpdateLicenseStatus(licenses, rollbackOnException);
            return Task.CompletedTask;
        }

        private List<LicenseModel> LoadLicenses()
        {
            var models = new List<LicenseModel>();
            foreach (var license in _accessor.LoadFromRepository().Licenses)
            {
                try
                {
                    var model = _modelCreator.FromPersistenceModel(license);
                    _transactions.ForEach(transaction => transaction.ApplyTransactionalLicenseStatus(model));
                    models.Add(model);
                }
                catch (InvalidLicenseException)
                {
                    _logger.WarnFormat("The stored license {0} is not valid and is not loaded.", _formatter.GetMaskedLicenseKey(license.LicenseKey));
                }
            }

            _logger.DebugFormat("{0} license(s) loaded from the license repository.", models.Count);
            return models;
        }

        /// <summary>
        /// Writes the licences into their entries of the repository file; a remotely deactivated licence loses its entry.
        /// </summary>
        private void Persist(IReadOnlyCollection<ILicense> licenses)
        {
            var licenseInfo = _accessor.LoadFromRepository();
            licenseInfo.Licenses.RemoveAll(stored => licenses.Any(license => license.IsTheSameLicense(stored.LicenseKey)));
            licenseInfo.Licenses.AddRange(licenses.Where(license => license.Status != LicenseStatus.Deactivated).Select(_persistenceLicenseCreator.FromLicenseContractModel));
            _accessor.SaveToRepository(licenseInfo);
        }

        private void UpdateCache(IEnumerable<ILicense> licenses)
        {
            lock (_syncRoot)
            {
                foreach (var license in licenses)
                {
                    Cache.RemoveAll(model => model.IsTheSameLicense(license.LicenseKey));
                    if (license.Status != LicenseStatus.Deactivated)
                    {
                        Cache.Add((LicenseModel)license);
                    }
                }
            }
        }

        private void RemoveFromCache(IEnumerable<ILicense> licenses)
        {
            lock (_syncRoot)
            {
                foreach (var license in licenses)
                {
                    _licenses?.RemoveAll(model => model.IsTheSameLicense(license.LicenseKey));
                }
            }
        }

        /// <summary>
        /// Gives the licences back the status the repository file holds for them.
        /// </summary>
        private void RestoreFromRepositoryFile(IEnumerable<ILicense> licenses)
        {
            var stored = _accessor.LoadFromRepository().Licenses;
            foreach (var license in licenses)
            {
                var entry = stored.FirstOrDefault(storedLicense => license.IsTheSameLicense(storedLicense.LicenseKey));
                if (entry != null)
                {
                    license.Status = (LicenseStatus)entry.Status;
                    license.HardwareId = entry.HardwareId;
                    license.MacAddress = entry.MacAddress;
                    license.DeviceId = entry.DeviceId;
                    license.CanReset = entry.CanReset;
                    license.ExpirationDate = entry.ExpirationDate;
                }
            }
        }

        private void EndTransaction(LicenseRepositoryTransaction transaction)
        {
            lock (_syncRoot)
            {
                _transactions.Remove(transaction);
            }
        }

        private void OnLicensesChanged(IReadOnlyCollection<ILicense> licenses, EventHandler<LicensesChangedEventArgs> handler)
        {
            UpdateCache(licenses);
            RaiseChanged(handler, licenses);
        }

        private void RaiseChanged(EventHandler<LicensesChangedEventArgs> handler, IEnumerable<ILicense> licenses)
        {
            EventHelper.RaiseEvent(this, handler, new LicensesChangedEventArgs(licenses));
            EventHelper.RaiseEvent(this, RepositoryUpdated);
        }

        private async Task OnRepositoryFileUpdatedAsync(object sender, EventArgs e)
        {
            _logger.Debug("The license repository file was changed, reloading the licenses.");
            var licenses = LoadLicenses();
            lock (_syncRoot)
            {
                _licenses = licenses;
            }

            await EventHelper.RaiseAsync(this, UpdatingRepository, e).ConfigureAwait(false);
            EventHelper.RaiseEvent(this, RepositoryUpdated);
        }
    }
}

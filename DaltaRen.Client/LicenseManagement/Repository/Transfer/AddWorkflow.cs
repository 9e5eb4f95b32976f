namespace DaltaRen.Client.LicenseManagement.Repository.Transfer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading.Tasks;
    using DaltaRen.Client.Contract;
    using DaltaRen.Client.Contract.LicenseManagement;
    using DaltaRen.Client.Contract.LicenseManagement.Transfer;
    using DaltaRen.Client.ContractModels;
    using DaltaRen.Client.FileLock;
    using DaltaRen.Client.LicenseManagement.StatusTracking;
    using DaltaRen.Client.PersistenceModels;
    using DaltaRen.Client.Threading.FileSystem;
    using DaltaRen.Contract.Logging;
    using DaltaRen.Shared.Infrastructure.License;
    using DaltaRen.Shared.Infrastructure.ServiceContract;
    using DaltaRen.Shared.Infrastructure.Utilities.Event;
    using ContractLicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
    using TrackLicenseStatus = DaltaRen.Shared.Infrastructure.License.LicenseStatus;

    [Export(typeof(IRepositoryChangeNotification))]
    [Export(typeof(IAddWorkflow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class AddWorkflow
        : IAddWorkflow, IRepositoryChangeNotification
    {
        private readonly IDrmFileLocker drmFileLocker;
        private readonly ILicenseStatusTrackManager licenseStatusTrackManager;
        private readonly ILicenseRepositoryAccessor licenseRepositoryAccessor;
        private readonly IPersistenceLicenseCreator persistenceLicenseCreator;
        private readonly ILicenseModelCreator licenseModelCreator;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly ILogger logger;

        [ImportingConstructor]
        public AddWorkflow(
            IDrmFileLocker drmFileLocker,
            ILicenseStatusTrackManager licenseStatusTrackManager,
            ILicenseRepositoryAccessor licenseRepositoryAccessor,
            IPersistenceLicenseCreator persistenceLicenseCreator,
            ILicenseModelCreator licenseModelCreator,
            ILicenseFormatter licenseFormatter,
            ILoggerFactory logFactory)
        {
            this.drmFileLocker = drmFileLocker;
            this.licenseStatusTrackManager = licenseStatusTrackManager;
            this.licenseRepositoryAccessor = licenseRepositoryAccessor;
            this.persistenceLicenseCreator = persistenceLicenseCreator;
            this.licenseModelCreator = licenseModelCreator;
            this.licenseFormatter = licenseFormatter;
            this.logger = logFactory.GetLogger(typeof(AddWorkflow));
        }

        #region Events
        /// <summary>
        /// Occurs before licenses are added.
        /// </summary>
        public event AsyncEventHandler<AddingLicenseEventArgs> AddingLicenses;

        /// <summary>
        /// Occurs when licenses have been added successfully.
        /// </summary>
        public event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        /// <summary>
        /// Occurs before licenses are deleted.
        /// </summary>
        public event AsyncEventHandler<LicensesChangedEventArgs> DeletingLicenses;

        /// <summary>
        /// Occurs when the notification source is disposing.
        /// </summary>
        public event EventHandler Disposing;

        /// <summary>
        /// Occurs when licenses have been deleted successfully.
        /// </summary>
        public event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        /// <summary>
        /// Occurs when the status of licenses has been updated.
        /// </summary>
        public event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;
        #endregion

        /// <summary>
        /// Adds licenses to the license repository.
        /// </summary>
        /// <param name="licensesToAdd">The list of licenses to be added.</param>
        /// <returns>
        /// A task object representing the result of the operation. Contains
        /// the transfer result details of the licenses.
        /// </returns>
        public async Task<IReadOnlyCollection<LicenseTransferResultDetail<ImportLicenseError>>> AddAsync(
            List<License> licensesToAdd)
        {
            this.logger.Debug($"Add licenses method.");
            try
            {
                //// Lock the License file, to prevent access on the license repository by other processes.
                using (var lockLicenseFile = await this.drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
                {
                    //// Lock the license track file, to prevent access on the license track file repository by other processes.
                    using (var lockLicenseTrackFile = await this.drmFileLocker.LockLicenseTrackFileAsync()
                        .ConfigureAwait(false))
                    {
                        List<LicenseModel> licensesToAddModel;

                        List<LicenseTransferResultDetail<ImportLicenseError>> unprocessedLicensesDetails;

                        this.CreateLicenseModelsFromNewLicensesToAdd(licensesToAdd, out licensesToAddModel, out unprocessedLicensesDetails);

                        if (licensesToAddModel.Any())
                        {
                            //// Track the newly added licenses.
                            unprocessedLicensesDetails.AddRange(await this.TrackNewLicensesAsync(licensesToAddModel).ConfigureAwait(false));

                            //// Publish all added licenses for change notification
                            if (licensesToAddModel.Any())
                            {
                                var addingLicenses = await this.AddNewLicensesAsync(licensesToAddModel).ConfigureAwait(false);

                                var addedLicenses = this.AddLicensesToLicenseRepository(addingLicenses).ToList();

                                unprocessedLicensesDetails.AddRange(
                                    TransferResultHelper.CreateImportSuccessDetails(addedLicenses.Select(a => a.LicenseKey)));

                                EventHelper.RaiseEvent(this, this.LicensesAdded, new LicensesChangedEventArgs(addedLicenses));

                                this.logger.Debug("Start synchronization of the license status.");
                                await this.licenseStatusTrackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
                                this.logger.Debug("Synchronization of the license status finished.");
                            }
                        }

                        return unprocessedLicensesDetails;
                    }
                }
            }
            catch (LockFileException)
            {
                this.logger.Warn("Add licenses failed, because of a locked license repositories. Return unprocessed license details.");
               return TransferResultHelper.CreateImportErrorDetails(licensesToAdd, ImportLicenseError.ObtainFileLockFailed);
            }
        }

        /// <summary>
        /// Tracks the new incoming licenses.
        /// </summary>
        /// <param name="licensesToAddModel">The license models to be added in the license track file repository.</param>
        /// <returns>
        /// A task object representing the result of the operation. Contains a list of unprocessed licenses.
        /// </returns>
        private async Task<List<LicenseTransferResultDetail<ImportLicenseError>>> TrackNewLicensesAsync(
            List<LicenseModel> licensesToAddModel)
        {
            var modelKeys = licensesToAddModel.Select(a => a.LicenseKey);

            var licenseStatusTransitions = this.BuildLicenseStatusTransition(licensesToAddModel).ToList();

            this.logger.Debug("Synchronize the status of the new licenses.");

            var trackStateResult = await this.licenseStatusTrackManager
                .SynchronizeLicenseStatusAsync(licenseStatusTransitions)
                .ConfigureAwait(false);

            var licensesWithTrackError = TransferResultHelper.GetErrorLicenseKeys(modelKeys, trackStateResult, this.logger).ToList();

            licensesToAddModel.RemoveAll(a => licensesWithTrackError.Contains(a.LicenseKey));

            return licensesWithTrackError
                        .Select(a => TransferResultHelper.CreateImportErrorDetail(a, ImportLicenseError.SynchronizeStatusFailed))
                        .ToList();
        }

        /// <summary>
        /// Builds the license status transitions for synchronization with the track file.
        /// </summary>
        /// <param name="licensesToAddModel">The license models to be added in the license track file repository.</param>
        /// <returns>
        /// An enumeration of license status transitions.
        /// </returns>
        private IEnumerable<LicenseStatusTransition> BuildLicenseStatusTransition(
            List<LicenseModel> licensesToAddModel)
        {
            foreach (var license in licensesToAddModel)
            {
                this.logger.DebugFormat(
                    "Try to track status for license with id {0} and {1}.",
                    this.licenseFormatter.GetMaskedLicenseKey(license.LicenseKey),
                    license.Status);
                yield return new LicenseStatusTransition
                {
                    LicenseKey = license.LicenseKey,
                    CustomerName = license.CustomerName,
                    ChangeDate = DateTime.UtcNow,
                    HardwareId = String.Empty,
                    NewStatus = TrackLicenseStatus.Claimed,
                    PreviousStatus = TrackLicenseStatus.New
                };
            }
        }

        /// <summary>
        /// Adds all new licenses.
        /// </summary>
        /// <param name="licensesToAddModel">The license models to be added in the license track file repository.</param>
        /// <returns>
        /// A task object representing the result of the operation. Contains the licenses to be added.
        /// </returns>
        private async Task<List<AddingLicense>> AddNewLicensesAsync(List<LicenseModel> licensesToAddModel)
        {
            // Mark the new licenses as claimed.
            foreach (var licenseModel in licensesToAddModel)
            {
                licenseModel.Status = ContractLicenseStatus.Claimed;
            }

            var addingLicenses = licensesToAddModel.Select(a => new AddingLicense(a)).ToList();

            var eventArgsWithFilteredLicenses = new AddingLicenseEventArgs(addingLicenses);
            await EventHelper.RaiseAsync(this, this.AddingLicenses, eventArgsWithFilteredLicenses).ConfigureAwait(false);

            return addingLicenses;
        }

        /// <summary>
        /// Creates license models from the licenses to be added.
        /// </summary>
        /// <param name="licensesToAdd">Licenses to be converted.</param>
        /// <param name="licensesToAddModel">Licensemodels to be added to the internal license database.</param>
        /// <param name="unprocessedLicensesDetails">List of unprocessed licenses.</param>
        private void CreateLicenseModelsFromNewLicensesToAdd(
            List<License> licensesToAdd,
            out List<LicenseModel> licensesToAddModel,
            out List<LicenseTransferResultDetail<ImportLicenseError>> unprocessedLicensesDetails)
        {
            licensesToAddModel = new List<LicenseModel>();
            unprocessedLicensesDetails = new List<LicenseTransferResultDetail<ImportLicenseError>>();

            // Convert each license onto a license model.
            foreach (var licenseMetadata in licensesToAdd)
            {
                try
                {
                    var licenseModelNew = this.licenseModelCreator.FromPersistenceModel(licenseMetadata);

                    licensesToAddModel.Add(licenseModelNew);
                }
                catch (InvalidLicenseException)
                {
                    this.logger.WarnFormat("Invalid format of license {0} {1}.",
                        this.licenseFormatter.GetMaskedLicenseKey(licenseMetadata.LicenseKey),
                        licenseMetadata.CustomerName);

                    unprocessedLicensesDetails.Add(
                        TransferResultHelper.CreateImportErrorDetail(
                            licenseMetadata.LicenseKey,
                            ImportLicenseError.UnrecognizedLicense));
                }
            }
        }

        /// <summary>
        /// Adds new licenses to the license repository.
        /// </summary>
        /// <param name="licensesToAdd">List of license that schould be added.</param>
        /// <returns>The licenses of the processed entries.</returns>
        private IEnumerable<ILicense> AddLicensesToLicenseRepository(
            IReadOnlyCollection<AddingLicense> licensesToAdd)
        {
            var persistenceModels = licensesToAdd
                .Where(a => !a.PreventAdding)
                .Select(a => this.persistenceLicenseCreator.FromLicenseContractModel(a.License))
                .ToList();

                var licenseInfo = this.licenseRepositoryAccessor.LoadFromRepository();
                
                licenseInfo.Licenses.AddRange(persistenceModels);

                this.licenseRepositoryAccessor.SaveToRepository(licenseInfo);

                this.logger.DebugFormat(
                    "Successfully added {0} new license entries {1} to the license repository.",
                    persistenceModels.Count,
                    string.Join(", ", persistenceModels.Select(a => this.licenseFormatter.GetMaskedLicenseKey(a.LicenseKey))));

            // Convert License to LicenseModel to trigger notification.
            return licensesToAdd.Select(a => a.License).ToList();
        }
    }
}

/*
 * Brings locally stored license records in line with the status a DRM service reports for them.
 * SynchronizeLicenseStatusAsync takes the track-file lock and then the license-file lock, picks
 * each stored license whose status is neither Expired nor NotFound, asks the service about them,
 * and, when the response is accepted, merges each per-license result into the models. Changed
 * licenses and a "track entry added" flag are gathered in a private per-run accumulator,
 * OnLicensesStatusSynchronized. That accumulator then drives, in order, a repository write, a
 * track-manager sync and the LicensesStatusSynchronized event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Utilities.Null;
using ClientLicenseMisuse = DaltaRen.Client.Contract.LicenseManagement.LicenseMisuse;
using ServiceLicenseMisuse = DaltaRen.Shared.Infrastructure.ServiceContract.LicenseMisuse;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// Shared creation policy makes the MEF container hand the same instance to every importer, so
    /// handlers attached to LicensesStatusSynchronized by any consumer hear every run.
    /// </summary>
    [Export(typeof(ILicenseStatusSynchronizer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseStatusSynchronizer : ILicenseStatusSynchronizer
    {
        private readonly ILicenseRepositoryExtended licenseRepositoryExtended;
        private readonly IDrmLicenseService drmLicenseService;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly ILicenseStatusTrackManager licenseStatusTrackManager;
        private readonly ILicenseHelper licenseHelper;
        private readonly ILogger logger;
        private readonly IDrmFileLocker drmFileLocker;

        /// <summary>
        /// Raised only after the repository write succeeded and at least one license was changed;
        /// it runs while both file locks are still held.
        /// </summary>
        public event AsyncEventHandler LicensesStatusSynchronized;

        [ImportingConstructor]
        public LicenseStatusSynchronizer(ILicenseRepositoryExtended licenseRepositoryExtended, IDrmLicenseService drmLicenseService, ILicenseFormatter licenseFormatter, ILicenseStatusTrackManager licenseStatusTrackManager, ILicenseHelper licenseHelper, ILoggerFactory loggerFactory, IDrmFileLocker drmFileLocker)
        {
            this.licenseRepositoryExtended = licenseRepositoryExtended;
            this.drmLicenseService = drmLicenseService;
            this.licenseFormatter = licenseFormatter;
            this.licenseStatusTrackManager = licenseStatusTrackManager;
            this.licenseHelper = licenseHelper;
            logger = loggerFactory.GetLogger(typeof(LicenseStatusSynchronizer));
            this.drmFileLocker = drmFileLocker;
        }

        /// <summary>
        /// Runs the whole read, query, merge and write cycle under the two file locks. Exceptions
        /// from the service call or the repository propagate to the caller, except
        /// LockFileException from the write, which is caught below. Either way the using blocks
        /// release both locks.
        /// </summary>
        public async Task SynchronizeLicenseStatusAsync()
        {
            // Lock order is track file outside, license file inside, and both stay held until the
            // event handlers return. Keep this order if another lock path is added.
            using (await drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                using (await drmFileLocker.LockLicenseFileAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    logger.Debug("Start synchronizing license status");
                    // Expired and NotFound licenses are filtered out here, so the service is never
                    // asked about them again.
                    List<LicenseModel> licensesToSynchronize = licenseRepositoryExtended.GetAllLicenseModels().Where(HasLicenseStatusChanged).ToList();
                    if (!licensesToSynchronize.Any())
                    {
                        logger.Debug("No licenses to synchronize");
                    }
                    else
                    {
                        GetLicenseStatusResponse getLicenseStatusResponse = await GetLicenseStatusOfLicensesAsync(licensesToSynchronize).ConfigureAwait(continueOnCapturedContext: false);
                        // A rejected response ends the run without touching any model, writing
                        // anything or raising the event.
                        if (IsValidClientResponse(getLicenseStatusResponse))
                        {
                            OnLicensesStatusSynchronized onLicensesStatusSynchronized = UpdateLicenseStatus(getLicenseStatusResponse, licensesToSynchronize);
                            await synchronizationOfLicenseState(onLicensesStatusSynchronized).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public variant for License objects: it projects key, customer name and hardware id into
        /// the request. It takes no lock and changes no local state.
        /// </summary>
        public Task<GetLicenseStatusResponse> GetLicenseStatusAsync(IEnumerable<License> licenses)
        {
            return GetLicenseStatusAsync((from license in licenses
                                          select new ClientLicenseInfo
                                          {
                                              LicenseKey = license.LicenseKey,
                                              CustomerName = license.CustomerName,
                                              HardwareId = license.HardwareId
                                          }).ToArray());
        }

        /// <summary>
        /// Despite its name, this does no comparison: it returns false only for Expired and
        /// NotFound. Every other status, Blocked and Deactivated included, is re-queried on each
        /// run.
        /// </summary>
        private static bool HasLicenseStatusChanged(ILicense license)
        {
            LicenseStatus status = license.Status;
            if (status == LicenseStatus.Expired || status == LicenseStatus.NotFound)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares misuses as sorted multisets of codes, after dropping service codes of zero or
        /// below; a null on either side counts as empty. Example: local [3,1] and service [1,0,3]
        /// filter to [1,3], and both sort to [1,3], so it returns false. Service [1,2] instead
        /// replaces the model's misuses with codes 1 and 2 and queues the model.
        /// </summary>
        private static bool SetLicenseMisusesIfLicenseMisusesExist(LicenseModel licenseModel, GetLicenseStatusResult licenseStatusResult, OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            ClientLicenseMisuse[] licenseMisuses = licenseModel.Misuses ?? Array.Empty<ClientLicenseMisuse>();
            ServiceLicenseMisuse[] source = (licenseStatusResult.LicenseMisuses ?? Array.Empty<ServiceLicenseMisuse>()).Where((ServiceLicenseMisuse misuse) => misuse.MisuseCode > 0).ToArray();
            if (licenseMisuses.Select((ClientLicenseMisuse misuse) => misuse.MisuseTypeId).OrderBy((int x) => x)
                .SequenceEqual(source.Select((ServiceLicenseMisuse misuse) => misuse.MisuseCode).OrderBy((int x) => x)))
            {
                return false;
            }
            licenseModel.Misuses = source.Select((ServiceLicenseMisuse x) => new ClientLicenseMisuse(x.MisuseCode)).ToArray();
            // The same model can be queued here and again by the status and expiration updaters,
            // so the list may hold duplicates.
            onLicensesStatusSynchronized.GetLicenses().Add(licenseModel);
            return true;
        }

        /// <summary>
        /// There is no check for a missing value: whatever date the result carries,
        /// default(DateTime) included, replaces the local date when the two differ.
        /// </summary>
        private static bool SetExpirationDateOfLicenseIfExpirationDateExists(LicenseModel license, GetLicenseStatusResult licenseStatusResult, OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            DateTime expirationDate = licenseStatusResult.ExpirationDate;
            if (expirationDate == license.ExpirationDate)
            {
                return false;
            }
            license.ExpirationDate = expirationDate;
            onLicensesStatusSynchronized.GetLicenses().Add(license);
            return true;
        }

        /// <summary>
        /// Marks the license Used and clears its hardware, device and MAC binding. A locally
        /// Blocked license is left unchanged and is not queued.
        /// </summary>
        private static void UpdateLicenseToUsed(ILicense license, OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            if (license.Status == LicenseStatus.Blocked)
            {
                return;
            }
            license.Status = LicenseStatus.Used;
            license.HardwareId = string.Empty;
            license.DeviceId = Guid.Empty;
            license.MacAddress = string.Empty;
            onLicensesStatusSynchronized.GetLicenses().Add(license);
        }

        private async Task<GetLicenseStatusResponse> GetLicenseStatusAsync(ClientLicenseInfo[] clientLicenses)
        {
            GetLicenseStatusRequest request = new GetLicenseStatusRequest
            {
                ClientLicenses = clientLicenses
            };
            return await drmLicenseService.GetLicenseStatusAsync(request).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// The order matters. If the repository cannot lock the license file, the method returns
        /// before the track sync and the event, so neither reports changes that were not stored.
        /// </summary>
        private async Task synchronizationOfLicenseState(OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            bool modelsUpdated = onLicensesStatusSynchronized.GetLicenses().Any();
            if (modelsUpdated)
            {
                try
                {
                    await licenseRepositoryExtended.UpdateLicenseStatusAsync(onLicensesStatusSynchronized.GetLicenses(), rollbackOnException: false).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (LockFileException)
                {
                    logger.Warn("Tried to update license status but could not get lock on license file");
                    return;
                }
            }
            // SetTrackEntryAdded is only called right after a license is queued, so this flag
            // being set implies modelsUpdated was true and the write above succeeded.
            if (onLicensesStatusSynchronized.IsTrackEntryAdded())
            {
                await licenseStatusTrackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            if (modelsUpdated)
            {
                await EventHelper.RaiseAsync(this, LicensesStatusSynchronized, EventArgs.Empty).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Returns false early when both the mapped status and the hardware id (ordinal comparison)
        /// already match. Example: local Used with hardware "A" and service Used with hardware ""
        /// pass the check on the hardware difference, go to the Used case and get the binding
        /// cleared.
        /// </summary>
        private bool updateLicenseStatusOfLicenseIfLicenseStatusResultExists(LicenseModel license, GetLicenseStatusResult licenseStatusResult, OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            LicenseStatus licenseStatus = licenseStatusResult.LicenseStatus.ToClientLicenseStatus();
            if (licenseStatus == license.Status && string.Equals(licenseStatusResult.HardwareId, license.HardwareId, StringComparison.Ordinal))
            {
                return false;
            }
            switch (licenseStatus)
            {
                case LicenseStatus.Used:
                    UpdateLicenseToUsed(license, onLicensesStatusSynchronized);
                    return true;
                case LicenseStatus.Expired:
                    return UpdateLicenseToExpiredOrNotFoundOrNonvalid(license, onLicensesStatusSynchronized, isExpired: true);
                case LicenseStatus.NotFound:
                    return UpdateLicenseToExpiredOrNotFoundOrNonvalid(license, onLicensesStatusSynchronized, isExpired: false);
                case LicenseStatus.Blocked:
                case LicenseStatus.TimeWarpDetected:
                case LicenseStatus.CounterWarpDetected:
                // Valid is grouped with the warning states. UpdateLicenseToWarn ignores it for
                // licenses that are already Valid locally, and otherwise copies it over like
                // Blocked.
                case LicenseStatus.Valid:
                    return UpdateLicenseToWarn(license, licenseStatusResult, onLicensesStatusSynchronized, licenseStatus);
                case LicenseStatus.Deactivated:
                    return UpdateLicenseToDeactivated(license, onLicensesStatusSynchronized);
                case LicenseStatus.Invalid:
                // Invalid and Nonvalid results leave the status untouched. Misuses and expiration
                // date are still merged by the caller.
                case LicenseStatus.Nonvalid:
                    return false;
                default:
                    logger.DebugFormat("Unexpected license status {0} in updateLicenseStatusOfLicenseIfLicenseStatusResultExists()", new object[0]);
                    return false;
            }
        }

        /// <summary>
        /// Queues the license only when SetLicenseExpiredOrNotFound reports a change.
        /// </summary>
        private bool UpdateLicenseToExpiredOrNotFoundOrNonvalid(LicenseModel license, OnLicensesStatusSynchronized onLicensesStatusSynchronized, bool isExpired)
        {
            if (!SetLicenseExpiredOrNotFound(license, isExpired))
            {
                return false;
            }
            onLicensesStatusSynchronized.GetLicenses().Add(license);
            return true;
        }

        /// <summary>
        /// A Deactivated result only has an effect for a runtime license currently in a time-warp
        /// or counter-warp state. It also sets the track flag, so the track manager is synchronized
        /// after the write.
        /// </summary>
        private bool UpdateLicenseToDeactivated(ILicense license, OnLicensesStatusSynchronized onLicensesStatusSynchronized)
        {
            if (!CanLicenseBeResetManually(license))
            {
                return false;
            }
            onLicensesStatusSynchronized.GetLicenses().Add(license);
            onLicensesStatusSynchronized.SetTrackEntryAdded(entryAdded: true);
            return true;
        }

        /// <summary>
        /// Skipped for article numbers that allow multiple use and for licenses already Valid
        /// locally. Otherwise it copies the service status and hardware id and clears the device
        /// and MAC binding. Example: local Used with service Blocked and hardware "H1" becomes
        /// Blocked with HardwareId "H1".
        /// </summary>
        private bool UpdateLicenseToWarn(ILicense license, GetLicenseStatusResult licenseStatusResult, OnLicensesStatusSynchronized onLicensesStatusSynchronized, LicenseStatus newLicenseStatus)
        {
            if (licenseHelper.CanLicenseUsedMultipleTimes(license.ArticleNumber))
            {
                return false;
            }
            if (license.Status == LicenseStatus.Valid)
            {
                return false;
            }
            license.Status = newLicenseStatus;
            license.HardwareId = licenseStatusResult.HardwareId;
            license.DeviceId = Guid.Empty;
            license.MacAddress = string.Empty;
            onLicensesStatusSynchronized.GetLicenses().Add(license);
            return true;
        }

        /// <summary>
        /// True only for runtime licenses whose local status is CounterWarpDetected or
        /// TimeWarpDetected. Both the Deactivated reset and the Expired/NotFound handling rely on
        /// this test.
        /// </summary>
        private bool isValidResetLicense(ILicense license)
        {
            if (!licenseHelper.IsRuntimeLicense(license.ArticleNumber))
            {
                return false;
            }
            if (license.Status == LicenseStatus.CounterWarpDetected)
            {
                return true;
            }
            return license.Status == LicenseStatus.TimeWarpDetected;
        }

        /// <summary>
        /// Resets a warp-state runtime license to Used and allows a manual reset. It records a
        /// track entry from Deactivated to Used, keyed by license key and customer, then clears the
        /// binding.
        /// </summary>
        private bool CanLicenseBeResetManually(ILicense license)
        {
            if (!isValidResetLicense(license))
            {
                return false;
            }
            license.CanReset = true;
            license.Status = LicenseStatus.Used;
            licenseStatusTrackManager.AddTrack(license.LicenseKey, license.CustomerName, LicenseStatus.Deactivated, LicenseStatus.Used, string.Empty);
            license.HardwareId = string.Empty;
            license.DeviceId = Guid.Empty;
            license.MacAddress = string.Empty;
            return true;
        }

        /// <summary>
        /// Traces: NotFound on a warp-state runtime license sets IsBlocked, keeps its status and
        /// returns true. Expired on such a license changes nothing and returns false. On any other
        /// license the status becomes Expired or NotFound and it returns true, and NotFound also
        /// sets IsBlocked.
        /// </summary>
        private bool SetLicenseExpiredOrNotFound(LicenseModel license, bool isExpired)
        {
            bool result = false;
            if (!isExpired)
            {
                license.IsBlocked = true;
                result = true;
            }
            if (isValidResetLicense(license))
            {
                return result;
            }
            license.Status = isExpired ? LicenseStatus.Expired : LicenseStatus.NotFound;
            return true;
        }

        /// <summary>
        /// Each result is matched to the first candidate model whose key matches by
        /// IsTheSameLicense. Results with no matching model or with a non-zero result code are
        /// skipped. A fresh accumulator per run keeps earlier runs' changes from being written
        /// again.
        /// </summary>
        private OnLicensesStatusSynchronized UpdateLicenseStatus(GetLicenseStatusResponse licenseStatusResponse, IReadOnlyCollection<LicenseModel> licensesToSynchronize)
        {
            OnLicensesStatusSynchronized onLicensesStatusSynchronized = new OnLicensesStatusSynchronized();
            GetLicenseStatusResult[] results = licenseStatusResponse.Results;
            for (int i = 0; i < results.Length; i++)
            {
                GetLicenseStatusResult licenseStatusResult = results[i];
                LicenseModel licenseModel = licensesToSynchronize.FirstOrDefault((LicenseModel license) => license.IsTheSameLicense(licenseStatusResult.LicenseKey));
                if (licenseModel != null && IsValidLicenseResult(licenseStatusResult))
                {
                    // Only the masked form of the license key reaches the log.
                    logger.DebugFormat("License {0} has status {1}", licenseFormatter.GetMaskedLicenseKey(licenseStatusResult.LicenseKey), licenseStatusResult.LicenseStatus);
                    bool licenseUpdated = updateLicenseStatusOfLicenseIfLicenseStatusResultExists(licenseModel, licenseStatusResult, onLicensesStatusSynchronized);
                    // |= is used rather than || so the misuse and expiration updaters still run
                    // after an earlier one has reported a change.
                    licenseUpdated |= SetLicenseMisusesIfLicenseMisusesExist(licenseModel, licenseStatusResult, onLicensesStatusSynchronized);
                    licenseUpdated |= SetExpirationDateOfLicenseIfExpirationDateExists(licenseModel, licenseStatusResult, onLicensesStatusSynchronized);
                    logger.Debug(licenseUpdated ? "Updated license" : "No changes for license");
                }
            }
            return onLicensesStatusSynchronized;
        }

        /// <summary>
        /// A per-license result code of 0 is the only accepted value; any other code skips that
        /// license.
        /// </summary>
        private bool IsValidLicenseResult(GetLicenseStatusResult licenseResult)
        {
            int resultCode = licenseResult.ResultCode;
            if (licenseResult.ResultCode == 0)
            {
                return true;
            }
            logger.DebugFormat("Invalid resultCode received: {0}", resultCode);
            return false;
        }

        /// <summary>
        /// Rejects the response when its overall result code is non-zero or when it carries no
        /// per-license results. Both cases are logged at debug level.
        /// </summary>
        private bool IsValidClientResponse(GetLicenseStatusResponse clientResponse)
        {
            if (clientResponse.ResultCode != 0)
            {
                logger.DebugFormat("Invalid licenses found in response: Result code: {0}, Result message: {1}", clientResponse.ResultCode, clientResponse.ResultMessage);
                return false;
            }
            if (!clientResponse.Results.IsNullOrEmpty())
            {
                return true;
            }
            logger.Debug("No license status results found in response");
            return false;
        }

        /// <summary>
        /// Same projection as the public overload, applied to the repository's license models.
        /// </summary>
        private Task<GetLicenseStatusResponse> GetLicenseStatusOfLicensesAsync(IEnumerable<ILicense> licenses)
        {
            return GetLicenseStatusAsync((from license in licenses
                                          select new ClientLicenseInfo
                                          {
                                              LicenseKey = license.LicenseKey,
                                              CustomerName = license.CustomerName,
                                              HardwareId = license.HardwareId
                                          }).ToArray());
        }

        /// <summary>
        /// Per-run accumulator. The list is exposed directly so updaters can append to it, and the
        /// track flag starts false and is only ever set to true by the Deactivated path.
        /// </summary>
        private sealed class OnLicensesStatusSynchronized
        {
            private readonly List<ILicense> licenses;
            private bool trackEntryAdded;

            public OnLicensesStatusSynchronized()
            {
                licenses = new List<ILicense>();
            }

            public List<ILicense> GetLicenses()
            {
                return licenses;
            }

            public bool IsTrackEntryAdded()
            {
                return trackEntryAdded;
            }

            public void SetTrackEntryAdded(bool entryAdded)
            {
                trackEntryAdded = entryAdded;
            }
        }
    }
}

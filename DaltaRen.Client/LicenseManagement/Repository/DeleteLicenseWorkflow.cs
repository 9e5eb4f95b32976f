/*
 * Deletes a batch of licenses from the local license repository and, for anonymous licenses, can
 * also report the deletion to the DRM service. Both the license file and the license track file
 * stay locked for the whole run. Each target is pre-checked and offered to BeforeDelete
 * subscribers for a veto, then split by registration type. Personal licenses are removed from one
 * loaded LicenseInfo and saved first. Anonymous licenses are then removed from the same in-memory
 * LicenseInfo; those the service does not confirm are added back before a second save. Results
 * gather pre-check refusals, local outcomes and service outcomes, and a failed save turns earlier
 * successes into Unknown errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Composition;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    /// <summary>
    /// Shared creation gives one instance per composition container, so every importer sees the
    /// same BeforeDelete subscribers.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDeleteLicenseWorkflow))]
    internal class DeleteLicenseWorkflow : IDeleteLicenseWorkflow
    {
        #region Private fields

        private readonly ILicenseFormatter licenseFormatter;
        private readonly ILicenseHelper licenseHelper;
        private readonly ILicenseRepositoryAccessor licenseRepositoryAccessor;
        private readonly ILicenseStatusTrackManager licenseStatusTrackManager;
        private readonly IEnvironment environment;
        private readonly IDrmLicenseService drmLicenseService;
        private readonly IPersistenceLicenseCreator persistenceLicenseCreator;
        private readonly IDrmFileLocker drmFileLocker;
        private readonly IHardwareInfoDetector hardwareInfoDetector;
        private readonly ILogger logger;

        #endregion Private fields

        #region Constructor

        /// <summary>
        /// Five dependencies come from commonComponentProvider rather than being imported directly;
        /// the logger is created here, once per instance.
        /// </summary>
        [ImportingConstructor]
        public DeleteLicenseWorkflow(
            ICommonComponentProvider commonComponentProvider,
            ILicenseRepositoryAccessor licenseRepositoryAccessor,
            ILicenseStatusTrackManager licenseStatusTrackManager,
            IDrmLicenseService drmLicenseService,
            IHardwareInfoDetector hardwareInfoDetector)
        {
            licenseFormatter = commonComponentProvider.LicenseFormatter;
            licenseHelper = commonComponentProvider.LicenseHelper;
            this.licenseRepositoryAccessor = licenseRepositoryAccessor;
            this.licenseStatusTrackManager = licenseStatusTrackManager;
            environment = commonComponentProvider.Environment;
            this.drmLicenseService = drmLicenseService;
            persistenceLicenseCreator = commonComponentProvider.PersistenceLicenseCreator;
            this.drmFileLocker = commonComponentProvider.DrmFileLocker;
            this.hardwareInfoDetector = hardwareInfoDetector;
            logger = commonComponentProvider.LoggerFactory.GetLogger(typeof(DeleteLicenseWorkflow));
        }

        #endregion Constructor

        #region Public methods

        /// <summary>
        /// Raised only during DeleteLicensesAsync, once for each target that passes the static
        /// pre-check, while the file locks are held; a handler vetoes by leaving CanDelete false on
        /// the args, which yields CancelledByClient.
        /// </summary>
        public event EventHandler<BeforeDeleteEventArgs> BeforeDelete;

        /// <summary>
        /// Gives only a static answer: it neither locks files, raises BeforeDelete nor reads the
        /// repository, so a later delete can still fail. The ArticleInfo null guard matters because
        /// the shared pre-check reads ArticleInfo.Transferable without checking it.
        /// </summary>
        public bool CanDeleteLicense(ILicense target)
        {
            if (string.IsNullOrEmpty(target.ArticleNumber)
                || target.ArticleInfo == null
                || target.Status == LicenseStatus.Unknown)
            {
                return false;
            }

            DeleteLicenseResult deleteLicenseResult;
            return PreCheckWhetherLicenseCanBeDeleted(target, out deleteLicenseResult);
        }

        public Task<IReadOnlyCollection<DeleteLicenseResult>> DeleteLicensesAsync(
            IEnumerable<ILicense> targets,
            bool addTrack,
            bool shouldInformDrmService,
            CancellationToken cancellationToken)
        {
            // The outer method is not async and just returns the local function's task, so any
            // failure inside surfaces through that task.
            return DeleteLicensesAsync();

            async Task<IReadOnlyCollection<DeleteLicenseResult>> DeleteLicensesAsync()
            {
                logger.Debug("Locking license files");

                // The license file is locked before the track file, and the nested usings release
                // them in reverse order. The track lock is needed because deleting local licenses
                // can append status tracks.
                using (var fileMutexHandle = await drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
                using (var fileMutexHandleForTrack = await drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
                {
                    List<ILicense> invalidLicenseList;
                    // results starts with the pre-check refusals, and invalidLicenseList receives
                    // the targets that passed.
                    var results = PreCheckAllLicenseStatus(targets, out invalidLicenseList);

                    // Anonymous licenses take the service path and Personal licenses take the
                    // local path; a target with any other registration type passes the checks but
                    // gets no result at all.
                    var licensesToBeDeletedFromDrmService = FilterDrmServiceLicenses(invalidLicenseList);
                    var licensesToBeDeletedFromLocalType = FilterLocalLicenses(invalidLicenseList);

                    // This single LicenseInfo is mutated and saved by the local step and then by
                    // the service step, so the second save also carries the local removals.
                    var licenseInfo = licenseRepositoryAccessor.LoadFromRepository();

                    logger.Debug("Start processing deletion of local licenses");
                    // addTrack decides whether status tracks are written for local removals; the
                    // service path never writes them.
                    results.AddRange(RemoveFromLicenseInfo(licenseInfo, licensesToBeDeletedFromLocalType, addTrack));
                    logger.Debug("End processing deletion of local licenses");

                    logger.Debug("Begin process deletion of licenses from service");
                    results.AddRange(await ProcessDeleteLicensesFromDrmServiceAsync(licenseInfo, licensesToBeDeletedFromDrmService, shouldInformDrmService, cancellationToken).ConfigureAwait(false));
                    logger.Debug("End process deletion of licenses from service");

                    return results.AsReadOnly();
                }
            }
        }

        #endregion Public methods

        #region Private methods

        private static IList<ILicense> FilterLocalLicenses(List<ILicense> licenses)
        {
            return licenses.Where(target => target.RegistrationType == LicenseRegistrationType.Personal).ToList();
        }

        private static IList<ILicense> FilterDrmServiceLicenses(IEnumerable<ILicense> licenses)
        {
            return licenses.Where(target => target.RegistrationType == LicenseRegistrationType.Anonymous).ToList();
        }

        /// <summary>
        /// Maps a service result code to a result, for example 3 gives NotExist and 1 gives
        /// CannotDeactivate. Zero alone means success, and any unlisted code is treated the same as
        /// 2, ServiceException.
        /// </summary>
        private static DeleteLicenseResult ConstructDeleteLicenseResult(ILicense license, int resultCode)
        {
            switch (resultCode)
            {
                case 0:
                    return new DeleteLicenseResult(license);
                case DrmServiceErrorCode.ClientTrackAccessDenied:
                    return new DeleteLicenseResult(license, new DeleteLicenseErrorDetail(license.LicenseKey, DeleteLicenseError.IntegratorIsNotAllowedToDeleteLicense));
                case 3:
                    return new DeleteLicenseResult(license, new DeleteLicenseErrorDetail(license.LicenseKey, DeleteLicenseError.NotExist));
                case 1:
                    return new DeleteLicenseResult(license, new DeleteLicenseErrorDetail(license.LicenseKey, DeleteLicenseError.CannotDeactivate));
                case 2:
                    return new DeleteLicenseResult(license, new DeleteLicenseErrorDetail(license.LicenseKey, DeleteLicenseError.ServiceException));
                default:
                    return new DeleteLicenseResult(license, new DeleteLicenseErrorDetail(license.LicenseKey, DeleteLicenseError.ServiceException));
            }
        }

        /// <summary>
        /// Here IsDeletionSucceeded means only that the pre-check passed; nothing has been deleted
        /// yet.
        /// </summary>
        private List<DeleteLicenseResult> PreCheckAllLicenseStatus(IEnumerable<ILicense> targetList, out List<ILicense> invalidLicenseList)
        {
            var results = new List<DeleteLicenseResult>();
            invalidLicenseList = new List<ILicense>();

            foreach (var target in targetList)
            {
                var result = PreCheckLicenseStatus(target);

                if (!result.IsDeletionSucceeded)
                {
                    results.Add(result);
                }
                else
                {
                    invalidLicenseList.Add(target);
                }
            }

            return results;
        }

        /// <summary>
        /// The static checks run before the event, so subscribers are only asked about licenses
        /// that could otherwise be deleted.
        /// </summary>
        private DeleteLicenseResult PreCheckLicenseStatus(ILicense target)
        {
            DeleteLicenseResult deleteLicenseResult;
            if (!PreCheckWhetherLicenseCanBeDeleted(target, out deleteLicenseResult))
            {
                return deleteLicenseResult;
            }

            var earg = new BeforeDeleteEventArgs(target);
            EventHelper.RaiseEvent(this, BeforeDelete, earg);
            if (!earg.CanDelete)
            {
                return new DeleteLicenseResult(target, new DeleteLicenseErrorDetail(target.LicenseKey, DeleteLicenseError.CancelledByClient));
            }

            return new DeleteLicenseResult(target);
        }

        /// <summary>
        /// Two rules. A license that is not an evaluation extension and whose
        /// ArticleInfo.Transferable is false gives NotTransferable. A runtime or time-limited
        /// license whose status is Suspended, Invalid or UsageRightsExpired gives InUse. On success
        /// the out result is null.
        /// </summary>
        private bool PreCheckWhetherLicenseCanBeDeleted(ILicense target, out DeleteLicenseResult deleteLicenseResult)
        {
            if (!licenseHelper.IsEvaluationExtensionLicense(target.ArticleNumber) && target.ArticleInfo.Transferable == false)
            {
                deleteLicenseResult = new DeleteLicenseResult(target, new DeleteLicenseErrorDetail(target.LicenseKey, DeleteLicenseError.NotTransferable));
                return false;
            }

            if (licenseHelper.IsRuntimeLicense(target.ArticleNumber) || licenseHelper.IsTimeLimitedLicense(target.ArticleNumber))
            {
                if (target.Status == LicenseStatus.Suspended ||
                    target.Status == LicenseStatus.Invalid ||
                    target.Status == LicenseStatus.UsageRightsExpired)
                {
                    deleteLicenseResult = new DeleteLicenseResult(target, new DeleteLicenseErrorDetail(target.LicenseKey, DeleteLicenseError.InUse));
                    return false;
                }
            }

            deleteLicenseResult = null;
            return true;
        }

        /// <summary>
        /// Removes the anonymous licenses from the in-memory LicenseInfo and, if asked, reports
        /// them to the service, then saves the repository.
        /// </summary>
        private async Task<List<DeleteLicenseResult>> ProcessDeleteLicensesFromDrmServiceAsync(LicenseInfo licenseInfo, IList<ILicense> licensesToBeDeletedFromDrmService, bool shouldInformDrmService, CancellationToken cancellationToken)
        {
            logger.Debug("Log the status change as Deletion_Pending");

            // An empty list returns before any online check, so no agreement is requested.
            if (!licensesToBeDeletedFromDrmService.Any())
            {
                return new List<DeleteLicenseResult>();
            }

            if (shouldInformDrmService)
            {
                // Online access counts as available if the environment can already reach the
                // service or the agreement request for DeleteAnonymousLicense succeeds.
                var isPackageWithinWindow = environment.CanContactOnlineService || environment.RequestOnlineOperationAgreement(OnlineOperation.DeleteAnonymousLicense);

                if (!isPackageWithinWindow)
                {
                    logger.Debug("Package isn't within Intranet or Internet range");
                    // Every license gets NoInternet and LicenseInfo is left untouched, although
                    // the earlier local save has already happened.
                    return licensesToBeDeletedFromDrmService
                           .Select(l => new DeleteLicenseResult(l, new DeleteLicenseErrorDetail(l.LicenseKey,
                               DeleteLicenseError.NoInternet)))
                           .ToList();
                }
            }

            logger.Debug("Package is within Intranet or Internet range");

            // Removal happens in memory without status tracks; licenses missing from LicenseInfo
            // get NotExist here.
            var results = licensesToBeDeletedFromDrmService.Select(l => RemoveFromLicenseInfo(licenseInfo, l, false)).ToList();

            if (!shouldInformDrmService)
            {
                return RemoveFromLicenseInfo(licenseInfo, results);
            }

            // Licenses already missing (NotExist) are kept as failures and are not sent to the
            // service.
            var failedResults = results.Where(r => !r.IsDeletionSucceeded);
            var removedLicenses = results.Where(r => r.IsDeletionSucceeded).Select(r => r.License).ToList();

            logger.Debug("Call drm service");

            // Licenses are already out of LicenseInfo but not yet saved, so if this call throws,
            // this step saves nothing.
            var response = await NotifyDrmService(removedLicenses, cancellationToken).ConfigureAwait(false);

            // Licenses the service does not confirm are added back to LicenseInfo, so the
            // following save keeps them.
            var deleteResult = CheckDrmOperationResult(removedLicenses, licenseInfo, response);

            logger.Debug("Saving licenseInfo to repository");

            var savedResults = RemoveFromLicenseInfo(licenseInfo, deleteResult);

            // Failures come first, followed by the service outcomes.
            return failedResults.Concat(savedResults).ToList();
        }

        /// <summary>
        /// All licenses go to the service in one request, one Deletion_Pending transition each.
        /// </summary>
        private Task<SynchronizeLicenseStatusResponse> NotifyDrmService(IList<ILicense> licensesToBeDeletedFromDrmService, CancellationToken cancellationToken)
        {
            var transitionStatusRequest = licensesToBeDeletedFromDrmService.Select(BuildDeletionPendingTransition).ToList();

            return drmLicenseService.SynchronizeLicenseStatusAsync(transitionStatusRequest, cancellationToken);
        }

        private List<DeleteLicenseResult> CheckDrmOperationResult(IList<ILicense> licensesToBeDeletedFromDrmService, LicenseInfo licenseInfo, SynchronizeLicenseStatusResponse response)
        {
            // A non-zero overall code re-adds every license and gives each the same mapped error;
            // for example, overall code 2 makes all of them ServiceException.
            if (response.ResultCode != 0)
            {
                logger.WarnFormat("DrmService returns result code: {0}. Delete licenses anyway.", response.ResultCode);
                licenseInfo.Licenses.AddRange(licensesToBeDeletedFromDrmService.Select(license => persistenceLicenseCreator.FromLicenseContractModel(license)));
                return licensesToBeDeletedFromDrmService.Select(license => ConstructDeleteLicenseResult(license, response.ResultCode)).ToList();
            }

            var results = new List<DeleteLicenseResult>();
            foreach (var license in licensesToBeDeletedFromDrmService)
            {
                var maskedLicenseKey = licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
                // Matching uses IsTheSameLicense on the key echoed in each returned transition;
                // the first match wins.
                var resultFromService = response.Results.FirstOrDefault(item => license.IsTheSameLicense(item.StatusTransition.LicenseKey));
                if (resultFromService == null)
                {
                    logger.WarnFormat("Can't find the license {0} from response", maskedLicenseKey);
                    licenseInfo.Licenses.Add(persistenceLicenseCreator.FromLicenseContractModel(license));
                    // A license absent from the response is re-added to LicenseInfo but gets no
                    // result entry at all.
                    continue;
                }

                if (resultFromService.ResultCode != 0)
                {
                    logger.WarnFormat("Call drm service returns result code {1} for license {0}. Delete license anyway.", maskedLicenseKey, resultFromService.ResultCode);
                    // A non-zero per-license code re-adds that license, and the code is still
                    // mapped into its error result below.
                    licenseInfo.Licenses.Add(persistenceLicenseCreator.FromLicenseContractModel(license));
                }

                var result = ConstructDeleteLicenseResult(license, resultFromService.ResultCode);

                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// Maps each license on its own, then saves once for the whole batch.
        /// </summary>
        private List<DeleteLicenseResult> RemoveFromLicenseInfo(LicenseInfo licenseInfo, IList<ILicense> licensesToBeDeleted, bool useDeletionPendingStatus)
        {
            var results = licensesToBeDeleted.Select(l => RemoveFromLicenseInfo(licenseInfo, l, useDeletionPendingStatus)).ToList();

            return RemoveFromLicenseInfo(licenseInfo, results);
        }

        /// <summary>
        /// On LicenseRepositoryIoException every result that had succeeded becomes Unknown, and
        /// failures are then listed first. Other exceptions propagate. LicenseInfo keeps its
        /// in-memory removals either way.
        /// </summary>
        private List<DeleteLicenseResult> RemoveFromLicenseInfo(LicenseInfo licenseInfo, List<DeleteLicenseResult> results)
        {
            try
            {
                licenseRepositoryAccessor.SaveToRepository(licenseInfo);

                return results;
            }
            catch (LicenseRepositoryIoException exception)
            {
                logger.WarnFormat("Error occurred when removing invalid license from repository. Exception: {0}", exception.Message);

                var alreadyFailedResults = results.Where(r => !r.IsDeletionSucceeded);
                var notSavedResults = results.Where(r => r.IsDeletionSucceeded).Select(r => new DeleteLicenseResult(r.License, new DeleteLicenseErrorDetail(r.License.LicenseKey, DeleteLicenseError.Unknown)));

                return alreadyFailedResults.Concat(notSavedResults).ToList();
            }
        }

        /// <summary>
        /// A Disabled license gets two tracks, Disabled to Deletion_Pending and then
        /// Deletion_Pending to Active. Any other license gets a single track that passes only
        /// Active. A track write failure is logged and swallowed, so the removal still counts as a
        /// success.
        /// </summary>
        private void AddDeletionPendingStatus(PersistenceModels.License license)
        {
            try
            {
                var hardwareId = GetHardwareId((LicenseStatus)license.Status, license.HardwareId);

                if (license.Status == (int)LicenseStatus.Disabled)
                {
                    licenseStatusTrackManager.AddTrack(license, (LicenseStatus)license.Status, LicenseStatus.Deletion_Pending, hardwareId);
                    licenseStatusTrackManager.AddTrack(license, LicenseStatus.Deletion_Pending, LicenseStatus.Active, hardwareId);
                }
                else
                {
                    licenseStatusTrackManager.AddTrack(license, LicenseStatus.Active, hardwareId);
                }
            }
            catch (LicenseStatusTrackIoException)
            {
                logger.WarnFormat("The license status transaction of license {0} cannot be added", licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
            }
        }

        /// <summary>
        /// Disabled licenses always report an empty hardware id. Otherwise the id is empty when the
        /// license has none, and when it has one the current machine's detected id is used instead
        /// of the stored value.
        /// </summary>
        private string GetHardwareId(LicenseStatus status, string licenseHardwareId)
        {
            if (status == LicenseStatus.Disabled)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(licenseHardwareId) ? string.Empty : hardwareInfoDetector.HardwareId;
        }

        private DeleteLicenseResult RemoveFromLicenseInfo(LicenseInfo targetInfo, ILicense targetLicense, bool shouldLog)
        {
            // Only the first matching entry is removed, so any duplicate key stays in LicenseInfo.
            var licenseModel = targetInfo.Licenses.FirstOrDefault(item => targetLicense.IsTheSameLicense(item.LicenseKey));

            if (licenseModel == null)
            {
                return new DeleteLicenseResult(targetLicense, new DeleteLicenseErrorDetail(targetLicense.LicenseKey, DeleteLicenseError.NotExist));
            }

            targetInfo.Licenses.Remove(licenseModel);

            if (shouldLog)
            {
                // The track is written before the repository is saved, so it remains even if that
                // save later fails.
                AddDeletionPendingStatus(licenseModel);
            }

            return new DeleteLicenseResult(targetLicense);
        }

        /// <summary>
        /// Builds the transition sent to the service, stamped with the current UTC time. An Unknown
        /// status is reported as Deletion_Pending for the previous status; any other status is cast
        /// across directly.
        /// </summary>
        private Shared.Infrastructure.ServiceContract.LicenseStatusTransition BuildDeletionPendingTransition(ILicense license)
        {
            var hardwareId = GetHardwareId(license.Status, license.HardwareId);

            return new Shared.Infrastructure.ServiceContract.LicenseStatusTransition
            {
                LicenseKey = license.LicenseKey,
                ChangeDate = DateTime.UtcNow,
                HardwareId = hardwareId,
                NewStatus = Shared.Infrastructure.License.LicenseStatus.Deletion_Pending,
                PreviousStatus = license.Status == LicenseStatus.Unknown ? Shared.Infrastructure.License.LicenseStatus.Deletion_Pending : (Shared.Infrastructure.License.LicenseStatus?)license.Status
            };
        }

        #endregion Private methods
    }
}

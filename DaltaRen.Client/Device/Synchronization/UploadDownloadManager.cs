/*
 * Applies license changes to a physical device and reads its license state back, as a single
 * MEF-exported service. Both public methods build a device operation wrapper for the device id and
 * refresh it from the device. The wrapper's DeviceLicensingInfo and DeviceSideLicenses are the
 * state that every later step reads. A download then removes licenses, moves them between storage
 * locations and assigns new ones, in that order. Each phase runs through ReTryLogicAsync, which
 * pairs a device write with a verification that re-reads the device and with a recovery action,
 * and afterwards reports the outcome per storage to the license status updater.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Device.Communication;
using DaltaRen.Client.Extensions;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Shared creation policy gives one instance per container, so this class keeps no per-device
    /// state in fields; all device state travels in the wrapper passed between methods.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IUploadDownloadManager))]
    internal class UploadDownloadManager : IUploadDownloadManager
    {
        private readonly IDeviceOperationWrapperFactory deviceOperationWrapperFactory;
        private readonly ILicenseStatusUpdater licenseStatusUpdater;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly ILogger logger;
        private readonly ILicenseHelper licenseHelper;
        /// <summary>
        /// Every Contains, Intersect and Equals check in this class uses this comparer, so licenses
        /// match by normalized key and not by object identity.
        /// </summary>
        private readonly IEqualityComparer<ILicense> licenseComparer = UploadDownloadManager.LicenseComparer.CreateInstance();

        [ImportingConstructor]
        public UploadDownloadManager(
            IDeviceOperationWrapperFactory deviceOperationWrapperFactory,
            ILoggerFactory loggerFactory,
            ILicenseStatusUpdater licenseStatusUpdater,
            ILicenseFormatter licenseFormatter,
            ILicenseHelper licenseHelper
            )
        {
            this.logger = loggerFactory.GetLogger(typeof(UploadDownloadManager));
            this.deviceOperationWrapperFactory = deviceOperationWrapperFactory;
            this.licenseStatusUpdater = licenseStatusUpdater;
            this.licenseFormatter = licenseFormatter;
            this.licenseHelper = licenseHelper;
        }

        /// <summary>
        /// Only reads from the device: the fresh wrapper is refreshed once and its licensing info
        /// is returned, with no license operations and no status updates.
        /// </summary>
        public async Task<PhysicalDeviceLicensingInfo> UploadFromDeviceAsync(Guid deviceId)
        {
            this.logger.InfoFormat("Creating device operations wrapper of device {0}", deviceId);
            IDeviceOperationWrapper deviceOperationWrapper = await this.deviceOperationWrapperFactory.CreateDeviceOperationWrapperAsync(deviceId).ConfigureAwait(false);
            await deviceOperationWrapper.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);
            this.logger.InfoFormat("Finished upload of device {0}", deviceId);
            return deviceOperationWrapper.DeviceLicensingInfo;
        }

        /// <summary>
        /// The wrapper is refreshed before any step so removal and movement decisions use the
        /// device's current contents. Each later phase's verification refreshes it again, so assign
        /// sees the state left by move, and move sees the state left by removal. An exception from
        /// any phase ends the download and skips the phases after it.
        /// </summary>
        public async Task<PhysicalDeviceLicensingInfo> DownloadToDeviceAsync(IDeviceLicensingInfo deviceLicensingInfo, IDeviceLicensesAdjustment deviceLicensesAdjustment, RetrySettings retrySettings)
        {
            Guid deviceId = deviceLicensingInfo.DeviceId;
            this.logger.InfoFormat("Creating device operations wrapper of device {0}", deviceId);
            IDeviceOperationWrapper deviceOperationWrapper = await this.deviceOperationWrapperFactory.CreateDeviceOperationWrapperAsync(deviceId).ConfigureAwait(false);
            await deviceOperationWrapper.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);
            this.logger.InfoFormat("Sending license removal instructions to device {0}", deviceId);
            await this.RemoveLicensesAsync(deviceLicensesAdjustment, retrySettings, deviceOperationWrapper).ConfigureAwait(false);
            this.logger.InfoFormat("Sending license movement instructions to device {0}", deviceId);
            await this.MoveLicensesAsync(deviceLicensesAdjustment, retrySettings, deviceOperationWrapper).ConfigureAwait(false);
            this.logger.InfoFormat("Sending license assign instructions to device {0}", deviceId);
            await this.AssignLicensesAsync(deviceLicensesAdjustment, retrySettings, deviceOperationWrapper).ConfigureAwait(false);
            this.logger.InfoFormat("Finished download of device {0}", deviceId);
            return deviceOperationWrapper.DeviceLicensingInfo;
        }

        /// <summary>
        /// The storage location is not passed on, because removal takes only the licenses. The
        /// parameter exists so the method fits the operation delegate shape used by
        /// ReTryLogicAsync.
        /// </summary>
        private static Task RemoveLicensesFromDeviceAsync(
          ICollection<ILicense> licensesToRemove,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            return deviceOperationWrapper.RemoveLicensesFromDeviceAsync(licensesToRemove);
        }

        /// <summary>
        /// Matches the same delegate shape as removal. Here the storage location chosen by the
        /// caller decides where the licenses are written.
        /// </summary>
        private static Task WriteLicensesToDeviceAsync(
          ICollection<ILicense> licensesToAssign,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            return deviceOperationWrapper.WriteLicensesToDeviceAsync(licensesToAssign, storageLocation);
        }

        /// <summary>
        /// An explicit storage in the adjustment always wins. Otherwise Device is preferred over
        /// MemoryCard. For example, a device reporting only MemoryCard resolves to MemoryCard, and
        /// one reporting neither throws StorageNotSupportedException with Unknown.
        /// </summary>
        private static StorageLocation GetTargetStorageLocation(
          IDeviceLicensesAdjustment deviceLicensesAdjustment,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            StorageLocation storageToApply = deviceLicensesAdjustment.Storage;
            if (storageToApply != StorageLocation.Unknown)
                return storageToApply;
            IReadOnlyCollection<StorageLocation> supportedStorageLocations = deviceOperationWrapper.DeviceLicensingInfo.SupportedStorageLocations;
            if (supportedStorageLocations.Contains<StorageLocation>(StorageLocation.Device))
                storageToApply = StorageLocation.Device;
            else if (supportedStorageLocations.Contains<StorageLocation>(StorageLocation.MemoryCard))
                storageToApply = StorageLocation.MemoryCard;
            else
                throw new StorageNotSupportedException(deviceOperationWrapper.DeviceLicensingInfo.DeviceId, StorageLocation.Unknown, null);
            return storageToApply;
        }

        /// <summary>
        /// Builds the set of licenses to move: transferable licenses held on any storage other than
        /// the adjustment's target. With target Device and licenses A (transferable) and B (not) on
        /// MemoryCard, only A is returned.
        /// </summary>
        private List<ILicense> FlattenStoredLicenses(
          IDeviceLicensesAdjustment deviceLicensesAdjustment,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            // Unlike GetTargetStorageLocation, no default storage is resolved here, so an unset
            // storage means nothing is moved at all.
            if (deviceLicensesAdjustment.Storage == StorageLocation.Unknown)
            {
                this.logger.Debug("Storage location is not set to nonvolatile or volatile. Empty list will be resolved.");
                return new List<ILicense>();
            }
            StorageLocation targetStorage = deviceLicensesAdjustment.Storage;
            return deviceOperationWrapper.DeviceSideLicenses.Where<KeyValuePair<StorageLocation, List<ILicense>>>(x => x.Key != targetStorage).SelectMany<KeyValuePair<StorageLocation, List<ILicense>>, ILicense>(x => x.Value).Where<ILicense>(x => x.ArticleInfo.Transferable).ToList<ILicense>();
        }

        private async Task AssignLicensesAsync(
          IDeviceLicensesAdjustment deviceLicensesAdjustment,
          RetrySettings retrySettings,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            // Only logs; it does not change what gets assigned.
            this.LogKnownAssignedLicenses(deviceLicensesAdjustment, deviceOperationWrapper);
            // Licenses the device already reports are filtered out, so a license already present
            // anywhere on the device is not written again, including one just placed by the move
            // phase.
            List<ILicense> flattendAssignedLicenses = new List<ILicense>(deviceLicensesAdjustment.LicensesToAssign.Where<ILicense>(x => !deviceOperationWrapper.DeviceLicensingInfo.Licenses.Contains<ILicense>(x, this.licenseComparer)));
            // Resolved after filtering but before the retry loop. It throws even when nothing is
            // left to assign, if no storage is set and neither Device nor MemoryCard is supported.
            StorageLocation actualStorage = UploadDownloadManager.GetTargetStorageLocation(deviceLicensesAdjustment, deviceOperationWrapper);
            this.PrintLicenses(flattendAssignedLicenses, string.Format("License to assign on storage {0}. Listing:", actualStorage));
            // Write once, verify that the device reports each license, and on failure rewrite only
            // the missing ones.
            await this.ReTryLogicAsync(flattendAssignedLicenses, actualStorage, deviceOperationWrapper, retrySettings, new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task>(UploadDownloadManager.WriteLicensesToDeviceAsync), new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task<SortedLicenses>>(this.VerifyAssignedLicensesAsync), new Func<SortedLicenses, StorageLocation, IDeviceOperationWrapper, Task>(this.RewriteLicensesAsync)).ConfigureAwait(false);
            // Runs only if the retry loop did not throw, and receives the filtered list, not the
            // full LicensesToAssign.
            await this.licenseStatusUpdater.UpdateAssignedLicensesAsync(deviceOperationWrapper.DeviceLicensingInfo, actualStorage, flattendAssignedLicenses).ConfigureAwait(false);
        }

        /// <summary>
        /// Recovery step for assignment: the licenses that verification found missing are removed
        /// and then written again to the same storage.
        /// </summary>
        private async Task RewriteLicensesAsync(
          SortedLicenses failedResult,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            if (!failedResult.GetLicenses().Any<ILicense>())
                return;
            // A communication failure is logged and swallowed. The retry loop's next verification
            // then decides whether the device holds the licenses, so the loop continues instead of
            // aborting here.
            try
            {
                await deviceOperationWrapper.RemoveLicensesFromDeviceAsync(failedResult.GetLicenses()).ConfigureAwait(false);
                await deviceOperationWrapper.WriteLicensesToDeviceAsync(failedResult.GetLicenses(), storageLocation).ConfigureAwait(false);
            }
            catch (DeviceCommunicationException)
            {
                this.logger.Debug("Device communication failed while rewriting licenses.");
            }
        }

        /// <summary>
        /// Removes only licenses that the device holds and that are transferable. It then reports
        /// every requested license, removed or not, to the status updater grouped by the storage
        /// where it was found.
        /// </summary>
        private async Task RemoveLicensesAsync(
          IDeviceLicensesAdjustment deviceLicensesAdjustment,
          RetrySettings retrySettings,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            // Each requested license is tagged with whether the device holds it and where.
            List<RemovedLicenseResult> licencesToDecide = this.DetermineInitialRemovalDecisions(deviceLicensesAdjustment, deviceOperationWrapper);
            // Licenses that are not on the device, or are not transferable, are left out of the
            // device operation but still take part in the status update below.
            List<ILicense> licensesToRemove = licencesToDecide.Where<RemovedLicenseResult>(x => x.GetIsInDeviceStorage() && x.GetLicense().ArticleInfo.Transferable).Select<RemovedLicenseResult, ILicense>(x => x.GetLicense()).ToList<ILicense>();
            // Calls RemoveLicenses on the adjustment's removal list with a predicate that matches
            // every license that will not be removed on the device.
            deviceLicensesAdjustment.LicensesToRemove.RemoveLicenses(x => !licensesToRemove.Contains<ILicense>(x, this.licenseComparer));
            // Skips the retry loop and its logging when nothing removable was found.
            // ReTryLogicAsync would return early on an empty list anyway.
            if (licensesToRemove.Any<ILicense>())
            {
                this.PrintLicenses(licensesToRemove, "Called licenses to remove:");
                // Verification re-reads the device and fails while any targeted transferable
                // license is still stored somewhere.
                await this.ReTryLogicAsync(licensesToRemove, StorageLocation.Unknown, deviceOperationWrapper, retrySettings, new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task>(UploadDownloadManager.RemoveLicensesFromDeviceAsync), new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task<SortedLicenses>>(this.VerifyRemovedLicensesAsync), new Func<SortedLicenses, StorageLocation, IDeviceOperationWrapper, Task>(this.RepeatLicenseRemovalAsync)).ConfigureAwait(false);
            }
            // Licenses not found on the device carry StorageLocation.Unknown and so form their own
            // group. The status updater is called once per distinct storage.
            foreach (IGrouping<StorageLocation, RemovedLicenseResult> storageLocation in licencesToDecide.GroupBy<RemovedLicenseResult, StorageLocation>(x => x.GetStorage()))
            {
                licenseStatusUpdater.UpdateRemovedOrNotOnDeviceLicenses(
                    deviceOperationWrapper.DeviceLicensingInfo,
                    storageLocation.Key,
                    storageLocation.Select(x => x.GetLicense()));
            }
        }

        /// <summary>
        /// For every license in LicensesToRemove, records the first device storage holding it (by
        /// comparer), or Unknown with a false flag when no storage holds it. The result keeps the
        /// order of LicensesToRemove, and duplicates in the input yield duplicate entries.
        /// </summary>
        private List<RemovedLicenseResult> DetermineInitialRemovalDecisions(
            IDeviceLicensesAdjustment deviceLicensesAdjustment,
            IDeviceOperationWrapper deviceOperationWrapper)
        {
            List<UploadDownloadManager.RemovedLicenseResult> initialRemovalDecisions = new List<UploadDownloadManager.RemovedLicenseResult>();
            List<ILicense> licensesNotOnDevice = new List<ILicense>();
            foreach (ILicense license in deviceLicensesAdjustment.LicensesToRemove)
            {
                bool isInDeviceStorage = false;
                foreach (KeyValuePair<StorageLocation, List<ILicense>> deviceSideLicense in deviceOperationWrapper.DeviceSideLicenses)
                {
                    if (deviceSideLicense.Value.Contains<ILicense>(license, this.licenseComparer))
                    {
                        isInDeviceStorage = true;
                        initialRemovalDecisions.Add(new RemovedLicenseResult(true, deviceSideLicense.Key, license));
                        // Stops at the first matching storage, so a license present on several
                        // storages is tagged with the first one in dictionary enumeration order
                        // only.
                        break;
                    }
                }
                if (!isInDeviceStorage)
                {
                    initialRemovalDecisions.Add(new RemovedLicenseResult(false, StorageLocation.Unknown, license));
                    licensesNotOnDevice.Add(license);
                }
            }
            // Logs the heading even when the list is empty.
            this.PrintLicenses(licensesNotOnDevice, "License not on device detected. Listing:");
            return initialRemovalDecisions;
        }

        /// <summary>
        /// Logs licenses requested for assignment that the device already holds, by storage. The
        /// listing under each heading includes the matches found at every storage visited so far.
        /// </summary>
        private void LogKnownAssignedLicenses(
            IDeviceLicensesAdjustment deviceLicensesAdjustment,
            IDeviceOperationWrapper deviceOperationWrapper)
        {
            var assignedLicensesToStorageLocation = new Dictionary<StorageLocation, IList<ILicense>>();
            foreach (KeyValuePair<StorageLocation, List<ILicense>> deviceSideLicense in deviceOperationWrapper.DeviceSideLicenses)
            {
                KeyValuePair<StorageLocation, List<ILicense>> kvp = deviceSideLicense;
                List<ILicense> list = deviceLicensesAdjustment.LicensesToAssign.Where<ILicense>(x => kvp.Value.Contains<ILicense>(x, this.licenseComparer)).ToList<ILicense>();
                if (!list.Any<ILicense>())
                    continue;
                assignedLicensesToStorageLocation.Add(kvp.Key, list);
                this.PrintLicenses(assignedLicensesToStorageLocation.SelectMany<KeyValuePair<StorageLocation, IList<ILicense>>, ILicense>(x => x.Value), string.Format("Detected known assigned licenses at destination {0}. Listing:", kvp.Key));
            }
        }

        /// <summary>
        /// Writes the heading and then one line per license, with each key passed through
        /// GetMaskedLicenseKey before logging.
        /// </summary>
        private void PrintLicenses(IEnumerable<ILicense> licenses, string head)
        {
            this.logger.Info(head);
            foreach (ILicense license in licenses)
                this.logger.Info(this.licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
        }

        /// <summary>
        /// Recovery step for removal. Each license still found is first written back to the storage
        /// where it was found, then all of them are removed in a single call. It returns early when
        /// verification found nothing left.
        /// </summary>
        private async Task RepeatLicenseRemovalAsync(
          SortedLicenses failedResult,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            if (!failedResult.GetLicensesPerStorageLocation().Any<KeyValuePair<StorageLocation, List<ILicense>>>())
                return;
            // As in RewriteLicensesAsync, communication errors are swallowed so the next
            // verification in the retry loop judges the result.
            try
            {
                foreach (KeyValuePair<StorageLocation, List<ILicense>> kvp in failedResult.GetLicensesPerStorageLocation())
                    await deviceOperationWrapper.WriteLicensesToDeviceAsync(kvp.Value, kvp.Key).ConfigureAwait(false);
                await deviceOperationWrapper.RemoveLicensesFromDeviceAsync(failedResult.GetLicensesPerStorageLocation().SelectMany<KeyValuePair<StorageLocation, List<ILicense>>, ILicense>(x => x.Value)).ConfigureAwait(false);
            }
            catch (DeviceCommunicationException)
            {
                this.logger.Debug("Device communication failed while repeating license removal.");
            }
        }

        /// <summary>
        /// Runs the operation once, then repeats verify, wait and recover until verification
        /// succeeds or retries run out. With RetryCount 2 and a device that keeps failing, there
        /// are three verifications and two recoveries, and the third failure throws
        /// DeviceLicenseOperationException. With RetryCount 0, the first failed verification
        /// throws.
        /// </summary>
        private async Task ReTryLogicAsync(
            ICollection<ILicense> licenses,
            StorageLocation storageLocation,
            IDeviceOperationWrapper deviceOperationWrapper,
            RetrySettings retrySettings,
            Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task> operation,
            Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task<SortedLicenses>> resultOperation,
            Func<SortedLicenses, StorageLocation, IDeviceOperationWrapper, Task> recoveryOperation)
        {
            // An empty list returns before the operation, so no device call and no verification
            // happen.
            if (!licenses.Any<ILicense>())
                return;
            int runs = retrySettings.RetryCount;
            // The operation itself is not retried; later attempts go through recoveryOperation,
            // which receives only the failed subset.
            await operation(licenses, storageLocation, deviceOperationWrapper).ConfigureAwait(false);
            bool retry;
            // Each pass verifies against the full original list, not just the last failed subset.
            do
            {
                retry = false;
                SortedLicenses deviceLicensesActionResult = await resultOperation(licenses, storageLocation, deviceOperationWrapper).ConfigureAwait(false);
                if (deviceLicensesActionResult.GetHasFailed())
                {
                    if (runs <= 0)
                    {
                        this.logger.WarnFormat("Device could not process the last point. Returning now! Error code: {0}", new object[1]
                        {
                            deviceLicensesActionResult.GetErrorMessage()
                        });
                        throw new DeviceLicenseOperationException(deviceOperationWrapper.DeviceLicensingInfo.DeviceId, deviceLicensesActionResult.GetErrorMessage());
                    }
                    this.logger.WarnFormat("Retry #{0}", new object[1]
                    {
                        deviceLicensesActionResult.GetErrorMessage()
                    });
                    // Waits retrySettings.Delay by blocking a thread-pool thread before recovery.
                    await Task.Factory.StartNew(() => Thread.Sleep(retrySettings.Delay)).ConfigureAwait(false);
                    await recoveryOperation(deviceLicensesActionResult, storageLocation, deviceOperationWrapper).ConfigureAwait(false);
                    retry = true;
                    --runs;
                }
            }
            while (retry);
        }

        /// <summary>
        /// Refreshes the device info and collects every requested license that the device does not
        /// report. Licenses whose article number is a runtime evaluation extension are never
        /// counted as missing. Only the flat Licenses list is filled.
        /// </summary>
        private async Task<SortedLicenses> VerifyAssignedLicensesAsync(
          ICollection<ILicense> licensesToUpload,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            await deviceOperationWrapper.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);
            SortedLicenses result = new SortedLicenses();
            foreach (ILicense license in licensesToUpload)
            {
                if (!this.licenseHelper.IsRuntimeEvaluationExtensionLicense(license.ArticleNumber) && deviceOperationWrapper.DeviceLicensingInfo.Licenses.FirstOrDefault<ILicense>(x => this.licenseComparer.Equals(x, license)) == null)
                    result.GetLicenses().Add(license);
            }
            // No missing licenses means success: hasFailed stays at its default false.
            if (!result.GetLicenses().Any<ILicense>())
                return result;
            result.SetHasFailed(true);
            result.SetErrorMessage(string.Format("Device {0} did not report all assigned licenses", deviceOperationWrapper.DeviceLicensingInfo.DeviceId));
            return result;
        }

        /// <summary>
        /// Refreshes the device info and collects, per storage, each requested license that is
        /// still present and transferable. Non-transferable matches are ignored, so they never
        /// cause a failure or a retry.
        /// </summary>
        private async Task<SortedLicenses> VerifyRemovedLicensesAsync(
          ICollection<ILicense> licensesToRemove,
          StorageLocation storageLocation,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            await deviceOperationWrapper.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);
            SortedLicenses result = new SortedLicenses();
            foreach (KeyValuePair<StorageLocation, List<ILicense>> deviceSideLicense in deviceOperationWrapper.DeviceSideLicenses)
            {
                List<ILicense> list = deviceSideLicense.Value.Intersect<ILicense>(licensesToRemove, this.licenseComparer).Where<ILicense>(x => x.ArticleInfo.Transferable).ToList<ILicense>();
                if (list.Any<ILicense>())
                    result.GetLicensesPerStorageLocation().Add(deviceSideLicense.Key, list);
            }
            // An empty per-storage map means all targeted licenses are gone and the result is a
            // success.
            if (!result.GetLicensesPerStorageLocation().Any<KeyValuePair<StorageLocation, List<ILicense>>>())
                return result;
            result.SetHasFailed(true);
            result.SetErrorMessage(string.Format("Device {0} did not return any licenses transferable by client", deviceOperationWrapper.DeviceLicensingInfo.DeviceId));
            return result;
        }

        /// <summary>
        /// Moves licenses onto the target storage by removing them from their current storage and
        /// then writing them to the target, with a status update after each half. Any retry failure
        /// is rethrown with a message marking it as a movement failure and the original as inner
        /// exception.
        /// </summary>
        private async Task MoveLicensesAsync(
          IDeviceLicensesAdjustment deviceLicensesAdjustment,
          RetrySettings retrySettings,
          IDeviceOperationWrapper deviceOperationWrapper)
        {
            List<ILicense> licensesToMove = this.FlattenStoredLicenses(deviceLicensesAdjustment, deviceOperationWrapper);
            if (!licensesToMove.Any<ILicense>())
            {
                this.logger.Debug("No licenses to move between storage locations.");
                return;
            }
            try
            {
                this.PrintLicenses(licensesToMove, "Internal license movement initiated. These licenses are about to be moved:");
                // Copies of the list are passed so the retry loop works on its own collection,
                // while licensesToMove stays intact for the status updates.
                await this.ReTryLogicAsync(new List<ILicense>(licensesToMove), StorageLocation.Unknown, deviceOperationWrapper, retrySettings, new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task>(UploadDownloadManager.RemoveLicensesFromDeviceAsync), new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task<SortedLicenses>>(this.VerifyRemovedLicensesAsync), new Func<SortedLicenses, StorageLocation, IDeviceOperationWrapper, Task>(this.RepeatLicenseRemovalAsync)).ConfigureAwait(false);
                // The source is taken as the storage opposite the target: with target MemoryCard
                // the licenses are reported removed from Device, and with any other target from
                // MemoryCard.
                licenseStatusUpdater.UpdateRemovedOrNotOnDeviceLicenses(deviceOperationWrapper.DeviceLicensingInfo, deviceLicensesAdjustment.Storage == StorageLocation.MemoryCard ? StorageLocation.Device : StorageLocation.MemoryCard, licensesToMove);
                // Written to the adjustment's storage directly. FlattenStoredLicenses has already
                // returned early when that storage is Unknown.
                await this.ReTryLogicAsync(new List<ILicense>(licensesToMove), deviceLicensesAdjustment.Storage, deviceOperationWrapper, retrySettings, new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task>(UploadDownloadManager.WriteLicensesToDeviceAsync), new Func<ICollection<ILicense>, StorageLocation, IDeviceOperationWrapper, Task<SortedLicenses>>(this.VerifyAssignedLicensesAsync), new Func<SortedLicenses, StorageLocation, IDeviceOperationWrapper, Task>(this.RewriteLicensesAsync)).ConfigureAwait(false);
                await this.licenseStatusUpdater.UpdateAssignedLicensesAsync(deviceOperationWrapper.DeviceLicensingInfo, deviceLicensesAdjustment.Storage, licensesToMove).ConfigureAwait(false);
            }
            catch (DeviceLicenseOperationException ex)
            {
                // Keeps the device id of the original exception so callers can still tell which
                // device failed.
                throw new DeviceLicenseOperationException(ex.DeviceId, string.Concat("Internal license movement failed (", ex.Message, ")"), ex);
            }
        }

        /// <summary>
        /// Per-license removal decision from DetermineInitialRemovalDecisions. A false flag always
        /// comes with StorageLocation.Unknown.
        /// </summary>
        private sealed class RemovedLicenseResult
        {
            private readonly bool IsInDeviceStorage;
            private readonly StorageLocation Storage;
            private readonly ILicense License;

            public RemovedLicenseResult(bool isInDeviceStorage, StorageLocation storage, ILicense license)
            {
                this.Storage = storage;
                this.License = license;
                this.IsInDeviceStorage = isInDeviceStorage;
            }

            public bool GetIsInDeviceStorage()
            {
                return this.IsInDeviceStorage;
            }

            public StorageLocation GetStorage()
            {
                return this.Storage;
            }

            public ILicense GetLicense()
            {
                return this.License;
            }
        }

        /// <summary>
        /// Two licenses are equal when their keys are equal after GetFormattedCorrectedLicenseKey,
        /// so keys that differ only in what that formatter corrects still match. A single shared
        /// instance is handed out because the comparer holds no state.
        /// </summary>
        private sealed class LicenseComparer : IEqualityComparer<ILicense>
        {
            private static readonly UploadDownloadManager.LicenseComparer InstanceField = new UploadDownloadManager.LicenseComparer();

            internal static UploadDownloadManager.LicenseComparer CreateInstance()
            {
                return InstanceField;
            }

            public bool Equals(ILicense license, ILicense other)
            {
                // Two null licenses are equal and a null never equals a non-null, so null entries
                // in device lists do not throw here.
                if (license == null && other == null)
                    return true;
                if (license == null || other == null)
                    return false;
                return DaltaRen.Shared.Infrastructure.License.LicenseFormatter.GetFormattedCorrectedLicenseKey(license.LicenseKey) == DaltaRen.Shared.Infrastructure.License.LicenseFormatter.GetFormattedCorrectedLicenseKey(other.LicenseKey);
            }

            public int GetHashCode(ILicense license)
            {
                // Hashes the normalized key so that equal licenses hash alike. A license with a
                // null key falls back to its own object hash.
                return license.LicenseKey != null ? DaltaRen.Shared.Infrastructure.License.LicenseFormatter.GetFormattedCorrectedLicenseKey(license.LicenseKey).GetHashCode() : license.GetHashCode();
            }
        }

        /// <summary>
        /// Result of one verification pass. The flat Licenses list is filled by assignment
        /// verification, and LicensesPerStorageLocation by removal verification. The matching
        /// recovery reads the same collection.
        /// </summary>
        private sealed class SortedLicenses
        {
            /// <summary>
            /// Defaults to false, so a result with no failures needs no setter call.
            /// </summary>
            private bool hasFailed;
            private string errorMessage;
            /// <summary>
            /// The getters return the live collections, which is how verification methods fill them
            /// after construction.
            /// </summary>
            private readonly List<ILicense> Licenses;
            private readonly Dictionary<StorageLocation, List<ILicense>> LicensesPerStorageLocation;

            public SortedLicenses()
            {
                this.Licenses = new List<ILicense>();
                this.LicensesPerStorageLocation = new Dictionary<StorageLocation, List<ILicense>>();
            }

            public bool GetHasFailed()
            {
                return this.hasFailed;
            }

            public void SetHasFailed(bool value)
            {
                this.hasFailed = value;
            }

            public string GetErrorMessage()
            {
                return this.errorMessage;
            }

            public void SetErrorMessage(string value)
            {
                this.errorMessage = value;
            }

            public List<ILicense> GetLicenses()
            {
                return this.Licenses;
            }

            public Dictionary<StorageLocation, List<ILicense>> GetLicensesPerStorageLocation()
            {
                return this.LicensesPerStorageLocation;
            }
        }
    }
}

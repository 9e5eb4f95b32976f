/*
 * Synchronizes a batch of per-device license adjustments as one shared, composition-exported
 * service. SynchronizeAsync first refuses to start if licenses or tracks still have pending
 * changes. It then locks the license track file and the license file and reads each device's
 * current state. Next it updates statuses, runs the conflict handlers in ExecutionOrder and raises
 * a cancellable DeviceInfoUploaded event. After that it downloads to each device that passes the
 * assignment-limit, storage and transferability checks, then synchronizes license status.
 * Per-device failures are recorded on each DeviceSynchronizationProcessInfo, and the result is
 * built from all of them; both locks are released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Composition;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Device.Communication;
using DaltaRen.Client.Device.Synchronization.ConflictHandling;
using DaltaRen.Client.Device.Synchronization.Results;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using IDeviceSynchronizationConflictHandler =
	DaltaRen.Client.Device.Synchronization.ConflictHandling.IDeviceSynchronizationConflictHandler;

namespace DaltaRen.Client.Device.Synchronization
{
	[Export(typeof(IDeviceSynchronization))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class DeviceSynchronization : IDeviceSynchronization
	{
		public event EventHandler<DeviceSynchronizationProcessEventArgs> DeviceInfoUploaded;
		public event EventHandler DeviceSynchronizationCompleted;
		private readonly ILogger logger;
		private readonly IUploadDownloadManager uploadDownloadManager;
		private readonly ILicenseStatusUpdater licenseStatusUpdater;
		private readonly IMaximumLicenseAssignmentChecker maximumLicenseAssignmentChecker;
		private readonly IDeviceStorageExistenceChecker deviceStorageExistenceChecker;
		private readonly ISynchronizationResultCreator synchronizationResultCreator;
		private readonly ILicenseStatusTrackManager licenseStatusTrackManager;
		private readonly ILicenseFormatter licenseFormatter;
		private readonly ILicenseRepositoryExtended licenseRepository;
		private readonly IDrmFileLocker drmFileLocker;
		/// <summary>
		/// Filled once in the constructor, already sorted by ExecutionOrder; each handler is Lazy,
		/// so its instance is created only when CheckIfHandlersCanSolveConflicts reads Value.
		/// </summary>
		private IEnumerable<Lazy<IDeviceSynchronizationConflictHandler, IDeviceSynchronizationConflictHandlerMetadata>>
			_conflictHandlers;

		[ImportingConstructor]
		public DeviceSynchronization(ICommonComponentProvider componentProvider,
			IUploadDownloadManager uploadDownloadManager,
			ILicenseStatusUpdater licenseStatusUpdater,
			ISynchronizationResultCreator synchronizationResultCreator,
			[ImportMany] IEnumerable<Lazy<IDeviceSynchronizationConflictHandler,
				IDeviceSynchronizationConflictHandlerMetadata>> deviceSynchronizationConflictHandlers,
			ILicenseStatusTrackManager licenseStatusTrackManager,
			ILicenseRepositoryExtended licenseRepository)
		{
			this.uploadDownloadManager = uploadDownloadManager;
			this.licenseStatusUpdater = licenseStatusUpdater;
			maximumLicenseAssignmentChecker = componentProvider.MaximumLicenseAssignmentChecker;
			deviceStorageExistenceChecker = componentProvider.DeviceStorageExistenceChecker;
			this.synchronizationResultCreator = synchronizationResultCreator;
			this.licenseStatusTrackManager = licenseStatusTrackManager;
			licenseFormatter = componentProvider.LicenseFormatter;
			this.licenseRepository = licenseRepository;
			drmFileLocker = componentProvider.DrmFileLocker;
			logger = componentProvider.LoggerFactory.GetLogger(typeof(DeviceSynchronization));

			// A null import is replaced by an empty list, so the handler loop runs zero times and
			// the conflict check passes.
			SetDeviceSynchronizationConflictHandlers(deviceSynchronizationConflictHandlers ??
			                                         new List<Lazy<IDeviceSynchronizationConflictHandler,
				                                         IDeviceSynchronizationConflictHandlerMetadata>>());
		}

		public async Task<ISynchronizationResult> SynchronizeAsync(
			IEnumerable<IDeviceLicensesAdjustment> deviceLicensesAdjustments,
			RetrySettings retrySettings = null)
		{
			// Runs before any lock is taken, so a rejected call leaves nothing to release.
			CheckForStartedSynchronizing();
			// Select is deferred, so the wrapping happens once, when ToList materializes it inside
			// the try block.
			var unlockedAdjustments = deviceLicensesAdjustments.Select(a => (IDeviceLicensesAdjustment)new DeviceLicensesAdjustmentWrapper(a));
			IFileMutexHandle licenseTrackFileLocker = null;
			IFileMutexHandle licenseFileLocker = null;
			List<DeviceSynchronizationProcessInfo> synchronizationProcessInfos = null;

			try
			{
				logger.Debug("Start synchronizing!");
				var deviceLicensesAdjustmentsList = unlockedAdjustments.ToList();
				logger.InfoFormat("Number of devices in synchronization process = {0}", deviceLicensesAdjustmentsList.Count);

				// The track file is locked before the license file, and both stay held through
				// scanning, downloading and status synchronization. If the second lock fails, the
				// first is still disposed in the finally block because its variable is already
				// assigned.
				licenseTrackFileLocker = await drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false);
				licenseFileLocker = await drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false);
				synchronizationProcessInfos = await ScanDevicesAsync(deviceLicensesAdjustmentsList).ConfigureAwait(false);
				// Only devices whose upload succeeded get their status updated, and this happens
				// before the conflict handlers see them.
				SetCheckedStatusAfterUploadingInfos(synchronizationProcessInfos);
				// A single handler returning false aborts the whole run before any download; the
				// finally block still releases both locks.
				if (!CheckIfHandlersCanSolveConflicts(synchronizationProcessInfos))
					throw new SynchronizationCanceledException("Conflicts in synchronization is not resolved.");

				RaiseDeviceInfoUploadedEvent(synchronizationProcessInfos);
				// A null value becomes a default RetrySettings, and a negative delay is clamped,
				// e.g. Delay -500 becomes 0. The clamp writes into the caller's object.
				retrySettings = DeviceSynchronization.ValidateRetrySettings(retrySettings);
				await SynchronizeAllDevices(synchronizationProcessInfos, retrySettings).ConfigureAwait(false);

				// Runs only after every device has been processed and while both file locks are
				// still held.
				await licenseStatusTrackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
				EventHelper.RaiseEvent(this, DeviceSynchronizationCompleted, null);
				// The result is built from every process info, including devices that failed or
				// were skipped.
				return synchronizationResultCreator.FromSynchronizationProcessInfo(synchronizationProcessInfos);
			}
			finally
			{
				licenseTrackFileLocker?.Dispose();
				licenseFileLocker?.Dispose();
			}
		}

		private static List<Lazy<IDeviceSynchronizationConflictHandler, IDeviceSynchronizationConflictHandlerMetadata>>
			GetSortedHandlersByPriority(
				IEnumerable<Lazy<IDeviceSynchronizationConflictHandler, IDeviceSynchronizationConflictHandlerMetadata>>
					deviceSynchronizationConflictHandlers)
		{
			var result =
				new List<Lazy<IDeviceSynchronizationConflictHandler, IDeviceSynchronizationConflictHandlerMetadata>>(
					deviceSynchronizationConflictHandlers);
			// Sorts ascending, e.g. orders 10, 1, 5 run as 1, 5, 10. List.Sort is not stable, so
			// handlers with equal ExecutionOrder have no guaranteed relative order.
			result.Sort((a, b) => a.Metadata.ExecutionOrder.CompareTo(b.Metadata.ExecutionOrder));

			return result;
		}

		private static RetrySettings ValidateRetrySettings(RetrySettings retrySettings)
		{
			if (retrySettings == null)
				return new RetrySettings();

			if (retrySettings.Delay < 0)
				retrySettings.Delay = 0;

			return retrySettings;
		}

		private void CheckForStartedSynchronizing()
		{
			// Either kind of pending change blocks a new synchronization, which throws
			// PendingLicenseChangesException.
			if (licenseRepository.AnyPendingChanges || licenseStatusTrackManager.AnyPendingTracks)
				throw new PendingLicenseChangesException();
		}

		private void RaiseDeviceInfoUploadedEvent(List<DeviceSynchronizationProcessInfo> synchronizationProcessInfos)
		{
			var eventArgs = new DeviceSynchronizationProcessEventArgs(synchronizationProcessInfos);
			EventHelper.RaiseEvent(this, DeviceInfoUploaded, eventArgs);
			// Cancel is read after the event has been raised, so any subscriber can stop the run
			// by setting it; no download has happened at this point.
			if (eventArgs.Cancel)
				throw new SynchronizationCanceledException(
					"Synchronization is canceled after DeviceSynchronizationUploaded event.");
		}

		private async Task SynchronizeAllDevices(IEnumerable<DeviceSynchronizationProcessInfo> processInfos,
			RetrySettings retrySettings)
		{
			// Devices that failed during upload or were marked by conflict handlers are excluded.
			// Each device is processed sequentially.
			foreach (var processInfo in processInfos.Where(processInfo => !processInfo.IsSynchronizationFailed))
			{
				logger.DebugFormat("Downloading DeviceId: {0}", processInfo.DeviceId);
				// The checks run in a fixed order: assignment limit, then storage, then
				// transferability. The first failing check sets FailedReason and skips the device,
				// so at most one reason is recorded per device here.
				if (CheckIfMaximumLicenseAssignmentExceed(processInfo))
				{
					logger.InfoFormat("Device {0} will be skipped because of exceeding maximum license assignment.",
						processInfo.DeviceId);
					continue;
				}

				if (CheckForNotEnoughStorage(processInfo))
				{
					logger.InfoFormat("DeviceLicensesAdjustment with storage {0} for device {1} will be skipped because of not enough storage.",
						processInfo.DeviceLicensesAdjustment.Storage, processInfo.DeviceId);
					continue;
				}
				
				if (!CheckForLicenseTransferability(processInfo))
					continue;

				await DownloadToDeviceAsync(processInfo, retrySettings).ConfigureAwait(false);
			}
		}

		private bool CheckForLicenseTransferability(DeviceSynchronizationProcessInfo processInfo)
		{
			// Only LicensesToRemove are checked. The first non-transferable license fails the
			// device and ends the loop, so only that key is logged, and it is logged masked.
			foreach (var license in processInfo.DeviceLicensesAdjustment.LicensesToRemove.Where(license =>
				                         !license.ArticleInfo.Transferable))
			{
				logger.InfoFormat("Conflict with license key = {0}, Device Id = {1}", 
					licenseFormatter.GetMaskedLicenseKey(license.LicenseKey), processInfo.DeviceId);

				processInfo.FailedReason = DeviceSynchronizationFailedReason.LicenseNotTransferable;
				return false;
			}

			return true;
		}

		private bool CheckIfMaximumLicenseAssignmentExceed(DeviceSynchronizationProcessInfo processInfo)
		{
			// The checker receives the whole process info; a true result marks the device
			// ExceedMaximumLicenseCount.
			if (maximumLicenseAssignmentChecker.CheckIfExceedMaximumCount(processInfo))
			{
				processInfo.FailedReason = DeviceSynchronizationFailedReason.ExceedMaximumLicenseCount;
				return true;
			}

			return false;
		}

		private bool CheckForNotEnoughStorage(DeviceSynchronizationProcessInfo processInfo)
		{
			// Storage is checked only when something is to be assigned, so an adjustment that only
			// removes licenses passes even if its storage is unavailable.
			if (processInfo.DeviceLicensesAdjustment.LicensesToAssign.Any() &&
			    !deviceStorageExistenceChecker.IsSelectedStorageAvailable(processInfo.DeviceLicensesAdjustment.Storage,
					processInfo.PhysicalDeviceLicensingInfo))
			{
				processInfo.FailedReason = DeviceSynchronizationFailedReason.StorageNotAvailable;
				return true;
			}

			return false;
		}

		private void SetCheckedStatusAfterUploadingInfos(
			IEnumerable<DeviceSynchronizationProcessInfo> synchronizationProcessInfos)
		{
			// Where is lazy, so IsSynchronizationFailed is read per item as the loop advances.
			var nonFailedSynchronizationInfos = synchronizationProcessInfos.Where(info => !info.IsSynchronizationFailed);
			foreach (var nonFailedSynchronizationInfo in nonFailedSynchronizationInfos)
				licenseStatusUpdater.UpdateStatusAfterUploading(nonFailedSynchronizationInfo
					.PhysicalDeviceLicensingInfo);
		}

		private void SetDeviceSynchronizationConflictHandlers(
			IEnumerable<Lazy<IDeviceSynchronizationConflictHandler, IDeviceSynchronizationConflictHandlerMetadata>>
				synchronizationConflictHandlers)
		{
			var synchronizationConflictHandlersList = GetSortedHandlersByPriority(synchronizationConflictHandlers);
			_conflictHandlers = synchronizationConflictHandlersList;
		}

		private bool CheckIfHandlersCanSolveConflicts(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationInfos)
		{
			// Only non-failed infos are passed, and every handler receives this same list
			// instance. The first handler returning false stops the loop and later handlers are
			// not run.
			var conflictedInfos = deviceSynchronizationInfos.Where(info => !info.IsSynchronizationFailed).ToList();

			foreach (var deviceSynchronizationConflictHandler in _conflictHandlers)
			{
				if (!deviceSynchronizationConflictHandler.Value.HandleConflict(conflictedInfos))
					return false;
			}

			return true;
		}

		private async Task<List<DeviceSynchronizationProcessInfo>> ScanDevicesAsync(
			ICollection<IDeviceLicensesAdjustment> deviceLicensesAdjustments)
		{
			// Devices are read one at a time, and the result keeps the order of the input
			// adjustments.
			var synchronizationProcessInfos = new List<DeviceSynchronizationProcessInfo>(deviceLicensesAdjustments.Count);

			foreach (var deviceLicensesAdjustment in deviceLicensesAdjustments)
			{
				var deviceSynchronizationProcessInfo = await GetSynchronizationInfoFromDeviceAsync(deviceLicensesAdjustment)
					.ConfigureAwait(false);

				synchronizationProcessInfos.Add(deviceSynchronizationProcessInfo);
			}

			return synchronizationProcessInfos;
		}

		private async Task<DeviceSynchronizationProcessInfo> GetSynchronizationInfoFromDeviceAsync(
			IDeviceLicensesAdjustment deviceLicensesAdjustment)
		{
			DeviceSynchronizationProcessInfo result;

			// LicenseInfoReadingException and DeviceCommunicationException become a failed process
			// info, so the remaining devices are still scanned. Any other exception is logged and
			// rethrown, which ends the whole synchronization.
			try
			{
				logger.DebugFormat("Uploading from device {0}.", deviceLicensesAdjustment.DeviceId);
				var physicalDeviceLicensingInfo = await uploadDownloadManager.UploadFromDeviceAsync(deviceLicensesAdjustment.DeviceId).ConfigureAwait(false);
				result = new DeviceSynchronizationProcessInfo(deviceLicensesAdjustment, physicalDeviceLicensingInfo);
				logger.Debug("Uploading was successful!");
			}
			catch (LicenseInfoReadingException ex)
			{
				logger.WarnFormat("License Info reading failed = {0}", ex.Message);
				result = new DeviceSynchronizationProcessInfo(deviceLicensesAdjustment,
					DeviceSynchronizationFailedReason.LicenseReadingError);
			}
			catch (DeviceCommunicationException ex)
			{
				logger.WarnFormat("Device communication failed = {0}", ex.Message);
				// The communication exception itself is kept on the info rather than a
				// FailedReason value.
				result = new DeviceSynchronizationProcessInfo(deviceLicensesAdjustment, ex);
			}
			catch (Exception ex)
			{
				logger.Warn("Uploading failed.", ex);
				throw;
			}

			return result;
		}

		private async Task DownloadToDeviceAsync(DeviceSynchronizationProcessInfo synchronizationProcessInfo,
			RetrySettings retrySettings)
		{
			try
			{
				// On success, the device state returned by the download replaces the state read
				// during the upload.
				synchronizationProcessInfo.PhysicalDeviceLicensingInfo = await uploadDownloadManager.DownloadToDeviceAsync(
					synchronizationProcessInfo.PhysicalDeviceLicensingInfo, synchronizationProcessInfo.DeviceLicensesAdjustment,
					retrySettings).ConfigureAwait(false);
			}
			catch (StorageNotSupportedException ex)
			{
				logger.Warn(ex.Message);
				// A storage type the device does not support is reported with the same reason as
				// the pre-download storage check.
				synchronizationProcessInfo.FailedReason = DeviceSynchronizationFailedReason.StorageNotAvailable;
			}
			catch (DeviceCommunicationException ex)
			{
				logger.Warn("Device communication error is happened.", ex);
				synchronizationProcessInfo.DeviceCommunicationException = ex;
			}
			catch (Exception ex)
			{
				logger.Warn("Downloading failed.", ex);
				// Rethrowing here stops the remaining downloads, skips license status
				// synchronization and the completed event, and leaves lock release to the caller's
				// finally block.
				throw;
			}
		}
	}
}

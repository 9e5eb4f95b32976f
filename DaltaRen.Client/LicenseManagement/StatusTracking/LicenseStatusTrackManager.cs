using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DaltaRen.Client.Composition;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.Validation;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Utilities.Extensions;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
	[Export(typeof(ILicenseStatusTrackManager))]
	[Export(typeof(ILicenseStatusTrackSynchronizer))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class LicenseStatusTrackManager : ILicenseStatusTrackManager, ILicenseStatusTrackSynchronizer
	{

		private readonly IList<(LicenseStatus from, LicenseStatus to)> _preventedStatusTransition = new[]
		{
			(LicenseStatus.Deactivated, LicenseStatus.Expired),
			(LicenseStatus.Expired, LicenseStatus.Activated),
			(LicenseStatus.Expired, LicenseStatus.Deactivated),
			(LicenseStatus.ActivatedOnline, LicenseStatus.Manipulated),
			(LicenseStatus.ActivatedOnlineForBoard, LicenseStatus.Manipulated),
		};

		private readonly List<LicenseStatusTrackTransaction> _transactions;

		private readonly AsyncLock _trackAsyncLock = new AsyncLock();

		private readonly IFileSystem _fileSystem;
		private readonly IFileEncryptor _fileEncryptor;
		private readonly IDrmLicenseService _drmLicenseService;
		private readonly ILoggerFactory _loggerFactory;
		private readonly IEnvironment _environment;
		private readonly ILicenseHelper _licenseHelper;
		private readonly ILicenseValidator _licenseValidator;
		private readonly ILogger _logger;
		private readonly IDrmFileLocker _drmFileLocker;
		private readonly LicenseStatusTrackTransaction _transaction;
		private readonly string _trackFilePath;


		[ImportingConstructor]
		public LicenseStatusTrackManager(ICommonComponentProvider commonComponentProvider, IFileSystem fileSystem, IFileEncryptor fileEncryptor, IDrmLicenseService drmLicenseService, IDrmPathProvider drmPathProvider)
		{
			_fileSystem = fileSystem;
			_fileEncryptor = fileEncryptor;
			_drmLicenseService = drmLicenseService;
			_loggerFactory = commonComponentProvider.LoggerFactory;
			_environment = commonComponentProvider.Environment;
			_licenseHelper = commonComponentProvider.LicenseHelper;
			_licenseValidator = commonComponentProvider.LicenseValidator;
			_drmFileLocker = commonComponentProvider.DrmFileLocker;

			_logger = commonComponentProvider.LoggerFactory.GetLogger(typeof(LicenseStatusTrackManager));
			_trackFilePath = drmPathProvider.LicenseStatusChangeTrackFullFileName;
			_transactions = new List<LicenseStatusTrackTransaction>();
			_transaction = CreateTransaction();
		}

		public event EventHandler<LicensesActivatedEventArgs> LicensesActivated;

		/// <summary>
		/// Raised after the license status could be synchronized with the DRM service (on the online contact).
		/// </summary>
		public event EventHandler LicenseStatusSynchronized;



		/// <summary>
		/// Holds the information if any status changes ('tracks') are still pending. This means status changes have not been persisted yet.
		/// </summary>
		public bool AnyPendingTracks => _transactions.Any(transaction => transaction.StatusTransitions.Any());

		public void PersistTracks(IEnumerable<StatusTransition> statusTransitions)
		{
			using var locker = _trackAsyncLock.Lock();

			var serviceContractTransitions = statusTransitions.Select(x => x.ToLicenseStatusTransition());
			SaveTracksToFile(serviceContractTransitions);
		}

		/// <summary>
		/// filter forbidden status transitions
		/// </summary>
		/// <param name="statusTransitions">license status transitions</param>
		/// <returns>allowed license status transition</returns>
		public IEnumerable<StatusTransition> FilterForbiddenStatusTransitions(IEnumerable<StatusTransition> statusTransitions)
		{
			return statusTransitions.Where(statusTransition => !IsForbiddenStatusTransition(statusTransition));
		}


		public ILicenseStatusTrackTransaction BeginTransaction()
		{
			return CreateTransaction();
		}


		public void AddTrack(PersistenceModels.License license, LicenseStatus newStatus, string traceInfo)
		{
			_transaction.AddTrack(license.LicenseKey, license.CustomerName, (LicenseStatus)license.Status, newStatus, traceInfo);
			_transaction.Commit();
		}


		public void AddTrack(PersistenceModels.License license, LicenseStatus oldStatus, LicenseStatus newStatus, string traceInfo)
		{
			_transaction.AddTrack(license.LicenseKey, license.CustomerName, oldStatus, newStatus, traceInfo);
			_transaction.Commit();
		}


		public void AddTrack(string licenseKey, string customerName, LicenseStatus oldStatus, LicenseStatus newStatus, string traceInfo)
		{
			_transaction.AddTrack(licenseKey, customerName, oldStatus, newStatus, traceInfo);
			_transaction.Commit();
		}


		/// <summary>
		/// Synchronizes the license status.
		/// </summary>
		/// <param name="licenses">The licenses.</param>
		/// <returns>Result of synchronization</returns>
		public async Task<IReadOnlyCollection<SynchronizeLicenseStatusResult>> SynchronizeLicenseStatusAsync(IList<DaltaRen.Shared.Infrastructure.ServiceContract.LicenseStatusTransition> licenses)
		{
			_logger.DebugFormat("Synchronizing {0} license track(s).", licenses.Count);
			var response = await _drmLicenseService.SynchronizeLicenseStatusAsync(licenses, CancellationToken.None).ConfigureAwait(false);
			if (response.ResultCode != 0)
			{
				HandleSynchronizationWarnings(response, false);
			}
			EventHelper.RaiseEvent(this, LicenseStatusSynchronized, null);

			return response.Results.ToList();
		}


		/// <summary>
		/// Synchronizes the license status track with the DRM service (via online contact). Status changes are stored
		/// in a central persistence, and tracked changes are sent to DRM core, so the DRM core can detect changed hardware
		/// identifiers.
		/// </summary>
		/// <returns>The result of synchronization</returns>
		public async Task<TrackSynchronizationResult> SynchronizeLicenseStatusAsync()
		{
			if (!_environment.CanContactOnlineService)
			{
				_logger.Debug("Cannot communicate with online service");
				return CreateTrackSynchronizationResult(false, 5);
			}

			var result = await SynchronizeLicenseStatusTrackInternalAsync().ConfigureAwait(false);

			EventHelper.RaiseEvent(this, LicenseStatusSynchronized, null);

			return result;
		}


		/// <summary>
		/// Creates the track synchronization result.
		/// </summary>
		/// <param name="success">The success.</param>
		/// <param name="resultCode">The result code.</param>
		/// <returns></returns>
		private static TrackSynchronizationResult CreateTrackSynchronizationResult(bool success, int resultCode)
		{
			return new TrackSynchronizationResult(success, resultCode);
		}


		/// <summary>
		/// Creates the license status track transaction instance.
		/// </summary>
		/// <returns></returns>
		private LicenseStatusTrackTransaction CreateTransaction()
		{
			var transaction = new LicenseStatusTrackTransaction(_loggerFactory);
			transaction.DisposeRequested += OnTransactionDisposeRequested;
			transaction.Committing += OnTransactionCommitting;
			_transactions.Add(transaction);

			return transaction;
		}


		/// <summary>
		/// Called when transaction calls Commit().
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void OnTransactionCommitting(object sender, EventArgs e)
		{
			if (!(sender is LicenseStatusTrackTransaction transaction))
			{
				return;
			}

			PersistTracks(transaction.StatusTransitions);
		}

		/// <summary>
		/// Called when a transaction requests to be disposed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void OnTransactionDisposeRequested(object sender, EventArgs e)
		{
			if (!(sender is LicenseStatusTrackTransaction transaction))
			{
				return;
			}

			transaction.DisposeRequested -= OnTransactionDisposeRequested;
			transaction.Committing -= OnTransactionCommitting;
			_transactions.Remove(transaction);
		}
		
		/// <summary>
		/// Saves the license status change tracks.
		/// </summary>
		/// <param name="licenseStatusTransitions">The license status transitions.</param>
		/// <exception cref="LicenseStatusTrackIoException"></exception>
		private void SaveTracksToFile(IEnumerable<DaltaRen.Shared.Infrastructure.ServiceContract.LicenseStatusTransition> licenseStatusTransitions)
		{
			var serializedTracks = licenseStatusTransitions.Select(JsonConvert.SerializeObject).ToList();
			_logger.DebugFormat("Saving {0} license status track(s) to file", serializedTracks.Count);
			try
			{
				_fileEncryptor.EncryptDataByLine(serializedTracks, _trackFilePath);
				_logger.Debug("License tracks saved to file");
			}
			catch (Exception ex)
			{
				_logger.WarnFormat("Error saving license tracks to file - no license tracks saved. Error: '{0}'", ex.Message);
				throw new LicenseStatusTrackIoException(ex);
			}
		}


		/// <summary>
		/// Checks if the status transition is forbidden.
		/// </summary>
		/// <param name="statusTransition">license status transition information</param>
		/// <returns>The result if the status transition is forbidden.</returns>
		private bool IsForbiddenStatusTransition(StatusTransition statusTransition)
		{
			if (this._preventedStatusTransition.Any(transition => transition.from == statusTransition.PreviousStatus && transition.to == statusTransition.NewStatus))
			{
				return true;
			}

			// evaluation extension license should not be able to extend evaluation period when the original license still exists.
			bool isExtensionForbidden = IsExtensionLicenseForbidden(statusTransition);

			return isExtensionForbidden;
		}

		/// <summary>
		/// Check if the transition activates an evaluation extension license that was activated online before.
		/// </summary>
		/// <param name="statusTransition">status transition information.</param>
		/// <returns>The result if it is banned status transition.</returns>
		private bool IsExtensionLicenseForbidden(StatusTransition statusTransition)
		{
			var licenseData = _licenseValidator.ValidateLicenseByDrmCore(statusTransition.LicenseKey, statusTransition.CustomerName).LicenseData;
			if (licenseData == null)
			{
				// the key is not valid, so it is no evaluation extension licence
				return false;
			}
			var articleNumber = LicenseArticleHelper.GetArticleNumberString(licenseData.ArticleNumber);

			var isEvaluationExtension = _licenseHelper.IsEvaluationExtensionLicense(articleNumber);

			// only from online activation => activate.
			var isActivateStatus = statusTransition.NewStatus == LicenseStatus.Activated;
			var isOnlineActivatedStatus =
				statusTransition.PreviousStatus == LicenseStatus.ActivatedOnlineForBoard ||
				statusTransition.PreviousStatus == LicenseStatus.ActivatedOnline;

			return isEvaluationExtension && isActivateStatus && isOnlineActivatedStatus;
		}


		/// <summary>
		/// Deletes the license status tracking temporary file.
		/// </summary>
		private void DeleteLicenseStatusTracksTempFile()
		{
			try
			{
				if (_fileSystem.File.Exists(_trackFilePath))
				{
					_fileSystem.File.Delete(_trackFilePath);
				}
			}
			catch (Exception ex)
			{
				_logger.Warn("Failed to delete license status tracks file", ex);
			}
		}


		/// <summary>
		/// Gets a list of deserialized license tracks info.
		/// </summary>
		/// <param name="serializedLicenseStatusTransitions">The serialized license status transitions.</param>
		/// <returns></returns>
		private List<StatusTransition> GetDeserializedTrackInfos(IEnumerable<string> serializedLicenseStatusTransitions)
		{
			var deserializedLicenseStatusTransitions = new List<DaltaRen.Shared.Infrastructure.ServiceContract.LicenseStatusTransition>();
			foreach (var transition in serializedLicenseStatusTransitions)
			{
				try
				{
					var deserializedItem = JsonConvert.DeserializeObject<DaltaRen.Shared.Infrastructure.ServiceContract.LicenseStatusTransition>(transition);
					if (deserializedItem == null)
					{
						continue;
					}
					deserializedLicenseStatusTransitions.Add(deserializedItem);
				}
				catch
				{
					_logger.WarnFormat("Unable to deserialize license track info: '{0}'", transition);
				}
			}

			return deserializedLicenseStatusTransitions.Select(StatusTransitionExtensions.ToStatusTransition).ToList();
		}


		/// <summary>
		/// Loads the license status change tracks.
		/// </summary>
		/// <returns></returns>
		private List<StatusTransition> LoadLicenseStatusTransitions()
		{
			if (!_fileSystem.File.Exists(_trackFilePath))
			{
				return new List<StatusTransition>();
			}

			var serializedLicenseStatusTransitions = _fileEncryptor.DecryptLineEncryptedData(_trackFilePath);
			return GetDeserializedTrackInfos(serializedLicenseStatusTransitions);
		}


		/// <summary>
		/// Updates status of online activated licenses.
		/// </summary>
		/// <param name="serviceResponse">The serviceResponse.</param>
		private void UpdateOnlineActivatedLicenseStatus(SynchronizeLicenseStatusResponse serviceResponse)
		{
			if (serviceResponse == null)
			{
				return;
			}

			var activatedLicenseResults = serviceResponse.Results.Where(x => x.ResultCode == 0).Where(x => x.StatusTransition.NewStatus == LicenseStatus.ActivatedOnline.ToServiceContractLicenseStatus() || x.StatusTransition.NewStatus == LicenseStatus.ActivatedOnlineForBoard.ToServiceContractLicenseStatus());
			var licenseActivationInfo =
				activatedLicenseResults.GroupBy(x => x.StatusTransition.LicenseKey).Select(x => x.OrderByDescending(y => y.StatusTransition.ChangeDate).First())
					       .Select(x => new LicenseActivationInfo(x.StatusTransition.LicenseKey, x.StatusTransition.HardwareId, x.StatusTransition.ExpirationDate));

			EventHelper.RaiseEvent(this, LicensesActivated, new LicensesActivatedEventArgs(licenseActivationInfo));
		}
		

		/// <summary>
		/// Synchronizes the license status track asynchronous internal.
		/// </summary>
		/// <returns></returns>
		private async Task<TrackSynchronizationResult> SynchronizeLicenseStatusTrackInternalAsync()
		{
			SynchronizeLicenseStatusResponse response;
			using (await _trackAsyncLock.LockAsync().ConfigureAwait(false))
			{
				_logger.Debug("Starting license status track synchronization");

				try
				{
					using (var mutexHandle = await _drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
					{
						var licenses = LoadLicenseStatusTransitions();
						licenses = FilterForbiddenStatusTransitions(licenses).ToList();
						if (licenses.Any())
						{
							_logger.DebugFormat("Synchronizing {0} license track(s).", licenses.Count);
							response = await (_drmLicenseService.SynchronizeLicenseStatusAsync(licenses.Select(x=>x.ToLicenseStatusTransition()), CancellationToken.None)).ConfigureAwait(false);
						}
						else
						{
							_logger.Debug("No license tracks to synchronize - skipping.");
							return CreateTrackSynchronizationResult(true, 5);
						}

						if (response.ResultCode != 0)
						{
							return HandleSynchronizationWarnings(response, true);
						}

						DeleteLicenseStatusTracksTempFile();
					}
				}
				catch (Exception ex)
				{
					_logger.Warn("Synchronizing license track(s) failed.", ex);
					return CreateTrackSynchronizationResult(false, 2);
				}
				finally
				{
					_logger.Debug("Leaving license status track synchronization.");
				}
			}

			UpdateOnlineActivatedLicenseStatus(response);

			return CreateTrackSynchronizationResult(true, 0);
		}

		/// <summary>
		/// Handles the synchronization warnings.
		/// </summary>
		/// <param name="serviceResponse">The service response.</param>
		/// <param name="useLicenseTracks">if set to <c>true</c> [use license tracks].</param>
		/// <returns></returns>
		private TrackSynchronizationResult HandleSynchronizationWarnings(SynchronizeLicenseStatusResponse serviceResponse, bool useLicenseTracks)
		{
			_logger.WarnFormat("Synchronize license status with code: {0} occured. Message: '{1}'", serviceResponse.ResultCode, serviceResponse.ResultMessage);

			if (useLicenseTracks)
			{
				RefreshTrackFile(serviceResponse);
			}

			UpdateOnlineActivatedLicenseStatus(serviceResponse);

			switch (serviceResponse.ResultCode)
			{
				case -1:
				case 1:
				case 3:
				case 4:
				case DrmServiceErrorCode.ClientTrackAccessDenied:
					// sync not done
					return CreateTrackSynchronizationResult(false, serviceResponse.ResultCode);
				default:
					return CreateTrackSynchronizationResult(true, 0);
			}
		}
		
		/// <summary>
		/// Refreshes the track file with the tracks that could not be synchronized.
		/// </summary>
		/// <param name="serviceResponse">The synchronize response.</param>
		private void RefreshTrackFile(SynchronizeLicenseStatusResponse serviceResponse)
		{
			var failedTracks = new List<DaltaRen.Shared.Infrastructure.ServiceContract.LicenseStatusTransition>();
			foreach (var synchronizedLicenseStatus in serviceResponse.Results)
			{
				if (synchronizedLicenseStatus.ResultCode == 0)
				{
					continue;
				}

				_logger.DebugFormat("Synchronize result for license track info '{0}'", synchronizedLicenseStatus.ToString());

				failedTracks.Add(synchronizedLicenseStatus.StatusTransition);
			}

			DeleteLicenseStatusTracksTempFile();
			SaveTracksToFile(failedTracks);
		}
	}
}

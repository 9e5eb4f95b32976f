/*
 * Stamps licenses with this machine's hardware ID and MAC addresses and marks them
 * HostInfoOutdated, while holding the license-track and license file locks. Licenses that are
 * already HostInfoOutdated or Revoked are rejected before anything changes. Each license goes into
 * either the evaluation-extension list or the ordinary binding list, and its status change is
 * added to a tracking transaction. When canCommit is true, the repository then updates the
 * statuses of both lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
	[Export(typeof(IEngineeringLicenseBinder))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class EngineeringLicenseBinder : IEngineeringLicenseBinder
	{
		private readonly IHardwareInfoDetector _hardwareInfoDetector;
		private readonly ILicenseHelper _licenseHelper;
		private readonly ILicenseRepositoryExtended _licenseRepository;
		private readonly IDrmFileLocker _drmFileLocker;
		private readonly ILicenseStatusTrackManager _licenseStatusTrackManager;
		private readonly ILogger _logger;

		[ImportingConstructor]
		public EngineeringLicenseBinder(
			IHardwareInfoDetector hardwareInfoDetector, ILicenseHelper licenseHelper,
			ILicenseRepositoryExtended licenseRepository, IDrmFileLocker drmFileLocker,
			ILicenseStatusTrackManager licenseStatusTrackManager, ILoggerFactory loggerFactory
		)
		{
			_hardwareInfoDetector = hardwareInfoDetector;
			_licenseHelper = licenseHelper;
			_licenseRepository = licenseRepository;
			_drmFileLocker = drmFileLocker;
			_licenseStatusTrackManager = licenseStatusTrackManager;
			_logger = loggerFactory.GetLogger(typeof(EngineeringLicenseBinder));
		}

		/// <summary>
		/// The input is copied to a list once, so it is enumerated only a single time. The track
		/// file lock is taken before the license file lock, and the nested using blocks release
		/// them in reverse order.
		/// </summary>
		public async Task BindLicensesAsync(IEnumerable<ILicense> licenses, bool canCommit = true)
		{
			List<ILicense> licensesToUpdate = licenses.ToList();
			_logger.DebugFormat("Bind license to local computer: {_count} license, CanCommit: {canCommit}",
			                    licensesToUpdate.Count,
			                    canCommit);
			using (IFileMutexHandle _ = await _drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
			using (IFileMutexHandle __ = await _drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
			{
				// This check runs before any license is modified, so a rejected license leaves
				// every license in the batch untouched.
				CheckLicenseStatus(licensesToUpdate);
				LicenseBoundInfo(canCommit, licensesToUpdate, out List<ILicense> bindingLicenses,
				                 out List<ILicense> evaluatedLicenses);

				_logger.Debug("License bindingInfo recorded and license file saved.");
				if (canCommit)
				{
					await UpdateEvaluationStatusAsync(bindingLicenses, evaluatedLicenses).ConfigureAwait(false);
				}

				_logger.Debug("Evaluation status updated.");
			}
		}

		/// <summary>
		/// Throws on the first offending license. LicenseBoundInfo sets HostInfoOutdated, so
		/// passing the same license objects to BindLicensesAsync a second time makes this throw.
		/// </summary>
		private static void CheckLicenseStatus(List<ILicense> licenses)
		{
			foreach (ILicense license in licenses.Where(l => l.Status == LicenseStatus.HostInfoOutdated ||
			                                                 l.Status == LicenseStatus.Revoked))
			{
				throw new InvalidLicenseStatusException(license);
			}
		}

		/// <summary>
		/// Modifies each license in place. The MAC value joins the detector's addresses with a
		/// comma and a space, so two addresses A and B become "A, B". The old status is captured
		/// before it is overwritten, so the track records the change from that status to
		/// HostInfoOutdated.
		/// </summary>
		private void LicenseBoundInfo(bool canCommit, List<ILicense> licensesToUpdate,
			out List<ILicense> bindingLicenses, out List<ILicense> evaluatedLicenses)
		{
			ILicenseStatusTrackTransaction transaction = _licenseStatusTrackManager.BeginTransaction();
			string hardwareId = _hardwareInfoDetector.HardwareId;
			string MAC = string.Join(", ", _hardwareInfoDetector.MacAddress);
			bindingLicenses = new List<ILicense>();
			evaluatedLicenses = new List<ILicense>();
			foreach (ILicense licenseToUpdate in licensesToUpdate)
			{
				LicenseStatus oldStatus = licenseToUpdate.Status;
				licenseToUpdate.HardwareId = hardwareId;
				licenseToUpdate.MacAddress = MAC;
				licenseToUpdate.Status = LicenseStatus.HostInfoOutdated;
				// The expiration date is recomputed from the article number rather than kept from
				// the license.
				licenseToUpdate.ExpirationDate = _licenseHelper.GetExpirationDate(licenseToUpdate.ArticleNumber);
				if (_licenseHelper.IsEvaluationExtensionEngineeringLicense(licenseToUpdate.ArticleNumber))
				{
					evaluatedLicenses.Add(licenseToUpdate);
				}
				else
				{
					bindingLicenses.Add(licenseToUpdate);
				}

				transaction.AddTrack(licenseToUpdate.LicenseKey, licenseToUpdate.CustomerName, oldStatus,
				                     LicenseStatus.HostInfoOutdated, hardwareId);
			}

			if (!canCommit)
			{
				transaction.Commit();
			}
			else
			{
				transaction.Cancel();
			}
		}


		/// <summary>
		/// Binding licenses are updated with true and evaluation-extension licenses with false, in
		/// that order. Each call finishes before the next one starts.
		/// </summary>
		private async Task UpdateEvaluationStatusAsync(List<ILicense> bindingLicenses, List<ILicense> evaluatedLicenses)
		{
			_logger.Debug("Update license status to Online or Offline if license is evaluation license.");
			await _licenseRepository.UpdateLicenseStatusAsync(bindingLicenses, true).ConfigureAwait(false);
			await _licenseRepository.UpdateLicenseStatusAsync(evaluatedLicenses, false).ConfigureAwait(false);
		}
	}
}

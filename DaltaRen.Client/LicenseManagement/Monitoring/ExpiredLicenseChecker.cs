/*
 * Finds time-limited licenses that are Activated or Reactivated and whose expiration day has
 * arrived. It sets their status to Invalidated and writes all changed licenses back in one
 * repository call. The whole scan and update run while holding the license file lock, so the
 * change is made as one step under that lock.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using ClientContract = DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseHelper = DaltaRen.Client.Contract.LicenseManagement.ILicenseHelper;
using System.Collections.Generic;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.Contract;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.Monitoring
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IExpiredLicenseChecker))]
    class ExpiredLicenseChecker : IExpiredLicenseChecker
    {
        private readonly ILicenseRepositoryExtended m_Repository;
        private readonly ILicenseHelper m_LicenseHelper;
        private readonly ClientContract.ILicenseFormatter m_LicenseFormatter;
        private readonly IDrmFileLocker m_FileLocker;
        private readonly ILogger m_Logger;

        [ImportingConstructor]
        public ExpiredLicenseChecker(ILicenseRepositoryExtended repository, ILicenseHelper licenseHelper, ClientContract.ILicenseFormatter licenseFormatter, ILoggerFactory loggerFactory, IDrmFileLocker fileLocker)
        {
            m_Repository = repository;
            m_LicenseHelper = licenseHelper;
            m_LicenseFormatter = licenseFormatter;
            m_FileLocker = fileLocker;
            m_Logger = loggerFactory.GetLogger(typeof(ExpiredLicenseChecker));
        }

        public async Task CheckAsync()
        {
            // The lock is released when the using block ends, after the update has finished or its
            // LockFileException has been logged.
            using (await m_FileLocker.LockLicenseFileAsync().ConfigureAwait(false))
            {
                m_Logger.Info("Check for expired licenses");
                var expiredLicenses = new List<ClientContract.ILicense>();
                var currentTime = DateTime.UtcNow;
                foreach (var license in m_Repository.GetAllLicenses().Where(IsActiveTimedLicense))
                {
                    // Comparison is by date only: a license expiring at any time of day D is
                    // invalidated by the first check on day D, and one that expired on an earlier
                    // day is caught as well.
                    if (license.ExpirationDate.Date <= currentTime.Date)
                    {
                        MarkLicenseAsExpired(license, expiredLicenses);
                    }
                }
                // No repository call is made when nothing has expired.
                if (expiredLicenses.Any())
                {
                    try
                    {
                        await m_Repository.UpdateLicenseStatusAsync(expiredLicenses, false).ConfigureAwait(false);
                    }
                    catch (LockFileException)
                    {
                        m_Logger.Warn("Failed to take file lock before database actions to update expired licenses.");
                    }
                }
            }
        }

        /// <summary>
        /// Mutates the license object returned by the repository and records it for the batch
        /// update; the key is masked before logging.
        /// </summary>
        private void MarkLicenseAsExpired(ClientContract.ILicense license, IList<ClientContract.ILicense> invalidatedLicense)
        {
            var maskedLicenseKey = m_LicenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            m_Logger.InfoFormat("Status of license {1} is beeing changed from {0} to the value Invalidated", license.Status, maskedLicenseKey);
            license.Status = ClientContract.LicenseStatus.Invalidated;
            invalidatedLicense.Add(license);
        }

        /// <summary>
        /// Licenses already Invalidated, or in any status other than Activated or Reactivated, are
        /// excluded, which keeps repeated daily checks from re-marking and rewriting the same
        /// licenses.
        /// </summary>
        private bool IsActiveTimedLicense(ClientContract.ILicense licenseConfig)
        {
            return m_LicenseHelper.IsTimeLimitedLicense(licenseConfig.ArticleNumber)
                   && (licenseConfig.Status == ClientContract.LicenseStatus.Activated
                       || licenseConfig.Status == ClientContract.LicenseStatus.Reactivated);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal class LicenseRepositoryTransaction : ILicenseRepositoryTransaction, IDisposable
    {
        public event EventHandler<LicensesChangedEventArgs> Cancelling;

        public event EventHandler<LicensesChangedEventArgs> Committing;

        public event EventHandler<LicensesChangedEventArgs> LicenseUpdated;

        private static readonly LicenseStatus[] StatusNotModificated = new[] { LicenseStatus.LicenseNotGenerated, LicenseStatus.Expired };

        private bool disposed;
        private readonly IList<ILicense> changedLicenses;
        private readonly ILicenseRepositoryExtended licenseRepository;
        private readonly ILicenseStatusSynchronizer licenseStatusSynchronizer;
        private readonly ILogger logger;

        public LicenseRepositoryTransaction(ILicenseRepositoryExtended licenseRepository, ILicenseStatusSynchronizer licenseStatusSynchronizer, ILoggerFactory loggerFactory)
        {
            this.licenseRepository = licenseRepository;
            this.licenseStatusSynchronizer = licenseStatusSynchronizer;
            this.licenseRepository.UpdatingRepository += this.OnContainingRepositoryChangedAsync;
            this.licenseStatusSynchronizer.LicensesStatusSynchronized += this.OnLicensesStatusSynchronizedAsync;
            this.logger = loggerFactory.GetLogger(typeof(LicenseRepositoryTransaction));
            this.changedLicenses = new List<ILicense>();
        }

        #region Public Members

        public ILicense[] PendingChangedLicenses => this.changedLicenses.ToArray();

        public bool AnyPendingChanges => this.changedLicenses.Any();

        public void ApplyTransactionalLicenseStatus(LicenseModel model)
        {
            var panTransactionalChange = this.changedLicenses.FirstOrDefault(transactionalLicense => transactionalLicense.IsTheSameLicense(model.LicenseKey));

            if (panTransactionalChange == null)
            {
                return;
            }

            this.logger.DebugFormat("Updating license with license key '{LicenseKey}' transaction", LicenseFormatter.GetMaskedLicenseKey(model.LicenseKey));
            this.ApplyNewStatusFromModel(model, panTransactionalChange);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        public void Commit()
        {
            EventHelper.RaiseEvent(this, this.Committing, new LicensesChangedEventArgs(this.changedLicenses));
            this.changedLicenses.Clear();
        }

        public void UpdateLicenseStatus(IEnumerable<ILicense> licenses)
        {
            var allLicenses = this.licenseRepository.GetAllLicenses();

            var updatedLicenses = licenses.Where(license => this.AddToLicensesToUpdate(allLicenses, license)).ToList();
            if (!updatedLicenses.Any())
            {
                return;
            }

            EventHelper.RaiseEvent(this, this.LicenseUpdated, new LicensesChangedEventArgs(updatedLicenses));
        }

        public void Cancel()
        {
            EventHelper.RaiseEvent(this, this.Cancelling, new LicensesChangedEventArgs(this.changedLicenses));
            this.changedLicenses.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.licenseRepository.UpdatingRepository -= this.OnContainingRepositoryChangedAsync;
                this.licenseStatusSynchronizer.LicensesStatusSynchronized -= this.OnLicensesStatusSynchronizedAsync;
            }

            this.disposed = true;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Members

        private static bool HasDeviceStatusChange(ILicense transactionalLicense, ILicense repositoryLicense)
        {
            return (string.IsNullOrEmpty(repositoryLicense.HardwareId)
                    || string.Equals(transactionalLicense.HardwareId, repositoryLicense.HardwareId)) &&
                   transactionalLicense.Status != repositoryLicense.Status &&
                   !StatusNotModificated.Contains(transactionalLicense.Status);
        }

        private Task OnLicensesStatusSynchronizedAsync(object sender, EventArgs e)
        {
            this.logger.Debug("Licenses status are synchronized, updating provided licenses if they change");
            this.UpdateTransactionalLicenses();
            return Task.CompletedTask;
        }

        private void UpdateTransactionalLicenses()
        {
            foreach (var model in this.licenseRepository.GetAllLicenseModels())
            {
                var transactionalLicense = this.changedLicenses.FirstOrDefault(changedLicense => changedLicense.IsTheSameLicense(model.LicenseKey));
                if (transactionalLicense == null)
                {
                    continue;
                }

                if (!HasDeviceStatusChange(transactionalLicense, model))
                {
                    this.changedLicenses.Remove(transactionalLicense);
                }
            }
        }

        private Task OnContainingRepositoryChangedAsync(object sender, EventArgs e)
        {
            this.logger.Debug("Containing repository has changed, updating provided licenses if they change");
            this.UpdateTransactionalLicenses();
            return Task.CompletedTask;
        }

        private bool AddToLicensesToUpdate(IReadOnlyCollection<ILicense> allLicenses, ILicense license)
        {
            var stringLicense = LicenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            this.logger.DebugFormat("Adding license with license key '{LicenseKey}' to transaction", stringLicense);
            var repositoryLicense = allLicenses.FirstOrDefault(repoLicense => (repoLicense.IsTheSameLicense(license.LicenseKey)));
            if (repositoryLicense == null)
            {
                this.logger.DebugFormat("Repository license with license key '{LicenseKey}' is not valid for transaction", Array.Empty<object>());
                return false;
            }

            var transactionalLicense = this.changedLicenses.FirstOrDefault(changedLicense => changedLicense.IsTheSameLicense(license.LicenseKey));
            if (transactionalLicense != null)
            {
                this.changedLicenses.Remove(transactionalLicense);
            }

            this.ApplyNewStatusFromModel(repositoryLicense, license);
            this.changedLicenses.Add(repositoryLicense);
            this.logger.InfoFormat("License with license key '{LicenseKey}' updated to repository", stringLicense);
            return true;
        }

        private void ApplyNewStatusFromModel(ILicense a_License, ILicense model)
        {
            this.logger.DebugFormat("Updating license, canReset: initial {InitialCanReset}, new {NewCanReset}", a_License.CanReset, model.CanReset);
            a_License.CanReset = model.CanReset;
            this.logger.DebugFormat("Updating license, status: initial {InitialStatus}, new {NewStatus}", a_License.Status, model.Status);
            a_License.Status = model.Status;
            this.logger.DebugFormat("Updating license, hw id: initial {InitialHardwareId}, new {NewHardwareId}", a_License.HardwareId, model.HardwareId);
            a_License.HardwareId = model.HardwareId;
            this.logger.DebugFormat("Updating license, mac: initial {InitialMac}, new {NewMac}", a_License.MacAddress, model.MacAddress);
            a_License.MacAddress = model.MacAddress;
            this.logger.DebugFormat("Updating license, device id: initial {InitialDeviceId}, new {NewDeviceId}", a_License.DeviceId, model.DeviceId);
            a_License.DeviceId = model.DeviceId;
            this.logger.DebugFormat("Updating license, expiration date: initial {InitialExpirationDate}, new {NewExpirationDate}", a_License.ExpirationDate, model.ExpirationDate);
            a_License.ExpirationDate = model.ExpirationDate;
        }

        #endregion

    }
}

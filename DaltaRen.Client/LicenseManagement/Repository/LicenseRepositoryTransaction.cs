/*
 * Keeps a list of pending license changes checked against a license repository, and raises events
 * when the list is committed or cancelled. UpdateLicenseStatus matches incoming licenses to the
 * repository, copies their status, hardware, MAC, device and expiry values onto the matched
 * repository licenses, and keeps those as pending. ApplyTransactionalLicenseStatus works the other
 * way and writes a pending license's values onto a supplied model. Pending entries whose device
 * status no longer differs from the repository model are dropped whenever the repository or the
 * status synchronizer raises its event. The constructor subscribes to both events and Dispose
 * removes the subscriptions.
 */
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

        /// <summary>
        /// A pending license with one of these statuses never counts as a device change, so the
        /// next resync drops it.
        /// </summary>
        private static readonly LicenseStatus[] StatusNotModificated = new[] { LicenseStatus.LicenseNotGenerated, LicenseStatus.Expired };

        private bool disposed;
        /// <summary>
        /// Holds at most one entry per license key, because AddToLicensesToUpdate removes any
        /// earlier match before adding.
        /// </summary>
        private readonly IList<ILicense> changedLicenses;
        private readonly ILicenseRepositoryExtended licenseRepository;
        private readonly ILicenseStatusSynchronizer licenseStatusSynchronizer;
        private readonly ILogger logger;

        public LicenseRepositoryTransaction(ILicenseRepositoryExtended licenseRepository, ILicenseStatusSynchronizer licenseStatusSynchronizer, ILoggerFactory loggerFactory)
        {
            this.licenseRepository = licenseRepository;
            this.licenseStatusSynchronizer = licenseStatusSynchronizer;
            // These subscriptions keep this instance reachable from the repository and
            // synchronizer until Dispose removes them.
            this.licenseRepository.UpdatingRepository += this.OnContainingRepositoryChangedAsync;
            this.licenseStatusSynchronizer.LicensesStatusSynchronized += this.OnLicensesStatusSynchronizedAsync;
            this.logger = loggerFactory.GetLogger(typeof(LicenseRepositoryTransaction));
            this.changedLicenses = new List<ILicense>();
        }

        #region Public Members

        /// <summary>
        /// ToArray returns a new array, so callers cannot add to or remove from the pending list
        /// through it.
        /// </summary>
        public ILicense[] PendingChangedLicenses => this.changedLicenses.ToArray();

        public bool AnyPendingChanges => this.changedLicenses.Any();

        public void ApplyTransactionalLicenseStatus(LicenseModel model)
        {
            // A model with no pending match is left untouched.
            var transactionalChange = this.changedLicenses.FirstOrDefault(transactionalLicense => transactionalLicense.IsTheSameLicense(model.LicenseKey));

            if (transactionalChange == null)
            {
                return;
            }

            this.logger.DebugFormat("Updating license with license key '{LicenseKey}' transaction", LicenseFormatter.GetMaskedLicenseKey(model.LicenseKey));
            // The first argument is the target, so the pending license's values overwrite the
            // model's fields, and the model then shows the uncommitted state.
            this.ApplyNewStatusFromModel(model, transactionalChange);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        public void Commit()
        {
            // The list is cleared only after the event is raised, so handlers are called with the
            // pending licenses still present.
            EventHelper.RaiseEvent(this, this.Committing, new LicensesChangedEventArgs(this.changedLicenses));
            this.changedLicenses.Clear();
        }

        public void UpdateLicenseStatus(IEnumerable<ILicense> licenses)
        {
            // The repository is read once, so every incoming license is matched against the same
            // snapshot.
            var allLicenses = this.licenseRepository.GetAllLicenses();

            // ToList runs AddToLicensesToUpdate for every incoming license, and that call changes
            // the pending list. Calling Any directly on the lazy query would stop at the first
            // match. For example, with three incoming licenses of which two exist in the
            // repository, both are made pending and the event carries two.
            var updatedLicenses = licenses.Where(license => this.AddToLicensesToUpdate(allLicenses, license)).ToList();
            if (!updatedLicenses.Any())
            {
                return;
            }

            // LicenseUpdated is raised only when at least one incoming license matched the
            // repository.
            EventHelper.RaiseEvent(this, this.LicenseUpdated, new LicensesChangedEventArgs(updatedLicenses));
        }

        public void Cancel()
        {
            EventHelper.RaiseEvent(this, this.Cancelling, new LicensesChangedEventArgs(this.changedLicenses));
            this.changedLicenses.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the handlers are removed only once.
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

        /// <summary>
        /// Returns true only when all three conditions hold. The repository license has no hardware
        /// id or the same one, the status differs, and the pending status is not one of
        /// StatusNotModificated. A different non-empty hardware id therefore counts as no change.
        /// </summary>
        private static bool HasDeviceStatusChange(ILicense transactionalLicense, ILicense repositoryLicense)
        {
            return (string.IsNullOrEmpty(repositoryLicense.HardwareId)
                    || string.Equals(transactionalLicense.HardwareId, repositoryLicense.HardwareId)) &&
                   transactionalLicense.Status != repositoryLicense.Status &&
                   !StatusNotModificated.Contains(transactionalLicense.Status);
        }

        /// <summary>
        /// The work runs synchronously, so a completed task is returned.
        /// </summary>
        private Task OnLicensesStatusSynchronizedAsync(object sender, EventArgs e)
        {
            this.logger.Debug("Licenses status are synchronized, updating provided licenses if they change");
            this.UpdateTransactionalLicenses();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loops over repository models rather than the pending list, so removing entries inside
        /// the loop is allowed. Pending licenses that have no model in the repository are kept.
        /// </summary>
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

        /// <summary>
        /// Does the same resync as the synchronizer handler, for a repository update.
        /// </summary>
        private Task OnContainingRepositoryChangedAsync(object sender, EventArgs e)
        {
            this.logger.Debug("Containing repository has changed, updating provided licenses if they change");
            this.UpdateTransactionalLicenses();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when the key is not in the snapshot. Otherwise it copies the incoming
        /// values onto the repository license and stores that object as pending in place of any
        /// earlier entry.
        /// </summary>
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
                // Removing first prevents a duplicate, even when the earlier entry is this same
                // repository object.
                this.changedLicenses.Remove(transactionalLicense);
            }

            this.ApplyNewStatusFromModel(repositoryLicense, license);
            this.changedLicenses.Add(repositoryLicense);
            this.logger.InfoFormat("License with license key '{LicenseKey}' updated to repository", stringLicense);
            return true;
        }

        /// <summary>
        /// Writes into the first argument from the second. Each field's old and new value is logged
        /// before it is overwritten.
        /// </summary>
        private void ApplyNewStatusFromModel(ILicense license, ILicense model)
        {
            this.logger.DebugFormat("Updating license, canReset: initial {InitialCanReset}, new {NewCanReset}", license.CanReset, model.CanReset);
            license.CanReset = model.CanReset;
            this.logger.DebugFormat("Updating license, status: initial {InitialStatus}, new {NewStatus}", license.Status, model.Status);
            license.Status = model.Status;
            this.logger.DebugFormat("Updating license, hw id: initial {InitialHardwareId}, new {NewHardwareId}", license.HardwareId, model.HardwareId);
            license.HardwareId = model.HardwareId;
            this.logger.DebugFormat("Updating license, mac: initial {InitialMac}, new {NewMac}", license.MacAddress, model.MacAddress);
            license.MacAddress = model.MacAddress;
            this.logger.DebugFormat("Updating license, device id: initial {InitialDeviceId}, new {NewDeviceId}", license.DeviceId, model.DeviceId);
            license.DeviceId = model.DeviceId;
            this.logger.DebugFormat("Updating license, expiration date: initial {InitialExpirationDate}, new {NewExpirationDate}", license.ExpirationDate, model.ExpirationDate);
            license.ExpirationDate = model.ExpirationDate;
        }

        #endregion

    }
}

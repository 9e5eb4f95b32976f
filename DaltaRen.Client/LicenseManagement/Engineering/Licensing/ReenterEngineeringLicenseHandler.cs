/*
 * Decides whether a license that the repository is asked to add again may be rebound to this
 * machine, and if so rebinds it. The constructor hooks the repository's add-existing request. The
 * handler runs CanReenterLicenseAsync, which applies local rules on status, product, hardware and
 * registration type, and calls the license validator only in one case. On success the license is
 * tracked, moved to the current hardware id and saved, the request is marked handled and
 * EngineeringLicenseReentered is raised. On failure only an error code goes back on the request.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.LicenseManagement.Validation;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IReenterEngineeringLicenseHandler))]
    internal class ReenterEngineeringLicenseHandler : IReenterEngineeringLicenseHandler
    {
        private readonly ILicenseStatusTrackManager _licenseStatusTrackManager;

        private readonly IHardwareInfoDetector _hardwareInfoDetector;

        private readonly ILicenseHelper _licenseHelper;

        private readonly ILicenseRepositoryExtended _licenseRepository;

        private readonly IProductLicenseRequirement _productLicenseRequirement;

        private readonly ILicenseValidator _licenseValidator;

        [ImportingConstructor]
        public ReenterEngineeringLicenseHandler(
            ILicenseStatusTrackManager licenseStatusTrackManager,
            IHardwareInfoDetector hardwareInfoDetector,
            ILicenseHelper licenseHelper,
            ILicenseRepositoryExtended licenseRepository,
            IProductLicenseRequirement productLicenseRequirement,
            ILicenseValidator licenseValidator)
        {
            _licenseStatusTrackManager = licenseStatusTrackManager;
            _hardwareInfoDetector = hardwareInfoDetector;
            _licenseHelper = licenseHelper;
            _licenseRepository = licenseRepository;
            _productLicenseRequirement = productLicenseRequirement;
            _licenseValidator = licenseValidator;
            // Subscribing in the constructor means requests are handled from construction on; as a
            // shared part, one instance holds this subscription.
            _licenseRepository.AddExistingLicenseRequested += HandleAddExistingLicenseRequestedAsync;
        }

        public event AsyncEventHandler<EngineeringLicenseReenteredEventArgs> EngineeringLicenseReentered;

        private async Task HandleAddExistingLicenseRequestedAsync(
            object sender,
            AddExistingLicenseRequestedEventArgs e)
        {
            // The license is updated and the request marked handled before the event is raised, so
            // subscribers already see the new hardware id.
            var reenterEngineeringLicenseCheck = await CanReenterLicenseAsync(e.ExistingLicense).ConfigureAwait(false);
            if (reenterEngineeringLicenseCheck.CanReenterLicense)
            {
                UpdateLicense(e.ExistingLicense);
                e.Handled = true;
                await EventHelper.RaiseAsync(this, EngineeringLicenseReentered, new EngineeringLicenseReenteredEventArgs(e.ExistingLicense)).ConfigureAwait(false);   
            }
            else
            {
                // Handled stays false here; for an evaluation license, or one that CanBeReentered
                // accepts without setting the flag, the error passed on is None.
                e.CustomizedAddLicenseError = reenterEngineeringLicenseCheck.CustomizedReenterLicenseError;   
            }
        }

        protected async Task<CanReenterLicenseCheckResult> CanReenterLicenseAsync(ILicense license)
        {
            var result = new CanReenterLicenseCheckResult
            {
                CanReenterLicense = false,
                CustomizedReenterLicenseError = AddLicenseError.None
            };

            // Validation runs only when the license is not in evaluation and CanBeReentered
            // returns false; otherwise the result is whatever CanBeReentered left, which for an
            // evaluation license is false with no error.
            if (!IsEvaluateLicense(license) && !CanBeReentered(license, result))
            {
                await ValidateLicenseAndSetErrorResultAsync(license, result).ConfigureAwait(false);
            }
            return result;
        }

        private static bool IsEvaluateLicense(ILicense license)
        {
            return license.Status == LicenseStatus.Evaluate;
        }

        private bool CanBeReentered(ILicense license, CanReenterLicenseCheckResult result)
        {
            var articleNumber = license.ArticleNumber;
            var hardwareId = license.HardwareId;
            // A missing requirement or an empty short article number fails the product check, so
            // the method returns true without touching the result.
            var isEngineeringSoftware = _productLicenseRequirement != null && !string.IsNullOrEmpty(_productLicenseRequirement.ShortArticleNumber);
            // Prefix match: with short number ABC, the article number ABC-123 counts as this
            // product's license.
            var isLicenseForCurrentProduct = isEngineeringSoftware && articleNumber.StartsWith(_productLicenseRequirement.ShortArticleNumber);
            var isOtherHardware = _hardwareInfoDetector.HardwareId != hardwareId;
            var isEngineeringPcSoftwareLicense = _licenseHelper.IsEngineeringPcSoftwareLicense(articleNumber);
            if (isLicenseForCurrentProduct && isOtherHardware && isEngineeringPcSoftwareLicense)
            {
                // Only a license for this product, bound to other hardware and classed as
                // engineering PC software reaches here; an asset registration is accepted
                // outright, any other returns false so the caller sends it to the validator.
                if (license.RegistrationType == LicenseRegistrationType.Asset)
                {
                    result.CanReenterLicense = true;
                    return true;
                }
                return false;
            }
            return true;
        }

        private async Task ValidateLicenseAndSetErrorResultAsync(ILicense license, CanReenterLicenseCheckResult result)
        {
            var errors = await _licenseValidator.ValidateLicensesAsync(new[] { license.LicenseKey }, license.CustomerName, System.Threading.CancellationToken.None).ConfigureAwait(false);
            // Single throws unless exactly one result comes back, matching the one key sent.
            var validationResult = errors.Single();
            if (validationResult.IsValid)
            {
                result.CanReenterLicense = true;
            }
            else
            {
                // The failure reason is mapped to the add-license error code that the handler
                // copies to the request.
                result.CustomizedReenterLicenseError = validationResult.Reason.ToAddLicenseError();
            }
        }

        private void UpdateLicense(ILicense license)
        {
            var oldStatus = license.Status;
            // Both tracks are written before HardwareId is overwritten, so the first still names
            // the old hardware: it records the old status going to NotAssigned there, and the
            // second records the same old status on this machine.
            _licenseStatusTrackManager.AddTrack(license.LicenseKey, license.CustomerName, oldStatus, LicenseStatus.NotAssigned, license.HardwareId);
            _licenseStatusTrackManager.AddTrack(license.LicenseKey, license.CustomerName, oldStatus, oldStatus, _hardwareInfoDetector.HardwareId);

            license.HardwareId = _hardwareInfoDetector.HardwareId;
            // Only a returned license changes status, to Assigned; any other status is kept.
            if (oldStatus == LicenseStatus.Returned)
            {
                license.Status = LicenseStatus.Assigned;
            }

            _licenseRepository.UpdateLicenseStatus(new[] { license });
        }

        /// <summary>
        /// Starts as not allowed with error None, and the check methods only ever set fields on it.
        /// </summary>
        protected class CanReenterLicenseCheckResult
        {
            public bool CanReenterLicense { get; set; }

            public AddLicenseError CustomizedReenterLicenseError { get; set; }
        }
    }
}

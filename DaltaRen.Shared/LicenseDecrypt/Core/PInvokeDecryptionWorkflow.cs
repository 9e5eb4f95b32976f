using System.ComponentModel.Composition;

namespace DaltaRen.Shared.LicenseDecrypt.Core
{
    /// <summary>
    /// The in-process way to the core, used by 32-bit processes. The vendor's native core
    /// (OBLERIO.DRM.CORE.LICENSEDECRYPT.dll) and its entry points are not part of this project, so every
    /// request is answered as a core runtime error (<see cref="ValidationFailedReason.ErrorSystem"/>).
    /// </summary>
    [Export(typeof(IPInvokeDecryptionWorkflow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PInvokeDecryptionWorkflow : IPInvokeDecryptionWorkflow
    {
        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, byte[] publicKey)
        {
            return CoreNotAvailable(licenseKey, customerName);
        }

        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, string publicKeyFileName)
        {
            return CoreNotAvailable(licenseKey, customerName);
        }

        private static DrmCoreLicenseValidationResult CoreNotAvailable(string licenseKey, string customerName)
        {
            return new DrmCoreLicenseValidationResult { LicenseKey = licenseKey, CustomerName = customerName, Reason = ValidationFailedReason.ErrorSystem };
        }
    }
}

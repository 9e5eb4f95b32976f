using System.ComponentModel.Composition;
using DaltaRen.Shared.LicenseDecrypt.Core;

namespace DaltaRen.Shared.LicenseDecrypt
{
    /// <summary>
    /// Validates licence keys with the licence-decryption core: hands each request to the
    /// <see cref="ICoreDecryptionWorkflow"/> the bootstrapper composed.
    /// </summary>
    [Export(typeof(ILicenseDecryption))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LicenseDecryption : ILicenseDecryption
    {
        private readonly ICoreDecryptionWorkflow coreDecryptionWorkflow;

        [ImportingConstructor]
        public LicenseDecryption(ICoreDecryptionWorkflow coreDecryptionWorkflow)
        {
            this.coreDecryptionWorkflow = coreDecryptionWorkflow;
        }

        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, byte[] publicKey)
        {
            return coreDecryptionWorkflow.ValidateLicense(licenseKey, customerName, publicKey);
        }

        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, string publicKeyFileName)
        {
            return coreDecryptionWorkflow.ValidateLicense(licenseKey, customerName, publicKeyFileName);
        }
    }
}

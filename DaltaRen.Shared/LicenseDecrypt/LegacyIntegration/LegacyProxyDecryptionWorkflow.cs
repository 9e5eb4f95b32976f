using System;
using System.ComponentModel.Composition;
using System.Text;

namespace DaltaRen.Shared.LicenseDecrypt.LegacyIntegration
{
    /// <summary>
    /// The way to the core through the legacy proxy, used by 64-bit processes.
    /// </summary>
    /// <remarks>
    /// Protocol, one line each way:
    /// request: licence key, customer name, public key bytes and public key file name, each Base64 (texts as UTF-8,
    /// a missing one empty), separated by blanks;
    /// answer: the name of the <see cref="ValidationFailedReason"/> for which the core refused the key.
    /// The answer has no form for an accepted key, so a result made from it is never valid.
    /// </remarks>
    [Export(typeof(ILegacyProxyDecryptionWorkflow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LegacyProxyDecryptionWorkflow : ILegacyProxyDecryptionWorkflow
    {
        private readonly ILegacyProxyCommunication legacyProxyCommunication;

        [ImportingConstructor]
        public LegacyProxyDecryptionWorkflow(ILegacyProxyCommunication legacyProxyCommunication)
        {
            this.legacyProxyCommunication = legacyProxyCommunication;
        }

        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, byte[] publicKey)
        {
            return Validate(licenseKey, customerName, publicKey, null);
        }

        public DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, string publicKeyFileName)
        {
            return Validate(licenseKey, customerName, null, publicKeyFileName);
        }

        private DrmCoreLicenseValidationResult Validate(string licenseKey, string customerName, byte[] publicKey, string publicKeyFileName)
        {
            var request = string.Join(" ", Encode(licenseKey), Encode(customerName), Convert.ToBase64String(publicKey ?? new byte[0]), Encode(publicKeyFileName));
            var answer = legacyProxyCommunication.SendRequest(request);

            return new DrmCoreLicenseValidationResult
            {
                LicenseKey = licenseKey,
                CustomerName = customerName,
                Reason = (ValidationFailedReason)Enum.Parse(typeof(ValidationFailedReason), answer)
            };
        }

        private static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }
    }
}

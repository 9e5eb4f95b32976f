namespace DaltaRen.Shared.LicenseDecrypt.Core
{
    /// <summary>
    /// A way to reach the licence-decryption core: in process (32-bit) or through the legacy proxy (64-bit).
    /// </summary>
    public interface ICoreDecryptionWorkflow
    {
        DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, byte[] publicKey);

        DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, string publicKeyFileName);
    }
}

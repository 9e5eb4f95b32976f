namespace DaltaRen.Shared.LicenseDecrypt
{
    public interface ILicenseDecryption
    {
        DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, byte[] publicKey);

        DrmCoreLicenseValidationResult ValidateLicense(string licenseKey, string customerName, string publicKeyFileName);
    }
}

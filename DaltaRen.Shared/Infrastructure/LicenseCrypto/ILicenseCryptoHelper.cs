namespace DaltaRen.Shared.Infrastructure.LicenseCrypto
{
    public interface ILicenseCryptoHelper
    {
        /// <summary>
        /// The hash under which the licence service lists a blocked licence key.
        /// </summary>
        string GetLicenseKeyHash(string licenseKey);
    }
}

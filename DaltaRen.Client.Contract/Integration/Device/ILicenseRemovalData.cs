using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Removal identifies a license both by its ILicense and by a shortened key string, the same
    /// form as IRawDeviceLicensingInfo.ShortenedLicenseKeys.
    /// </summary>
    public interface ILicenseRemovalData
    {
        string ShortenedLicenseKey { get; }
        ILicense License { get; }
    }
}

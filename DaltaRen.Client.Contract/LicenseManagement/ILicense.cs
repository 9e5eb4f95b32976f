using System;
using System.Globalization;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Through IEquatable&lt;string&gt;, a license can be compared directly with a key string, just
    /// as IsTheSameLicense does.
    /// </summary>
    public interface ILicense : IEquatable<string>
    {
        /// <summary>
        /// The decrypted license key of the license.
        /// </summary>
        string LicenseKey { get; }

        LicenseRegistrationType RegistrationType { get; }

        string CustomerName { get; }

        string ArticleNumber { get; }

        ILicenseArticle ArticleInfo { get; }

        /// <summary>
        /// The status is obtained from the license key.
        /// </summary>
        LicenseStatus Status { get; set; }

        string LocalizedStatus { get; }

        string LocalizedStatusDescription { get; }

        LicenseType LicenseType { get; }

        /// <summary>
        /// The serial number is obtained from the license key.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// In the current version always null (only runtime licenses are supported, which are tied to MAC address only).
        /// </summary>
        string HardwareId { get; set; }

        /// <summary>
        /// During license repository synchronization, the status is also set to free if the license does not exist anymore on the server but is was freed locally. In that case the Mac Address or Device Id is not deleted.
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// Guid is a value type and can never be null; an unset value reads as Guid.Empty.
        /// </summary>
        Guid DeviceId { get; set; }

        bool IsBlocked { get; }

        /// <summary>
        /// A flexible license may be reassigned to a different device. Before assiging a different device to the license a license reset has to be performed (incl. service contact).
        /// </summary>
        bool CanReset { get; set; }

        /// <summary>
        /// During license manager synchronization the server information about misuses is regulary retrieved. Misuses are not cleared after resetting the license. Misuses can only be obtained online. If you want to find out whether a license was found to be misused in the past 3 months, you have to track this information yourself in the client software.
        /// </summary>
        LicenseMisuse[] Misuses { get; }

        /// <summary>
        /// A license may have an expiration date, after which the license is no longer available. The expiration date is initially set for software licenses valid for a specified period. The expiration date can be prolonged free of charge.
        /// <para>
        /// The client application should check expiration date of the license and congratulate to the current license status.
        /// </para>
        /// <para>
        /// If expiration date is not set, this value equals DateTime.MaxValue. Value is stored as local time of the tenant the license is currently associated with. You may convert the time to other time standards or compare it to the current time to check license validity, for example.
        /// </para>
        /// </summary>
        DateTime ExpirationDate { get; set; }

        /// <summary>
        /// These take an explicit culture, while LocalizedStatus and LocalizedStatusDescription
        /// take none.
        /// </summary>
        string GetLocalizedStatus(CultureInfo cultureInfo);
        string GetLocalizedStatusDescription(CultureInfo cultureInfo);
        bool IsTheSameLicense(string licenseKey);
    }
}

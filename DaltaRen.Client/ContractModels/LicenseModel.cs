/*
 * Holds one license's data, keyed by a license key that is fixed at construction. Setting Status
 * or ExpirationDate refreshes the cached LocalizedStatus text, because that text depends on both
 * values. The culture-taking methods compute the text on demand instead of using the cache.
 * Equality against a string and the hash code are both based on the license key.
 */
using System;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.ContractModels
{
    /// <summary>
    /// Represents a license.
    /// </summary>
    public class LicenseModel : ILicense, IEquatable<string>
    {
        /// <summary>
        /// Readonly, so the key used by GetHashCode and IsTheSameLicense never changes for the
        /// instance's lifetime.
        /// </summary>
        private readonly string licenseKey;
        private LicenseStatus status;
        private LicenseMisuse[] misuses;
        private DateTime expirationDate;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseModel"/> class.
        /// </summary>
        /// <param name="licenseKey">The license key of this license.</param>
        public LicenseModel(string licenseKey)
        {
            this.licenseKey = licenseKey;
        }

        /// <inheritdoc />
        public string LicenseKey => licenseKey;

        /// <inheritdoc/>
        public LicenseRegistrationType RegistrationType { get; set; }

        /// <inheritdoc/>
        public string CustomerName { get; set; }

        /// <inheritdoc/>
        public string ArticleNumber { get; set; }

        /// <inheritdoc/>
        public ILicenseArticle ArticleInfo { get; set; }

        /// <inheritdoc/>
        public LicenseStatus Status
        {
            get => status;
            set
            {
                // A set to the current value returns early, so the cached text is not rebuilt.
                // Because the field starts at the enum default, if Status is never set to any
                // other value, LocalizedStatus stays null until ExpirationDate is set.
                if (value == status)
                {
                    return;
                }
                status = value;
                // This uses the ExpirationDate held at this moment. If Status is set before
                // ExpirationDate, the text is built first with the old date and then rebuilt by
                // the ExpirationDate setter.
                LocalizedStatus = this.status.GetLocalizedStatus(ExpirationDate);
                LocalizedStatusDescription = this.status.GetLocalizedStatusDescription();
            }
        }

        /// <inheritdoc/>
        public string LocalizedStatus { get; private set; }

        /// <inheritdoc/>
        public string LocalizedStatusDescription { get; private set; }

        /// <inheritdoc/>
        public LicenseType LicenseType {get; set;}

        /// <inheritdoc/>
        public string SerialNumber { get; set; }

        /// <inheritdoc/>
        public string HardwareId { get; set; }

        /// <inheritdoc/>
        public string MacAddress { get; set; }

        /// <inheritdoc/>
        public Guid DeviceId { get; set; }

        /// <inheritdoc/>
        public bool IsBlocked { get; set; }

        /// <inheritdoc/>
        public bool CanReset { get; set; }
      
        /// <inheritdoc />
        public LicenseMisuse[] Misuses
        {
            // Lazily swaps null for an empty array, so the getter never returns null, even after
            // null is assigned.
            get => misuses ?? (misuses = Array.Empty<LicenseMisuse>());
            set => misuses = value;
        }
       
        /// <inheritdoc />
        public DateTime ExpirationDate
        {
            get => expirationDate;
            set
            {
                if (value == expirationDate)
                {
                    return;
                }

                expirationDate = value;

                // MinValue is treated as "no date", so it leaves the previous LocalizedStatus in
                // place rather than rebuilding it.
                if (expirationDate != DateTime.MinValue)
                {
                    LocalizedStatus = status.GetLocalizedStatus(expirationDate);
                }
            }
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null key hashes to 0.
            return this.LicenseKey?.GetHashCode() ?? 0;
        }

        /// <inheritdoc />
        public bool Equals(string other)
        {
            return this.IsTheSameLicense(other);
        }

        /// <inheritdoc />
        public string GetLocalizedStatus(System.Globalization.CultureInfo cultureInfo)
        {
            return this.Status.GetLocalizedStatus(this.ExpirationDate, cultureInfo);
        }

        /// <inheritdoc />
        public string GetLocalizedStatusDescription(System.Globalization.CultureInfo cultureInfo)
        {
            return this.Status.GetLocalizedStatusDescription(cultureInfo);
        }

        /// <inheritdoc />
        public bool IsTheSameLicense(string licenseKey)
        {
            // The comparison is done by LicenseFormatter.IsTheSameLicenseKey rather than by plain
            // string equality, and Equals(string) uses it too.
            return LicenseFormatter.IsTheSameLicenseKey(this.LicenseKey, licenseKey);
        }
    }
}

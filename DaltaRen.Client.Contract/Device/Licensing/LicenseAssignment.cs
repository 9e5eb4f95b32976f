using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The license assignment representing the status after device licensing.
    /// </summary>
    public class LicenseAssignment : ILicenseAssignment
    {
        /// <summary>
        /// Gets the license key.
        /// </summary>
        /// <value>
        /// The license key.
        /// </value>
        public string LicenseKey { get; }

        /// <summary>
        /// Gets the name of the customer.
        /// </summary>
        /// <value>
        /// The name of the customer.
        /// </value>
        public string CustomerName { get; }

        /// <summary>
        /// Gets the license status.
        /// </summary>
        /// <value>
        /// The license status.
        /// </value>
        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Gets a value indicating whether the local license is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets the license expiration date in the renew/subscription mode, otherwise DateTime.MaxValue will be set.
        /// </summary>
        /// <value>
        /// The expiraion date.
        /// </value>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseAssignment"/> class.
        /// </summary>
        /// <param name="license">The license.</param>
        public LicenseAssignment(ILicense license)
            : this(license.LicenseKey, license.CustomerName, license.Status)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseAssignment"/> class.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="customerName">Name of the customer.</param>
        /// <param name="licenseStatus">The license status.</param>
        public LicenseAssignment(string licenseKey, string customerName, LicenseStatus licenseStatus)
        {
            // Values are stored as given, with no null or format check. The ILicense overload
            // routes the license's key, customer name and status through this constructor.
            LicenseKey = licenseKey;
            CustomerName = customerName;
            LicenseStatus = licenseStatus;
            // A new assignment always starts as valid. Only a later set of IsValid marks it
            // invalid.
            IsValid = true;
        }
    }
}

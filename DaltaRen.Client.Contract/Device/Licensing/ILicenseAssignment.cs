using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// A license assigned to a license demand.
    /// </summary>
    public interface ILicenseAssignment
    {
        /// <summary>
        /// Gets the license key.
        /// </summary>
        string LicenseKey { get; }

        /// <summary>
        /// Gets the name of the customer.
        /// </summary>
        string CustomerName { get; }

        /// <summary>
        /// Gets or sets the license status.
        /// </summary>
        LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the local license is valid.
        /// </summary>
        bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the license expiration date.
        /// </summary>
        DateTime ExpirationDate { get; set; }
    }
}

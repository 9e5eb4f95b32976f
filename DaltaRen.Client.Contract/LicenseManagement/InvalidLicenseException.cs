using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if the given license key combination is invalid.
    /// </summary>
    [Serializable]
    public class InvalidLicenseException : DrmException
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
        /// Initializes a new instance of the <see cref="InvalidLicenseException"/> class.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="customerName">Name of the customer.</param>
        public InvalidLicenseException(string licenseKey, string customerName) : base("The given license key combination is invalid")
        {
            // The message is fixed and includes neither the key nor the customer name. Read them
            // from these properties.
            LicenseKey = licenseKey;
            CustomerName = customerName;
        }

        /// <summary>
        /// For callers that know only the key. CustomerName becomes string.Empty rather than null.
        /// </summary>
        public InvalidLicenseException(string licenseKey) : this(licenseKey, string.Empty)
        {
        }
    }
}

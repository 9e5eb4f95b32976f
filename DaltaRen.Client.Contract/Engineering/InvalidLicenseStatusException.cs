using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Thrown if the license cannot be bound due to its status.
    /// </summary>
    [Serializable]
    public class InvalidLicenseStatusException : DrmException
    {
        /// <summary>
        /// The rejected license. The base message reads license.Status, so a null license fails
        /// with NullReferenceException before this is set.
        /// </summary>
        public ILicense License { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidLicenseStatusException"/> class.
        /// </summary>
        /// <param name="license">The license.</param>
        public InvalidLicenseStatusException(ILicense license) : base($"The license cannot be bound due to its status {license.Status}.")
        {
            License = license;
        }
    }
}

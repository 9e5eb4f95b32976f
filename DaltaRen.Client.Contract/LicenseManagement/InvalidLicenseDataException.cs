using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if the license data file is corrupted.
    /// </summary>
    [Serializable]
    public class InvalidLicenseDataException : DrmException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidLicenseDataException"/> class.
        /// </summary>
        public InvalidLicenseDataException(Exception innerException) : base("Error occured when decrypting encrypted license. See InnerException for more details", innerException)
        {
        }
    }
}

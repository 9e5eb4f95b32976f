using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Event args raised before a license is deleted.
    /// </summary>
    public class BeforeDeleteEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BeforeDeleteEventArgs"/> class.
        /// </summary>
        /// <param name="licenseToDelete">The license to delete.</param>
        public BeforeDeleteEventArgs(ILicense licenseToDelete)
        {
            LicenseToDelete = licenseToDelete;
            // Deletion is allowed by default. A handler vetoes it by setting CanDelete to false,
            // and leaving the value untouched keeps the default.
            CanDelete = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the license can be deleted.
        /// </summary>
        public bool CanDelete { get; set; }

        /// <summary>
        /// Gets the license to delete.
        /// </summary>
        public ILicense LicenseToDelete { get; }
    }
}

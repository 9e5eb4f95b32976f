using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if one or more errors occur in delete license process.
    /// </summary>
    [Serializable]
    public class DeleteLicenseException : DrmException
    {
        /// <summary>
        /// Gets the error detail collection.
        /// </summary>
        /// <value>
        /// The error detail collection.
        /// </value>
        public IReadOnlyCollection<IDeleteLicenseErrorDetail> DeleteLicenseErrorDetails { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteLicenseException"/> class.
        /// </summary>
        /// <param name="deleteLicenseErrorDetails">The error detail collection.</param>
        public DeleteLicenseException(IEnumerable<IDeleteLicenseErrorDetail> deleteLicenseErrorDetails)
            : base("One or more errors occurred when deleting licenses. See the DeleteLicenseErrorDetails for details")
        {
            // ToArray snapshots the details at construction, so the exception stays unchanged if
            // the source collection later changes. A null sequence throws ArgumentNullException
            // instead.
            DeleteLicenseErrorDetails = deleteLicenseErrorDetails.ToArray();
        }
    }
}

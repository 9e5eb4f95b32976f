using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if one or more errors occur in add license process.
    /// </summary>
    [Serializable]
    public class AddLicenseException : DrmException
    {
        /// <summary>
        /// Gets the error detail collection.
        /// </summary>
        /// <value>
        /// The error detail collection.
        /// </value>
        public IReadOnlyCollection<IAddLicenseErrorDetail> AddLicenseErrorDetails { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddLicenseException"/> class.
        /// </summary>
        /// <param name="addLicenseErrorDetails">The error detail collection.</param>
        public AddLicenseException(IEnumerable<IAddLicenseErrorDetail> addLicenseErrorDetails) 
            : base("One or more errors occurred when adding licenses. See the AddLicenseErrorDetails for details")
        {
            // The details are copied into an array once, so a lazy sequence is evaluated here and
            // later source changes are not reflected. A null argument throws
            // ArgumentNullException.
            AddLicenseErrorDetails = addLicenseErrorDetails.ToArray();
        }
    }
}

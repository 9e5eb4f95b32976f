using System.Collections.Generic;

namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    /// <summary>
    /// Result of a license transfer operation
    /// </summary>
    /// <typeparam name="TError">Type of an optional error value in case a license transfer operation fails</typeparam>
    public class LicenseTransferResult<TError>
    {
        /// <summary>
        /// Gets individual license transfer results
        /// </summary>
        public IReadOnlyCollection<LicenseTransferResultDetail<TError>> Results { get; }

        /// <summary>
        /// Initializes a new instance 
        /// </summary>
        public LicenseTransferResult(IReadOnlyCollection<LicenseTransferResultDetail<TError>> results)
        {
            // The results collection is kept by reference, with no copy and no null check. A null
            // argument leaves Results null.
            Results = results;
        }
    }
}

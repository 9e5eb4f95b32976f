using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface IDeleteLicenseWorkflow
    {
        /// <summary>
        /// Event fires when deleting license and before deletion action
        /// </summary>
        event EventHandler<BeforeDeleteEventArgs> BeforeDelete;

        /// <summary>
        /// Determines whether the specified license can be deleted.
        /// </summary>
        /// <param name="licenseToBeDeleted">The license to be deleted.</param>
        /// <returns>
        ///     <c>true</c> if [can delete license] [the specified license to be deleted]; otherwise, <c>false</c>.
        /// </returns>
        bool CanDeleteLicense(ILicense licenseToBeDeleted);

        /// <summary>
        /// Removes the license from repository
        /// </summary>
        /// <param name="licenses">The license.</param>
        /// <returns>A collection of <see cref="DeleteLicenseResult" /></returns>
        Task<IReadOnlyCollection<DeleteLicenseResult>> DeleteLicensesAsync(
            IEnumerable<ILicense> licenses,
            bool addTrack,
            bool shouldInformDrmService,
            CancellationToken cancellationToken);
    }
}

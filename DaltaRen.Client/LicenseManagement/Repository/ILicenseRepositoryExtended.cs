using DaltaRen.Client.Contract.LicenseManagement;
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.ContractModels;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface ILicenseRepositoryExtended : ILicenseRepository
    {
        bool AnyPendingChanges { get; }

        ILicenseRepositoryTransaction BeginTransaction();

        event AsyncEventHandler<AddExistingLicenseRequestedEventArgs> AddExistingLicenseRequested;

        event AsyncEventHandler<AddingLicenseEventArgs> AddingLicenses;

        event AsyncEventHandler<LicensesChangedEventArgs> DeletingLicenses;

        event AsyncEventHandler UpdatingRepository;

        /// <summary>
        /// The interface is used by license transfer service for importing licenses
        /// </summary>
        void AddLicenses(IEnumerable<ILicense> licenses);

        IReadOnlyCollection<LicenseModel> GetAllLicenseModels();

        /// <summary>
        /// Update the license status to the repository, and save (full update). If the status is remote deactivated, remove the license from the repository.
        /// </summary>
        void UpdateLicenseStatus(
            IEnumerable<ILicense> licenses,
            bool rollbackOnException = true);

        Task UpdateLicenseStatusAsync(
            IEnumerable<ILicense> licenses,
            bool rollbackOnException = true);
    }
}

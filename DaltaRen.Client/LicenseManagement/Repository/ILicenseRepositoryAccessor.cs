/*
 * Loads and saves the whole license info in the repository and exposes an asynchronous event for
 * repository file updates.
 */
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface ILicenseRepositoryAccessor
    {
        event AsyncEventHandler RepositoryFileUpdated;

        LicenseInfo LoadFromRepository();
        void SaveToRepository(LicenseInfo licenseInfo);
    }
}

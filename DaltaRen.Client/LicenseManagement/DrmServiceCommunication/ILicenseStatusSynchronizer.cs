/*
 * Synchronizes license status with the DRM service and exposes an asynchronous event for
 * synchronized statuses. It also queries the service for the status of given persisted licenses.
 */
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Client.PersistenceModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    internal interface ILicenseStatusSynchronizer
    {
        event AsyncEventHandler LicensesStatusSynchronized;

        Task SynchronizeLicenseStatusAsync();

        Task<GetLicenseStatusResponse> GetLicenseStatusAsync(IEnumerable<License> licensesToCheck);
    }
}

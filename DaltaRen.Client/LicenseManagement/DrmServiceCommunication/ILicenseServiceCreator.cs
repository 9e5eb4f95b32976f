/*
 * Creates an instance of the shared service-contract license service.
 */
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    internal interface ILicenseServiceCreator
    {
        ILicenseService CreateLicenseService();
    }
}

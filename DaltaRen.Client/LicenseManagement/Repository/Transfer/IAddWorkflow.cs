/*
 * Adds persisted licenses asynchronously during transfer and returns transfer result details typed
 * by import license error.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;
using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement.Repository.Transfer
{
    internal interface IAddWorkflow
    {
        Task<IReadOnlyCollection<LicenseTransferResultDetail<ImportLicenseError>>> AddAsync(List<License> licenses);
    }
}

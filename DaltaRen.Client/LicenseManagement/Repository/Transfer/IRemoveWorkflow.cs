/*
 * Removes contract licenses asynchronously during transfer and returns transfer result details
 * typed by export license error.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;

namespace DaltaRen.Client.LicenseManagement.Repository.Transfer
{
    internal interface IRemoveWorkflow
    {
        Task<IReadOnlyCollection<LicenseTransferResultDetail<ExportLicenseError>>> RemoveAsync(List<ILicense> licenses);
    }
}

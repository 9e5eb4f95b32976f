using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    /// <summary>
    /// A false result means no data changed, so callers can skip follow-up saving or notification.
    /// </summary>
    internal interface ILicenseAssignmentStatusSynchronization
    {
        /// <summary>
        /// Synchronize license assignment status information. Will change <c>ILicenseDemand.SynchronizationStatusOfPendingOperation</c>
        /// </summary>
        /// <returns>Whether data changed</returns>
        Task<bool> SynchronizeAsync(
            IEnumerable<IDeviceLicenseDemandInfo> deviceLicenseDemands,
            StatusSynchronizationDirection synchronizationDirection);
    }
}

/*
 * Converts status transitions field by field between the client record and the service contract
 * type, in both directions. Statuses go through enum mappers, and a null PreviousStatus stays null
 * instead of being mapped.
 */
using DaltaRen.Client.LicenseManagement;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    public static class StatusTransitionExtensions
    {
        /// <summary>
        /// Reads every property of the argument, so a null argument throws NullReferenceException.
        /// </summary>
        public static StatusTransition ToStatusTransition(this LicenseStatusTransition licenseStatusTransition)
        {
            return new StatusTransition
            {
                LicenseKey = licenseStatusTransition.LicenseKey,
                ChangeDate = licenseStatusTransition.ChangeDate,
                HardwareId = licenseStatusTransition.HardwareId,
                NewStatus = licenseStatusTransition.NewStatus.ToClientLicenseStatus(),
                PreviousStatus = licenseStatusTransition.PreviousStatus?.ToClientLicenseStatus(),
                Version = licenseStatusTransition.Version,
                CustomerName = licenseStatusTransition.CustomerName
            };
        }

        /// <summary>
        /// The inverse of ToStatusTransition; a round trip keeps every field when the two status
        /// mappers undo each other.
        /// </summary>
        public static LicenseStatusTransition ToLicenseStatusTransition(this StatusTransition statusTransition)
        {
            return new LicenseStatusTransition
            {
                LicenseKey = statusTransition.LicenseKey,
                ChangeDate = statusTransition.ChangeDate,
                HardwareId = statusTransition.HardwareId,
                NewStatus = statusTransition.NewStatus.ToServiceContractLicenseStatus(),
                PreviousStatus = statusTransition.PreviousStatus?.ToServiceContractLicenseStatus(),
                Version = statusTransition.Version,
                CustomerName = statusTransition.CustomerName
            };
        }
    }
}

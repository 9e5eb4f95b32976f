using DaltaRen.Client.LicenseManagement;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    public static class StatusTransitionExtensions
    {
        public static StatusTransition ToStatusTransition(this LicenseStatusTransition licenseStatusTransition)
        {
            var statusTransition = new StatusTransition
            {
                LicenseKey = licenseStatusTransition.LicenseKey,
                ChangeDate = licenseStatusTransition.ChangeDate,
                HardwareId = licenseStatusTransition.HardwareId,
                NewStatus = licenseStatusTransition.NewStatus.ToClientLicenseStatus(),
                PreviousStatus = licenseStatusTransition.PreviousStatus?.ToClientLicenseStatus(),
                Version = licenseStatusTransition.Version,
                CustomerName = licenseStatusTransition.CustomerName
            };

            return statusTransition;
        }

        public static LicenseStatusTransition ToLicenseStatusTransition(this StatusTransition licenseStatusTransition)
        {
            var statusTransition = new LicenseStatusTransition
            {
                LicenseKey = licenseStatusTransition.LicenseKey,
                ChangeDate = licenseStatusTransition.ChangeDate,
                HardwareId = licenseStatusTransition.HardwareId,
                NewStatus = licenseStatusTransition.NewStatus.ToServiceContractLicenseStatus(),
                PreviousStatus = licenseStatusTransition.PreviousStatus?.ToServiceContractLicenseStatus(),
                Version = licenseStatusTransition.Version,
                CustomerName = licenseStatusTransition.CustomerName
            };

            return statusTransition;
        }
    }
}

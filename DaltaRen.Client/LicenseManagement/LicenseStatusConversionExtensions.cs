/*
 * Converts license statuses between the shared infrastructure enum and the client contract enum by
 * casting the underlying number, so members correspond only when both enums give them the same
 * value.
 */
using DaltaRen.Shared.Infrastructure.License;
using ClientContract = DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement
{
    public static class LicenseStatusConversionExtensions
    {
        public static LicenseStatus ToServiceContractLicenseStatus(this ClientContract.LicenseStatus clientContractLicenseStatus)
        {
            // A value with no defined counterpart in the target enum maps to NotValid rather than
            // passing through as an undefined enum value.
            LicenseStatus licenseStatus = (LicenseStatus)clientContractLicenseStatus;
            return System.Enum.IsDefined(typeof(LicenseStatus), licenseStatus) ? 
                licenseStatus : LicenseStatus.NotValid;
        }

        public static ClientContract.LicenseStatus ToClientLicenseStatus(this LicenseStatus serviceContractLicenseStatus)
        {
            ClientContract.LicenseStatus licenseStatus = (ClientContract.LicenseStatus)serviceContractLicenseStatus;
            return System.Enum.IsDefined(typeof(ClientContract.LicenseStatus), licenseStatus) ? 
                licenseStatus : ClientContract.LicenseStatus.NotValid;
        }
    }
}

namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    public enum ExportLicenseError
    {
        None,
        ContactOnlineServiceNotAllowed,
        ObtainFileLockFailed,
        LicenseNotFound,
        InUseTimeLimitedLicense,
        NonTransferableLicense,
        InUseRuntimeLicense,
        SynchronizeStatusFailed,

        AccessDenied = 8
    }
}

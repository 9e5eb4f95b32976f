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

        AccessDenied = 8,
        LicenseFileLocked = ObtainFileLockFailed,
        FailedObtainLockFile = ObtainFileLockFailed,
        ServiceOffline = ContactOnlineServiceNotAllowed,
        FailedDrmServiceCommunication = ContactOnlineServiceNotAllowed,
        FailedNotFound = LicenseNotFound,
        FailedNotTransferable = NonTransferableLicense,
        FailedLimitedVersion = InUseTimeLimitedLicense,
        FailedRuntimeLicense = InUseRuntimeLicense
    }
}

namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    public enum ImportLicenseError
    {
        None,
        ContactOnlineServiceNotAllowed,
        ObtainFileLockFailed,
        AlreadyEnteredLicense,
        UnrecognizedLicense,
        UsedLicense,
        SynchronizeStatusFailed,

        RepositoryLocked = ObtainFileLockFailed,
        FailedObtainLockFile = ObtainFileLockFailed,
        FailedDrmServiceCommunication = ContactOnlineServiceNotAllowed,
        AlreadyExists = AlreadyEnteredLicense,
        InvalidFormat = UnrecognizedLicense,
        TrackSynchronizationFailed = SynchronizeStatusFailed,
        FailedLicenseStatusSynchronization = SynchronizeStatusFailed,
        FailedGetLicenseStatus = SynchronizeStatusFailed,
        UnTransferableLicense = UsedLicense
    }
}

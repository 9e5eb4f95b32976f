namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    /// <summary>
    /// None has the implicit value 0, so a default result reads as no error.
    /// </summary>
    public enum ImportLicenseError
    {
        None,
        ContactOnlineServiceNotAllowed,
        ObtainFileLockFailed,
        AlreadyEnteredLicense,
        UnrecognizedLicense,
        UsedLicense,
        SynchronizeStatusFailed
    }
}

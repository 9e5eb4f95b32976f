namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// LicenseUsed has the implicit value 0, so an unset field reads as LicenseUsed; reordering
    /// members changes stored values.
    /// </summary>
    public enum LicenseAssignmentConflictType
    {
        LicenseUsed,
        LicenseBlocked,
        LicenseNotExist
    }
}

namespace DaltaRen.Shared.LicenseDecrypt
{
    /// <summary>
    /// Why the licence-decryption core refused a key. The client casts Expired, Blocked, HardwareBlocked and
    /// NotActive to its LicenseValidationFailedReason (Blocked has the number of its LicenseIsBlocked), and
    /// reports negative values as core runtime errors.
    /// </summary>
    public enum ValidationFailedReason
    {
        ErrorSystem = -1,
        None = 0,
        Invalid = 1,
        InternalError = 2,
        Expired = 4,
        HardwareBlocked = 5,
        NotActive = 6,
        Blocked = 10005
    }
}

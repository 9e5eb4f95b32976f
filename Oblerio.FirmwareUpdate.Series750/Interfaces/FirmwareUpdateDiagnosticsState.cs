namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    /// <summary>
    /// Possible situations of Device state, diagnose and corresponding state displays.
    /// </summary>
    public enum FirmwareUpdateDiagnosticsState
    {
        /// <summary>
        /// Unknown is 0, so a new DeviceDiagnosticsInfo reports Unknown until it is set.
        /// </summary>
        Unknown = 0,
        Good = 1,
        GoodResetIsPossible = 2,
        Bad = 3,
        BadAuthenticationFailed = 4,
        NotSupported = 5,
        NotAvailable = 6
    };
}

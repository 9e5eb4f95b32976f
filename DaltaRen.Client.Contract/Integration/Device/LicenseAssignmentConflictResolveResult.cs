namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Continue has the implicit value 0, so an unset result reads as Continue.
    /// </summary>
    public enum LicenseAssignmentConflictResolveResult
    {
        Continue,
        Abort
    }
}

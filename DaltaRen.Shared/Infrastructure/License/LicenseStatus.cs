namespace DaltaRen.Shared.Infrastructure.License
{
    /// <summary>
    /// The licence status sent to and received from the licence service.
    /// </summary>
    /// <remarks>
    /// The client converts it to and from DaltaRen.Client.Contract.LicenseManagement.LicenseStatus by numeric cast,
    /// so a name both enums have has the same number in both (0-12). The other names start at 13.
    /// </remarks>
    public enum LicenseStatus
    {
        Unknown = 0,
        Assigned = 3,
        Bound = 4,
        Activated = 5,
        Revoked = 7,
        Blocked = 8,
        Expired = 12,

        New = 13,
        Claimed = 14,
        Used = 15,
        Valid = 16,
        Invalid = 17,
        Nonvalid = 18,
        NotValid = 19,
        NotFound = 20,
        Deactivated = 21,
        TimeWarpDetected = 22,
        CounterWarpDetected = 23,
        Transferred = 24,
        Unbound = 25,
        Uninstalled = 26,
        Deletion_Pending = 27,
        HostInfoOutdated = 28,
        Evaluate = 29,
        NotAssigned = 30,
        Returned = 31,
        Pending = 32,
        PendingUpload = 33,
        Uploading = 34,
        Prepared = 35,
        Awaiting = 36,
        Inactive = 37,
        InActivation = 38,
        InUse = 39,
        Unlocked = 40,
        Error = 41,
        ChangeUnit = 42,
        AssignmentManager = 43,
        Assignable = 44,
        Unassignable = 45,
        Valid_Expired = 46,
        Valid_TimespanCountdownStarted = 47,
        AVAILABLE = 48,
        ASSIGNED = 49,
        NON_TRANSFERABLE_ASSIGNED = 50,
        READY_FOR_UPLOAD = 51,
        SOFT_HARDWARE_UNSYNCHRONIZED = 52,
        BLACKLISTED = 53
    }
}

namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum LicenseStatus
    {
        /// <summary>
        /// No status is within the track
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The status is obtained from first entry in the track. Normally should not appear in the track.
        /// </summary>
        Created = 1,

        Free = 2,

        Assigned = 3,

        Bound = 4,

        Activated = 5,

        Revoked = 7,

        /// <summary>
        /// Normally broken licenses are stored in the blocklist...
        ///</summary>
        Blocked = 8,

        PreparedForUnbinding = 10,

        Reset = 11,

        Expired = 12,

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
        BLACKLISTED = 53,
        ActivatedOnline = 54,
        ActivatedOnlineForBoard = 55,
        Active = 56,
        Disabled = 57,
        Invalidated = 58,
        LicenseNotGenerated = 59,
        Locked = 60,
        Manipulated = 61,
        NotActivated = 62,
        Outdated = 63,
        Reactivated = 64,
        Suspended = 65,
        Unbindable = 66,
        UnbindableValid = 67,
        UsageRightsExpired = 68
    }
}

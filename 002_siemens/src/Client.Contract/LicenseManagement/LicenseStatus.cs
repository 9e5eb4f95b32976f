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

        Expired = 12
    }
}

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// The later members take the values 1 to 5 in declaration order, so inserting or reordering
    /// members changes any stored or transmitted number.
    /// </summary>
    public enum LicenseInformation
    {
        /// <summary>
        /// No information yet loaded
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Synchronization of license track
        /// </summary>
        LicenseStatusTrack,

        /// <summary>
        /// Synchronization of license blacklist
        /// </summary>
        LicenseBlacklist,

        /// <summary>
        /// Synchronization of license status
        /// </summary>
        LicenseStatus,

        /// <summary>
        /// Synchronization of license article
        /// </summary>
        LicenseArticle,

        /// <summary>
        /// Übertragen der Lizenzstatus Beschreibung - LicenseStatusDescription
        /// </summary>
        LicenseStatusDescription,
    }
}

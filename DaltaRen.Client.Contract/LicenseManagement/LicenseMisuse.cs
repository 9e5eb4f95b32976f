namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Provides information about misuse of a license key on anonymous devices
    /// </summary>
    public class LicenseMisuse
    {
        /// <summary>
        /// Gets the misused license misuse type id or <see cref="LicenseMisuseType"/> value cast to <see cref="int"/>
        /// </summary>
        /// <value>
        /// The misused license misuse type.
        /// </value>
        public int MisuseTypeId { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseMisuse"/> class.
        /// </summary>
        /// <param name="misuseTypeId">Misused license misuse type id. Can be any <see cref="int"/> but is normally
        /// a value from <see cref="LicenseMisuseType"/> enumeration.</param>
        public LicenseMisuse(int misuseTypeId)
        {
            // Stored without validation, so values outside LicenseMisuseType are kept as is.
            // Compare against the enum with a cast, and expect unknown ids.
            MisuseTypeId = misuseTypeId;
        }
    }
}

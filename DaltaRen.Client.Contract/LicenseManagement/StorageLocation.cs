namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Unknown is 0, so the default value of the enum and any unset field read as Unknown.
    /// </summary>
    public enum StorageLocation
    {
        /// <summary>
        /// The storage location is unknown. 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// In a device.
        /// </summary>
        Device = 1,

        /// <summary>
        /// In a memory card.
        /// </summary>
        MemoryCard = 2
    }
}

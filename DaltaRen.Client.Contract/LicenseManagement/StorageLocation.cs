namespace DaltaRen.Client.Contract.LicenseManagement
{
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
        MemoryCard = 2,

        None = Unknown,
        NONE = Unknown,
        Default = Unknown,
        DEVICE = Device,
        MEMORY_CARD = MemoryCard,
        Nonvolatile = Device,
        Firmware = Device,
        Volatile = MemoryCard,
        Nand = MemoryCard
    }
}

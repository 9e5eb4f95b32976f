namespace DaltaRen.Client.Contract.Engineering.SystemInteraction
{
    /// <summary>
    /// The harware info detector
    /// </summary>
    public interface IHardwareInfoDetector
    {
        /// <summary>
        /// Gets the hardware identifier.
        /// </summary>
        string HardwareId { get; }

        /// <summary>
        /// Gets the MAC-address.
        /// </summary>
        string[] MacAddress { get; }
    }
}

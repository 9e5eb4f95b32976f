namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The license class.
    /// </summary>
    public enum LicenseClass
    {
        /// <summary>
        /// Explicit license.
        /// </summary>
        Explicit = 0,

        /// <summary>
        /// Flexible license.
        /// </summary>
        Flexible = 1,
    }
}

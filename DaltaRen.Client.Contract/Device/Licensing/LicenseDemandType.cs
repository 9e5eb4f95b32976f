namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The type of a license demand.
    /// </summary>
    public enum LicenseDemandType
    {
        /// <summary>
        /// Static demand.
        /// </summary>
        Static = 0,

        /// <summary>
        /// Dynamic demand.
        /// </summary>
        Dynamic = 1,

        ExtraData = 2,
        OptionalDiscourage = 3
    }
}

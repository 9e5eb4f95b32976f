namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Represent the result of the physical-device un-licensing process for one device -
    /// BCI/SCIL UnassignAsync
    /// </summary>
    public interface IDeviceLicenseUnassignResult
    {
        /// <summary>
        /// Gets the project or device license info.
        /// </summary>
        /// <value>
        /// The project or device license info.
        /// </value>
        IDeviceLicenseDemandInfo DeviceLicenseDemandInfo { get; }

        /// <summary>
        /// Gets the demand license unassign result. It contains all the license demands of a single device.
        /// </summary>
        /// <value>
        /// The demand license unassign results.
        /// </value>
        IDemandLicenseUnassignResult[] DemandLicenseUnassignResults { get; }
    }
}

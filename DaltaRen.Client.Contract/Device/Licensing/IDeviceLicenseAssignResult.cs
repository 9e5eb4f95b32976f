using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Represent the result of the physical-device licensing process -
    /// Upload Assignment, BCI/SCIL Smart Assign(Suggestion mode and license repository have different behaviors).
    /// It will provides the complete licensing result and optimized license demand for dummy license demand - DR/MC.
    /// </summary>
    public interface IDeviceLicenseAssignResult
    {
        /// <summary>
        /// Gets the project or device license info.
        /// </summary>
        /// <value>
        /// The project or device license info.
        /// </value>
        IDeviceLicenseDemandInfo DeviceLicenseDemandInfo { get; }

        /// <summary>
        /// Gets the actual demand license assign result. It contains the real existing license demand (of a real device; input demand)
        /// </summary>
        /// <value>
        /// The actual demand license result.
        /// </value>
        IDemandLicenseAssignResult[] ActualDemandLicenseAssignResults { get; }

        /// <summary>
        /// Gets the dummy demand license assign result. It contains the non-existing license demand (if the device is a dummy device, DR/MC)
        /// </summary>
        /// <value>
        /// The dummy demand license result.
        /// </value>
        IDemandLicenseAssignResult[] DummyDemandLicenseAssignResults { get; }

    }
}

using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Represent the result of the license demand licensing process -
    /// AutoAssign, SmartAssign or UploadAssign
    /// for a certain article number license demand.
    /// </summary>
    public interface IDemandLicenseAssignResult
    {
        /// <summary>
        /// Gets the demand.
        /// </summary>
        /// <value>
        /// The demand.
        /// </value>
        ILicenseDemand Demand { get; }

        /// <summary>
        /// Gets the assigned licenses.
        /// </summary>
        /// <value>
        /// The assigned licenses.
        /// </value>
        ILicense[] AssignedLicenses { get; }

    }
}

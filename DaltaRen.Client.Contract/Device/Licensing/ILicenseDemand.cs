using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// License demand (requirement) of a device.
    /// </summary>
    public interface ILicenseDemand
    {
        /// <summary>
        /// Gets the device license demand information.
        /// </summary>
        IDeviceLicenseDemandInfo DeviceLicenseDemandInfo { get; }

        /// <summary>
        /// Gets the required article number.
        /// </summary>
        string RequiredArticleNumber { get; }

        /// <summary>
        /// Gets a value indicating whether the demand is a dummy demand.
        /// </summary>
        bool IsDummyDemand { get; }

        /// <summary>
        /// Gets the license class of the demand.
        /// </summary>
        LicenseClass Class { get; }

        /// <summary>
        /// Gets the demand.
        /// </summary>
        int Demand { get; }

        /// <summary>
        /// Gets the demand type.
        /// </summary>
        LicenseDemandType DemandType { get; }

        /// <summary>
        /// Gets a value indicating whether there is a factory-installed license which covers the demand.
        /// </summary>
        bool IsFactoryCovered { get; }

        /// <summary>
        /// Gets the licenses assignments.
        /// </summary>
        List<ILicenseAssignment> LicensesAssignments { get; }

        /// <summary>
        /// Gets or sets the assigned count.
        /// </summary>
        int Assigned { get; set; }

        /// <summary>
        /// Gets or sets the missing count.
        /// </summary>
        int Missing { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// License demand (requirement) resolved from license info.
    /// </summary>
    public class LicenseDemand : ILicenseDemand
    {
        /// <summary>
        /// Gets the device license demand information.
        /// </summary>
        /// <value>
        /// The log license demand information.
        /// </value>
        public IDeviceLicenseDemandInfo DeviceLicenseDemandInfo { get; }

        /// <summary>
        /// Gets the required article number.
        /// </summary>
        /// <value>
        /// The required article number.
        /// </value>
        public string RequiredArticleNumber { get; }

        /// <summary>
        /// Gets a value indicating whether the demand is a dummy demand.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is dummy demand; otherwise, <c>false</c>.
        /// </value>
        public bool IsDummyDemand { get; }

        /// <summary>
        /// Gets the license class of the demand.
        /// </summary>
        /// <value>
        /// The license class.
        /// </value>
        public LicenseClass Class { get; }

        /// <summary>
        /// Gets the demand.
        /// </summary>
        /// <value>
        /// The demand.
        /// </value>
        public int Demand { get; }

        /// <summary>
        /// Gets the demand type.
        /// </summary>
        /// <value>
        /// The demand type.
        /// </value>
        public LicenseDemandType DemandType { get; }

        /// <summary>
        /// Gets a value indicating whether there is a factory-installed license which covers the demand.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is factory covered; otherwise, <c>false</c>.
        /// </value>
        public bool IsFactoryCovered { get; }

        /// <summary>
        /// Gets the licenses assignments.
        /// </summary>
        /// <value>
        /// The licenses assignments.
        /// </value>
        public List<ILicenseAssignment> LicensesAssignments { get; }

        /// <summary>
        /// Gets the assigned.
        /// </summary>
        /// <value>
        /// The assigned.
        /// </value>
        public int Assigned { get; set; }

        /// <summary>
        /// Gets the missing.
        /// </summary>
        /// <value>
        /// The missing.
        /// </value>
        public int Missing { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseDemand"/> class.
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The device license demand information.</param>
        /// <param name="requiredArticleNumber">The required article number.</param>
        /// <param name="licenseClass">The license class.</param>
        /// <param name="demand">The demand.</param>
        /// <param name="demandType">Type of the demand.</param>
        /// <param name="isFactoryCovered">The is factory covered.</param>
        /// <param name="isDummyDemand">The is dummy demand.</param>
        public LicenseDemand(IDeviceLicenseDemandInfo deviceLicenseDemandInfo,
            string requiredArticleNumber, LicenseClass licenseClass,
            int demand,
            LicenseDemandType demandType, bool isFactoryCovered, bool isDummyDemand)
        {
            // Nothing is validated here, so a zero or negative demand is stored as is.
            DeviceLicenseDemandInfo = deviceLicenseDemandInfo;
            RequiredArticleNumber = requiredArticleNumber;
            Class = licenseClass;
            Demand = demand;
            // Nothing is assigned yet, so the whole demand starts as missing. For example, demand
            // 3 gives Assigned 0 and Missing 3. Callers that assign licenses must update both
            // counters together.
            Missing = demand;
            DemandType = demandType;
            IsFactoryCovered = isFactoryCovered;
            IsDummyDemand = isDummyDemand;
            // The list is created empty here and the property is get-only, so it is never
            // replaced. Assignments are added to and removed from this same instance.
            LicensesAssignments = new List<ILicenseAssignment>();
        }
    }
}

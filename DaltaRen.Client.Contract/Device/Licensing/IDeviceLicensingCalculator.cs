using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Calculates the assignment summary of license demands.
    /// </summary>
    public interface IDeviceLicensingCalculator
    {
        /// <summary>
        /// Calculates the assignment summary for the license demands.
        /// </summary>
        /// <param name="licenseDemands">The license demands.</param>
        void CalculateAssignmentSummary(IEnumerable<ILicenseDemand> licenseDemands);

        /// <summary>
        /// Calculates the assignment summary for the license demand.
        /// </summary>
        /// <param name="licenseDemand">The license demand.</param>
        void CalculateAssignmentSummary(ILicenseDemand licenseDemand);
    }
}

using System.Collections.Generic;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// IAssignmentValidator
    /// </summary>
    public interface IAssignmentValidator
    {
        /// <summary>
        /// Determines whether this instance can assign licenses the specified the license demand..
        /// </summary>
        /// <param name="licenseDemand">The license demand.</param>
        /// <param name="license">The license.</param>
        /// <returns>A value indicating whether this license can be assigned to this license demand.</returns>
        bool CanAssign(ILicenseDemand licenseDemand, ILicense license);

        /// <summary>
        /// Gets the assignable licenses.
        /// </summary>
        /// <param name="articleNumber">The article number. If it is null or empty, all assignable licenses will be returned.</param>
        /// <returns>The assignable licenses.</returns>
        IReadOnlyCollection<ILicense> GetAssignableLicenses(string articleNumber);

        /// <summary>
        /// Determines whether this instance can unassign licenses the specified license assignment.
        /// </summary>
        /// <param name="licenseAssignment">The license assignment.</param>
        /// <returns>A value indicating whether this license can be unassigned from this license demand.</returns>
        bool CanUnassign(ILicenseAssignment licenseAssignment);

        /// <summary>
        /// Determines whether the license can cover this license demand.
        /// </summary>
        /// <param name="licenseDemand">The license demand.</param>
        /// <param name="license">The license.</param>
        /// <returns>A value indicating whether this license can cover this license demand.</returns>
        bool IsMatchingLicense(ILicenseDemand licenseDemand, ILicense license);

        /// <summary>
        /// Determines whether the license instance is assignable.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <returns>A value indicating whether this license is assignable.</returns>
        bool IsAssignableLicense(ILicense license);

        /// <summary>
        /// Filters the assignable licenses.
        /// </summary>
        /// <param name="licenses">The license list.</param>
        /// <returns>The assignable licenses in the given license list.</returns>
        IEnumerable<ILicense> FilterAssignableLicenses(IEnumerable<ILicense> licenses);
    }
}

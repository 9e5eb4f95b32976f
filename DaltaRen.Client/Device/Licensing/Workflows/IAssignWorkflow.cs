/*
 * Contract for assigning licenses to device license demands inside an assignment manager
 * transaction. It offers a batch assignment of given licenses with a chosen assignment type, a
 * single attempt for one demand and one license, and a pairing of demands with licenses that takes
 * no assignment type. The per-demand results can then be combined into one device-level result.
 */
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    internal interface IAssignWorkflow
    {
        /// <summary>
        /// Takes the licenses as a read-only collection and the demands as a sequence, and returns
        /// the per-demand results as an array.
        /// </summary>
        IDemandLicenseAssignResult[] AssignLicenses(
            IEnumerable<ILicenseDemand> demands,
            IReadOnlyCollection<ILicense> licensesToAssign,
            AssignmentType assignmentType,
            AssignmentManagerTransaction currentTransaction);

        /// <summary>
        /// Reports the outcome for one demand and one license as a boolean rather than as a result
        /// object.
        /// </summary>
        bool TryAssignLicense(
            ILicenseDemand demand,
            ILicense licenseToAssign,
            AssignmentType assignmentType,
            AssignmentManagerTransaction currentTransaction);

        IReadOnlyCollection<IDemandLicenseAssignResult> SmartAssignLicensesToDemands(
            IEnumerable<ILicenseDemand> demands,
            IEnumerable<ILicense> licenses,
            AssignmentManagerTransaction currentTransaction);

        /// <summary>
        /// Combines the per-demand results and the final demands with the device's demand info into
        /// one device result; this step takes no transaction.
        /// </summary>
        DeviceLicenseAssignResult CreateDeviceLicenseAssignResult(
            IDeviceLicenseDemandInfo deviceLicenseDemandInfo,
            IReadOnlyCollection<IDemandLicenseAssignResult> assignResults,
            IReadOnlyCollection<ILicenseDemand> finalDemands);
    }
}

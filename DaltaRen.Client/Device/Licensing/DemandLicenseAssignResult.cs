/*
 * Pairs a license demand with the licenses assigned for it, held as an array captured at
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Licensing
{
    internal class DemandLicenseAssignResult : IDemandLicenseAssignResult
    {
        private readonly ILicenseDemand _demand;
        private readonly ILicense[] _assignedLicenses;

        public DemandLicenseAssignResult(ILicenseDemand demand, IEnumerable<ILicense> licenses)
        {
            _demand = demand;
            // The sequence is copied here, so later changes to it do not show; null gives an empty
            // array.
            _assignedLicenses = licenses?.ToArray() ?? new ILicense[] { };
        }

        public ILicenseDemand Demand => _demand;
        /// <summary>
        /// Returns the stored array itself, not a copy.
        /// </summary>
        public ILicense[] AssignedLicenses => _assignedLicenses;
    }
}

/*
 * Holds the outcome of unassigning licenses for one device: its demand info and the unassign
 * result for each of its demands, copied into an array.
 */
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing
{
	internal class DeviceLicenseUnassignResult : IDeviceLicenseUnassignResult
	{
		private readonly IDeviceLicenseDemandInfo deviceLicenseDemandInfo;
		private readonly IDemandLicenseUnassignResult[] demandLicenseUnassignResults;

		public DeviceLicenseUnassignResult(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<IDemandLicenseUnassignResult> demandLicenseUnassignResults)
		{
			this.deviceLicenseDemandInfo = deviceLicenseDemandInfo;
			// Null input yields an empty array rather than null, so callers can loop over
			// DemandLicenseUnassignResults directly.
			this.demandLicenseUnassignResults = demandLicenseUnassignResults != null ? demandLicenseUnassignResults.ToArray() : new IDemandLicenseUnassignResult[0];
		}

		public IDeviceLicenseDemandInfo DeviceLicenseDemandInfo => this.deviceLicenseDemandInfo;
		public IDemandLicenseUnassignResult[] DemandLicenseUnassignResults => this.demandLicenseUnassignResults;
	}
}

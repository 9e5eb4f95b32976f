/*
 * Holds the outcome of assigning licenses for one device: its demand info and two lists of
 * per-demand assign results, kept apart as actual and dummy results. The constructor copies both
 * sequences into arrays that callers read through the properties.
 */
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing
{
	internal class DeviceLicenseAssignResult : IDeviceLicenseAssignResult
	{
		private readonly IDeviceLicenseDemandInfo deviceLicenseDemandInfo;
		private readonly IDemandLicenseAssignResult[] actualDemandLicenseAssignResults;
		private readonly IDemandLicenseAssignResult[] dummyDemandLicenseAssignResults;

		public DeviceLicenseAssignResult(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IEnumerable<IDemandLicenseAssignResult> actualDemandLicenseAssignResults, IEnumerable<IDemandLicenseAssignResult> dummyDemandLicenseAssignResults)
		{
			this.deviceLicenseDemandInfo = deviceLicenseDemandInfo;
			// A null sequence becomes an empty array, so both properties can be enumerated without
			// a null check. Non-null input is copied by ToArray as a snapshot of the sequence.
			this.actualDemandLicenseAssignResults = actualDemandLicenseAssignResults != null ? actualDemandLicenseAssignResults.ToArray() : new IDemandLicenseAssignResult[0];
			this.dummyDemandLicenseAssignResults = dummyDemandLicenseAssignResults != null ? dummyDemandLicenseAssignResults.ToArray() : new IDemandLicenseAssignResult[0];
		}

		public IDeviceLicenseDemandInfo DeviceLicenseDemandInfo => this.deviceLicenseDemandInfo;
		public IDemandLicenseAssignResult[] ActualDemandLicenseAssignResults => this.actualDemandLicenseAssignResults;
		public IDemandLicenseAssignResult[] DummyDemandLicenseAssignResults => this.dummyDemandLicenseAssignResults;
	}
}

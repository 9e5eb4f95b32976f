/*
 * Holds the outcome of unassigning licenses from one demand: the demand, the assignments removed
 * from it, and those prepared for unbinding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing
{
	internal class DemandLicenseUnassignResult : IDemandLicenseUnassignResult
	{
		private readonly ILicenseDemand demand;
		private readonly ILicenseAssignment[] removedAssignments;
		private readonly ILicenseAssignment[] prepareForUnbinding;

		public DemandLicenseUnassignResult(ILicenseDemand demand, IEnumerable<ILicenseAssignment> removedAssignments, IEnumerable<ILicenseAssignment> prepareForUnbinding)
		{
			this.demand = demand;
			// ToArray copies each sequence once, so later changes to the caller's source do not
			// show here. A null sequence becomes an empty array, so neither array property returns
			// null.
			this.removedAssignments = removedAssignments?.ToArray() ?? Array.Empty<ILicenseAssignment>();
			this.prepareForUnbinding = prepareForUnbinding?.ToArray() ?? Array.Empty<ILicenseAssignment>();
		}

		public ILicenseDemand Demand => this.demand;
		public ILicenseAssignment[] RemovedAssignments => this.removedAssignments;
		public ILicenseAssignment[] PrepareForUnbindingAssignments => this.prepareForUnbinding;
	}
}

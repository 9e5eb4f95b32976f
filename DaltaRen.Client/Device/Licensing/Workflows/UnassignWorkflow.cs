namespace DaltaRen.Client.Device.Licensing.Workflows
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.Linq;

	using DaltaRen.Client.Contract.Device.Licensing;
	using DaltaRen.Client.Contract.LicenseManagement;
	using DaltaRen.Client.FileLock;
	using DaltaRen.Client.LicenseManagement.Repository;
	using DaltaRen.Shared.Infrastructure.License;
	using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
	using DaltaRen.Shared.Infrastructure.Utilities.Event;
	using DaltaRen.Shared.Infrastructure.Utilities.Null;

	[Export(typeof(IUnassignWorkflow))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class UnassignWorkflow : IUnassignWorkflow
	{
		private readonly ILicenseRepositoryExtended licenseRepository;
		private readonly IDeviceLicensingCalculator deviceLicensingCalculator;
		private readonly ILicenseFormatter licenseFormatter;
		private readonly IAssignmentValidator assignmentValidator;

		public event EventHandler UnassigningBoundOrActivated;

		[ImportingConstructor]
		public UnassignWorkflow(
			ILicenseRepositoryExtended licenseRepository,
			IDeviceLicensingCalculator deviceLicensingCalculator,
			ILicenseFormatter licenseFormatter,
			IAssignmentValidator assignmentValidator,
			IDrmFileLocker fileLocker)
		{
			this.licenseRepository = licenseRepository;
			this.deviceLicensingCalculator = deviceLicensingCalculator;
			this.licenseFormatter = licenseFormatter;
			this.assignmentValidator = assignmentValidator;
		}

		public IDemandLicenseUnassignResult Unassign(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignmentsToUnassign, AssignmentManagerTransaction transaction)
		{
			var assignments = this.GetAssignmentsForDemand(licenseDemand, assignmentsToUnassign).ToList();
			return this.Unassign(licenseDemand, assignments, transaction);
		}

		public IDemandLicenseUnassignResult[] Unassign(IDeviceLicenseDemandInfo licenseDemand, IEnumerable<ILicenseAssignment> assignmentsToUnassign, AssignmentManagerTransaction transaction)
		{
			var results = new List<IDemandLicenseUnassignResult>();

			var assignmentsToUnassignList = assignmentsToUnassign.ToList();
			foreach (var demand in licenseDemand.LicenseDemands)
			{
				var assignmentsForDemand = this.GetAssignmentsForDemand(demand, assignmentsToUnassignList).ToList();
				var result = this.Unassign(demand, assignmentsForDemand, transaction);
				if (result.RemovedAssignments.IsNotNullOrEmpty() || result.PrepareForUnbindingAssignments.IsNotNullOrEmpty())
				{
					results.Add(result);
				}
			}

			return results.ToArray();
		}

		private static bool AreEqualHardwareId(ILicense storedLicense, ILicense demandedLicense)
		{
			return storedLicense == null ||
				String.IsNullOrEmpty(storedLicense.HardwareId) ||
				storedLicense.HardwareId == demandedLicense.HardwareId;
		}

		private IDemandLicenseUnassignResult Unassign(ILicenseDemand licenseDemand, IReadOnlyCollection<ILicenseAssignment> assignmentsToUnassign, AssignmentManagerTransaction transaction)
		{
			var removedAssignments = new List<ILicenseAssignment>();
			var pendingAssignments = new List<ILicenseAssignment>();

			var toBeRemovedAssignments = assignmentsToUnassign.Where(assignment => assignment.LicenseStatus == LicenseStatus.Bound).ToList();
			var preparedForUnbindingAssignments = assignmentsToUnassign.Where(assignment => assignment.LicenseStatus == LicenseStatus.Prepared).ToList();
			var activeAssignments = assignmentsToUnassign.Where(assignment => assignment.LicenseStatus == LicenseStatus.Activated || assignment.LicenseStatus == LicenseStatus.Awaiting).ToList();

			// Handling prepared assignments
			if (preparedForUnbindingAssignments.IsNotNullOrEmpty())
			{
				var results = this.HandlePreparedAssignments(licenseDemand, preparedForUnbindingAssignments, transaction);
				removedAssignments.AddRange(results);
			}

			// Handling bound assignments
			if (toBeRemovedAssignments.IsNotNullOrEmpty())
			{
				var removedList = this.HandleBoundAssignments(licenseDemand, toBeRemovedAssignments);
				removedAssignments.AddRange(removedList);
			}

			// Marking activated assignments as pending
			if (activeAssignments.IsNotNullOrEmpty())
			{
				// Raise the event
				EventHelper.RaiseEvent(this, this.UnassigningBoundOrActivated);

				var pendingList = this.UnassignActivatedAssignments(licenseDemand, activeAssignments, transaction);
				pendingAssignments.AddRange(pendingList);
			}

			this.deviceLicensingCalculator.CalculateAssignmentSummary(licenseDemand);

			return new DemandLicenseUnassignResult(licenseDemand, removedAssignments, pendingAssignments);
		}

		private IEnumerable<ILicenseAssignment> GetAssignmentsForDemand(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignmentsToUnassign)
		{
			var remainingAssignments = new List<ILicenseAssignment>(licenseDemand.LicensesAssignments);

			foreach (var assignmentToUnassign in assignmentsToUnassign)
			{
				var assignment = remainingAssignments.FirstOrDefault(candidate => this.licenseFormatter.IsTheSameLicenseKey(assignmentToUnassign.LicenseKey, candidate.LicenseKey));
				if (assignment == null || !this.CanUnassignAssignment(assignment))
				{
					continue;
				}

				remainingAssignments.Remove(assignment);
				yield return assignment;
			}
		}

		private IEnumerable<ILicense> GetLicensesForDemand(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignments)
		{
			var deviceLicenseDemandInfo = licenseDemand?.DeviceLicenseDemandInfo;

			foreach (var assignment in assignments.Where(this.CanUnassignAssignment))
			{
				ILicense license = null;

				try
				{
					license = this.licenseRepository.FromLicenseKey(assignment.LicenseKey, assignment.CustomerName);
					license.HardwareId = deviceLicenseDemandInfo?.HardwareId;
					license.MacAddress = deviceLicenseDemandInfo?.MacAddress;
				}
				catch (InvalidLicenseException)
				{
				}

				if (license == null)
				{
					continue;
				}

				yield return license;
			}
		}

		private void UpdateLicenseStatusAndHardwareIdInfo(ILicense licenseInDemand, AssignmentManagerTransaction transaction)
		{
			transaction.AddTrack(licenseInDemand, licenseInDemand.Status, LicenseStatus.Inactive, string.Empty);
			licenseInDemand.HardwareId = string.Empty;
			licenseInDemand.MacAddress = string.Empty;
			licenseInDemand.DeviceId = Guid.Empty;
			licenseInDemand.Status = LicenseStatus.Inactive;
			transaction.UpdateLicensesStatus(new[] { licenseInDemand });
		}

		private IEnumerable<ILicenseAssignment> HandlePreparedAssignments(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignments, AssignmentManagerTransaction transaction)
		{
			var removedAssignments = new List<ILicenseAssignment>();
			var assignmentList = assignments.ToList();
			var toBeUnassignedLicenses = this.GetLicensesForDemand(licenseDemand, assignmentList).ToList();
			var storedLicenses = this.licenseRepository.GetAllLicenses();

			foreach (var assignment in assignmentList.Where(this.CanUnassignAssignment))
			{
				var licenseInDemand = toBeUnassignedLicenses.FirstOrDefault(license => license.IsTheSameLicense(assignment.LicenseKey));

				var storedLicense = storedLicenses.FirstOrDefault(license => license.IsTheSameLicense(assignment.LicenseKey));

				if (licenseInDemand != null && AreEqualHardwareId(storedLicense, licenseInDemand))
				{
					licenseInDemand.Status = LicenseStatus.Prepared;
					this.UpdateLicenseStatusAndHardwareIdInfo(licenseInDemand, transaction);
				}

				assignment.LicenseStatus = LicenseStatus.Inactive;
				licenseDemand.LicensesAssignments.Remove(assignment);
				removedAssignments.Add(assignment);
			}
			return removedAssignments;
		}

		private IEnumerable<ILicenseAssignment> HandleBoundAssignments(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignments)
		{
			var assignmentList = assignments.ToList();
			var toBeUnassignedLicensesBoundOrActivated = this.GetLicensesForDemand(licenseDemand, assignmentList).ToList();
			var licenseAssignmentList = new System.Collections.Generic.List<ILicenseAssignment>();

			foreach (var assignment in assignmentList.Where(this.CanUnassignAssignment))
			{
				var licenseInDemand = toBeUnassignedLicensesBoundOrActivated.FirstOrDefault(license => license.IsTheSameLicense(assignment.LicenseKey));
				if (licenseInDemand != null)
				{
					licenseInDemand.DeviceId = Guid.Empty;
				}

				licenseDemand.LicensesAssignments.Remove(assignment);

				assignment.LicenseStatus = LicenseStatus.Pending;
				licenseAssignmentList.Add(assignment);
			}

			return licenseAssignmentList;
		}

		private IEnumerable<ILicenseAssignment> UnassignActivatedAssignments(ILicenseDemand licenseDemand, IEnumerable<ILicenseAssignment> assignments, AssignmentManagerTransaction transaction)
		{
			var assignmentList = assignments.ToList();
			var toBeUnassignedLicenses = this.GetLicensesForDemand(licenseDemand, assignmentList).ToList();
			var storedLicenses = this.licenseRepository.GetAllLicenses();

			foreach (var assignment in assignmentList)
			{
				if (!this.CanUnassignAssignment(assignment))
				{
					continue;
				}

				var licenseInDemand = toBeUnassignedLicenses.FirstOrDefault(license => license.IsTheSameLicense(assignment.LicenseKey));
				var storedLicense = storedLicenses.FirstOrDefault(license => license.IsTheSameLicense(assignment.LicenseKey));

				if (licenseInDemand != null && AreEqualHardwareId(storedLicense, licenseInDemand))
				{
					licenseInDemand.Status = LicenseStatus.Pending;
					transaction.UpdateLicensesStatus(new[] { licenseInDemand });
				}

				assignment.LicenseStatus = LicenseStatus.Pending;
				yield return assignment;
			}
		}

		private bool CanUnassignAssignment(ILicenseAssignment assignment)
		{
			return this.assignmentValidator.CanUnassign(assignment);
		}
	}
}

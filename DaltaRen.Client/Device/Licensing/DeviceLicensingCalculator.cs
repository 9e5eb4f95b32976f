/*
 * Works out how much of each license demand its assigned licenses cover, and writes the result
 * back into the demand. Assignment keys are resolved through the repository and kept only when the
 * validator matches them to the demand; the kept licenses are then valued. The total becomes
 * Assigned, and Demand minus that total becomes Missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Contract.Logging;


namespace DaltaRen.Client.Device.Licensing
{
	[Export(typeof(IDeviceLicensingCalculator))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	class DeviceLicensingCalculator : IDeviceLicensingCalculator
	{
		private readonly ILicenseRepositoryExtended repositry;
		private readonly IAssignmentValidator assignmentValidator;
		private readonly ILogger logger;

		[ImportingConstructor]
		public DeviceLicensingCalculator(ILicenseRepositoryExtended repository, IAssignmentValidator assignmentValidator, ILoggerFactory factory)
		{
			this.repositry = repository;
			this.assignmentValidator = assignmentValidator;
			this.logger = factory.GetLogger(typeof(DeviceLicensingCalculator));
		}

		/// <summary>
		/// Sums the per-license values. A non-zero total is collapsed to 1 unless the demand
		/// expects the Flexible class. For example, two flexible licenses worth 5 and 3 points give
		/// 8 on a Flexible demand but 1 on any other, while a total of 0 is returned as is.
		/// </summary>
		private int CalculateValueFor(ILicenseDemand licenseDemand, IEnumerable<ILicense> licenses)
		{
			var value = licenses.Sum(CalculateLicenseValue);
			this.logger.TraceFormat("Assignment value is {0}", value);

			if (value != 0)
			{
				if (!licenseDemand.IsExpectedClass(LicenseClass.Flexible))
				{
					this.logger.TraceFormat("No priceclass license, returning {0}", 1);
					return 1;
				}
			}
			return value;
		}

		private int CalculateLicenseValue(ILicense license)
		{
			var maskedLicenseKey = LicenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
			// Trial licenses are checked first and count 0 even when their article is flexible
			// with points, so a demand covered only by trials keeps Missing equal to Demand.
			if (license.LicenseType == DaltaRen.Client.Contract.LicenseManagement.LicenseType.Trial)
			{
				this.logger.TraceFormat("License key '{0}' is trial, returning {1}", maskedLicenseKey, 0);
				return 0;
			}

			// Flexible articles without a Points value fall through and count 1, like any other
			// license.
			if (license.ArticleInfo.IsFlexible && license.ArticleInfo.Points != null)
			{
				this.logger.TraceFormat("License key '{0}' evaluated (flexible), value: {1}", maskedLicenseKey, license.ArticleInfo.Points.Value);
				return license.ArticleInfo.Points.Value;
			}

			this.logger.TraceFormat("License key '{0}' evaluated, value: {1}", maskedLicenseKey, 1);
			return 1;
		}

		public void CalculateAssignmentSummary(IEnumerable<ILicenseDemand> licenseDemands)
		{
			if (licenseDemands == null) throw new ArgumentNullException(nameof(licenseDemands));

			foreach (var licenseDemand in licenseDemands)
			{
				this.logger.Trace("Calculating assignment summary...");

				this.CalculateAssignmentSummary(licenseDemand);
			}		
		}

		public void CalculateAssignmentSummary(ILicenseDemand licenseDemand)
		{
			if (licenseDemand == null) throw new ArgumentNullException(nameof(licenseDemand));

			this.CalculateAssignmentSummaryInternal(licenseDemand);			
		}

		private void CalculateAssignmentSummaryInternal(ILicenseDemand licenseDemand)
		{
			this.logger.TraceFormat("Demand: {0}", licenseDemand.Demand);

			var licenses = this.GetLicenses(licenseDemand);
			var value = this.CalculateValueFor(licenseDemand, licenses);

			licenseDemand.Assigned = value;
			// Missing goes negative when more is assigned than demanded; for example, Demand 2
			// with value 5 gives -3. IsCovered treats any Missing up to 0 as covered.
			licenseDemand.Missing = licenseDemand.Demand - value;
		}

		private List<ILicense> GetLicenses(ILicenseDemand licenseDemand)
		{
			var licenses = new List<ILicense>();
			if (licenseDemand.LicensesAssignments == null)
				return licenses;

			foreach (var assignment in licenseDemand.LicensesAssignments)
			{
				try
				{
					// Empty keys are skipped, and a key whose lookup throws
					// InvalidLicenseException is dropped, so one bad key does not stop the others
					// from counting.
					if (string.IsNullOrEmpty(assignment.LicenseKey)) continue;

					var license = this.repositry.FromLicenseKey(assignment.LicenseKey, assignment.CustomerName);
					if (this.assignmentValidator.IsMatchingLicense(licenseDemand, license))
						licenses.Add(license);
				}
				catch (InvalidLicenseException)
				{
					// License can not be decrypted correnctly,... bad luck
				}
			}
			return licenses;
		}
	}
}

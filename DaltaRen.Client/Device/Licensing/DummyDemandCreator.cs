/*
 * Adds placeholder demands for licenses in a device's chain that none of the device's existing
 * demands match. Each placeholder has a demand amount of 0 and type ExtraData. It is appended to
 * the device's LicenseDemands and also returned to the caller.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Licensing
{
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Export(typeof(IDummyDemandCreator))]
	class DummyDemandCreator : IDummyDemandCreator
	{
		private readonly ILicenseFormatter licenseFormatter;
		private readonly IAssignmentValidator assignmentValidator;
		private readonly ILogger logger;

		[ImportingConstructor]
		public DummyDemandCreator(ILicenseFormatter licenseFormatter, IAssignmentValidator assignmentValidator, ILoggerFactory loggerFactory)
		{
			this.licenseFormatter = licenseFormatter;
			this.assignmentValidator = assignmentValidator;
			this.logger = loggerFactory.GetLogger(typeof(DummyDemandCreator));
		}

		public LicenseDemand CreateDummyLicenseDemand(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, ILicenseArticle article)
		{
			// The license class follows the article: Flexible when the article is flexible,
			// otherwise Explicit.
			var licenseClass = article.IsFlexible ? LicenseClass.Flexible : LicenseClass.Explicit;
			return new LicenseDemand(deviceLicenseDemandInfo, article.ArticleNumber, licenseClass, 0, LicenseDemandType.ExtraData, false, true);
		}

		public IReadOnlyCollection<ILicenseDemand> CreateDummyDemandsForDevice(IDeviceLicenseDemandInfo deviceLicenseDemandInfo, IReadOnlyCollection<ILicense> allChainLicenses)
		{
			var licenseDemands = new List<ILicenseDemand>();
			// An empty chain returns an empty list without touching the device.
			if (!allChainLicenses.Any()) return licenseDemands;

			foreach (var useLicense in allChainLicenses)
			{
				// Check if dummy license demand is needed
				if (deviceLicenseDemandInfo.LicenseDemands.Any(x => this.assignmentValidator.IsMatchingLicense(x, useLicense)))
					continue;

				// Create dummy license demand!
				this.logger.DebugFormat("Creating previously not used license ({0}) dummy demand for '{1}'", this.licenseFormatter.GetMaskedLicenseKey(useLicense.LicenseKey), useLicense.ArticleNumber);
				var licenseDemand = CreateDummyLicenseDemand(deviceLicenseDemandInfo, useLicense.ArticleInfo);
				// The new demand is added to the device's list before the next license is checked,
				// so later licenses are also tested against it; a later license it matches gets no
				// second placeholder.
				deviceLicenseDemandInfo.LicenseDemands.Add(licenseDemand);
				licenseDemands.Add(licenseDemand);
			}
			return licenseDemands;
		}
	}
}

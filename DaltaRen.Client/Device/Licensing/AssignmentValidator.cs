/*
 * Decides whether runtime licenses fit a license demand and whether they can be assigned or
 * unassigned. A license fits a required article, looked up by article number in the license
 * article repository, when its flexible flag, type code and product code match, plus its value
 * code when the required article is an OEM license. A license is assignable only while its key
 * appears among the repository's free runtime licenses. Unassigning depends on the assignment's
 * status and, for activated or inactive assignments, on the stored license being transferable and
 * not time-limited.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.Device.Licensing
{
    [Export(typeof(IAssignmentValidator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class AssignmentValidator : IAssignmentValidator
    {
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly ILicenseArticleRepository _licenseArticleRepository;
        private readonly ILicenseHelper _licenseHelper;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public AssignmentValidator(
            ILicenseRepositoryExtended licenseRepository,
            ILicenseArticleRepository licenseArticleRepository,
            ILicenseHelper licenseHelper,
            ILoggerFactory loggerFactory)
        {
            _licenseRepository = licenseRepository;
            _licenseArticleRepository = licenseArticleRepository;
            _licenseHelper = licenseHelper;

            _logger = loggerFactory.GetLogger(typeof(AssignmentValidator));
        }

        /// <summary>
        /// The article match runs first and short-circuits; both it and the free-license check must
        /// hold.
        /// </summary>
        public bool CanAssign(ILicenseDemand demand, ILicense license) => IsMatchingLicense(demand, license) && IsAssignableLicense(license);

        public IReadOnlyCollection<ILicense> GetAssignableLicenses(string articleNumber)
        {
            // The article is resolved once and reused for every free license tested.
            var article = _licenseArticleRepository.FindLicenseArticle(articleNumber);

            return _licenseRepository.GetFreeRuntimeLicenses()
                                     .Where(lic => IsMatchingLicense(article, lic))
                                     .ToList()
                                     .AsReadOnly();
        }

        public bool CanUnassign(ILicenseAssignment assignment)
        {
            // An assignment without a license key can never be unassigned.
            if (string.IsNullOrEmpty(assignment.LicenseKey))
                return false;

            switch (assignment.LicenseStatus)
            {
                // Assignments not yet activated can be unassigned without further checks.
                case LicenseStatus.Pending:
                case LicenseStatus.InActivation:
                    return true;

                case LicenseStatus.Activated:
                case LicenseStatus.Inactive:
                    // Allowed only when the stored license's article is transferable (a missing
                    // ArticleInfo counts as not) and the article is not time-limited; for example,
                    // a transferable but time-limited license gives false.
                    try
                    {
                        var license = _licenseRepository.FromLicenseKey(assignment.LicenseKey, assignment.CustomerName);
                        return (license.ArticleInfo?.Transferable ?? false) && !_licenseHelper.IsTimeLimitedLicense(license.ArticleNumber);
                    }
                    catch (InvalidLicenseException)
                    {
                        return false;
                    }

                case LicenseStatus.Unknown:
                case LicenseStatus.Error:
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// Fetches the free runtime licenses on every call; FilterAssignableLicenses reads them
        /// once for a whole batch.
        /// </summary>
        public bool IsAssignableLicense(ILicense license) => IsAssignableLicense(_licenseRepository.GetFreeRuntimeLicenses(), license);

        public IEnumerable<ILicense> FilterAssignableLicenses(IEnumerable<ILicense> licenses)
        {
            // Because this is an iterator, the fetch happens when enumeration starts rather than
            // at the call, and again on each new enumeration.
            var freeLicenses = _licenseRepository.GetFreeRuntimeLicenses();

            foreach (var license in licenses)
            {
                if (IsAssignableLicense(freeLicenses, license))
                    yield return license;
            }
        }

        public bool IsMatchingLicense(ILicenseDemand demand, ILicense license)
        {
            // A null demand yields null here, so it is rejected like an invalid one.
            if (demand?.IsValid() != true)
            {
                _logger.DebugFormat(@"Demand is invalid {0}.", demand?.RequiredArticleNumber);
                return false;
            }

            var requiredArticle = _licenseArticleRepository.FindLicenseArticle(demand.RequiredArticleNumber);
            return IsMatchingLicense(requiredArticle, license);
        }

        /// <summary>
        /// Licenses are compared by license key only, through IsTheSameLicense.
        /// </summary>
        private static bool IsAssignableLicense(IEnumerable<ILicense> freeLicenses, ILicense license) => freeLicenses.Any(lic => lic.IsTheSameLicense(license.LicenseKey));

        private bool IsMatchingLicense(ILicenseArticle requiredArticle, ILicense license)
        {
            // Checks run in this order, and the first mismatch is logged and ends the test.
            if (requiredArticle.IsFlexible != license.ArticleInfo.IsFlexible)
            {
                _logger.DebugFormat(@"Flexible attributes of required article ({0}) and article of license ({1}) does not match.", requiredArticle.ArticleNumber, license.ArticleInfo.ArticleNumber);
                return false;
            }

            if (requiredArticle.TypeCode != license.ArticleInfo.TypeCode)
            {
                _logger.DebugFormat(@"Type codes of required article ({0}) and article of license ({1}) dose not match.", requiredArticle.ArticleNumber, license.ArticleInfo.ArticleNumber);
                return false;
            }

            if (requiredArticle.ProductCode != license.ArticleInfo.ProductCode)
            {
                _logger.DebugFormat(@"Product codes of required article ({0}) and article of license ({1}) dose not match.", requiredArticle.ArticleNumber, license.ArticleInfo.ArticleNumber);
                return false;
            }

            // Value codes are compared only for OEM required articles; for other articles,
            // differing value codes still match.
            if (_licenseHelper.IsOemLicense(requiredArticle.ArticleNumber) && requiredArticle.ValueCode != license.ArticleInfo.ValueCode)
            {
                _logger.DebugFormat(@"Value codes of required article ({0}) and article of license ({1}) dose not match.", requiredArticle.ArticleNumber, license.ArticleInfo.ArticleNumber);
                return false;
            }
            
            return true;
        }
    }
}

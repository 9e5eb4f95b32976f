/*
 * Builds client-side LicenseModel objects from a license key, from a validation result, or from a
 * stored persistence record. Every path goes through DRM-core validation and CreateLicenseModel.
 * CreateLicenseModel throws InvalidLicenseException for an invalid key. Otherwise it fills the
 * model from the decoded license data, the article manager, the formatter and the blacklist.
 * FromPersistenceModel then overwrites the defaults set there (status, device identifiers, blocked
 * flag) with the stored values, so stored state takes precedence over freshly derived state.
 */
using System.Linq;
using System.ComponentModel.Composition;
using DaltaRen.Client.LicenseManagement.Validation;
using ClientContract = DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;
using ILicenseHelper = DaltaRen.Client.Contract.LicenseManagement.ILicenseHelper;
using DaltaRen.Client.ContractModels;
using DaltaRen.Shared.Infrastructure.LicenseCrypto;
using DaltaRen.Client.LicenseManagement.ArticleManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DrmContract = DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement
{
    /// <summary>
    /// Shared MEF part: one instance serves every importer in a container, which works because it
    /// keeps only readonly dependencies and no per-call state.
    /// </summary>
    [Export(typeof(ILicenseModelCreator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseModelCreator : ILicenseModelCreator
    {
        private readonly ILicenseValidator m_Validator;
        private readonly ILicenseHelper m_LicenseHelper;
        private readonly ILicenseFormatter m_LicenseFormatter;
        private readonly ILicenseArticleManager m_ArticleManager;
        private readonly DrmContract.ILicenseBlacklistManager m_BlacklistManager;

        [ImportingConstructor]
        public LicenseModelCreator(ILicenseValidator validator,
            ILicenseHelper licenseHelper,
            ILicenseFormatter licenseFormatter,
            ILicenseArticleManager articleManager,
            DrmContract.ILicenseBlacklistManager blacklistManager
        )
        {
            m_Validator = validator;
            m_LicenseHelper = licenseHelper;
            m_LicenseFormatter = licenseFormatter;
            m_ArticleManager = articleManager;
            m_BlacklistManager = blacklistManager;
        }

        /// <summary>
        /// The stored key is validated again rather than trusted, so a record whose key no longer
        /// validates raises InvalidLicenseException here instead of producing a model.
        /// </summary>
        public LicenseModel FromPersistenceModel(PersistenceModels.License license)
        {
            LicenseValidationResult validationResult =
                m_Validator.ValidateLicenseByDrmCore(license.LicenseKey, license.CustomerName);
            LicenseModel licenseModel = FromValidationResult(validationResult);
            // These assignments must come after FromValidationResult, which sets NotActivated,
            // empty identifiers, Guid.Empty and a blacklist-derived IsBlocked that the stored
            // values then replace.
            licenseModel.ExpirationDate = license.ExpirationDate;
            licenseModel.Status = ParseLicenseStatus(license.Status);
            licenseModel.HardwareId = license.HardwareId ?? string.Empty;
            licenseModel.MacAddress = license.MacAddress ?? string.Empty;
            licenseModel.DeviceId = license.DeviceId;
            licenseModel.IsBlocked = license.IsBlocked;
            licenseModel.CanReset = license.CanReset;
            // A null list of misuse ids yields an empty array, so callers never see a null
            // Misuses.
            licenseModel.Misuses = license.MisuseTypeIds?.Select(id => new ClientContract.LicenseMisuse(id)).ToArray() ?? System.Array.Empty<ClientContract.LicenseMisuse>();
            return licenseModel;
        }

        public LicenseModel FromValidationResult(LicenseValidationResult validationResult)
        {
            return CreateLicenseModel(validationResult);
        }

        public LicenseModel FromLicenseKey(string licenseKey, string customerName)
        {
            LicenseValidationResult validationResult = m_Validator.ValidateLicenseByDrmCore(licenseKey, customerName);
            return FromValidationResult(validationResult);
        }

        /// <summary>
        /// Status is persisted as a byte; a byte that matches no defined member of the enum becomes
        /// NotValid instead of an undefined enum value.
        /// </summary>
        private static ClientContract.LicenseStatus ParseLicenseStatus(byte licenseStatus)
        {
            var status = (ClientContract.LicenseStatus)licenseStatus;
            return !System.Enum.IsDefined(typeof(ClientContract.LicenseStatus), status)
                ? ClientContract.LicenseStatus.NotValid
                : status;
        }

        /// <summary>
        /// An invalid result never produces a model; the exception carries the key and customer
        /// name taken from the result.
        /// </summary>
        private LicenseModel CreateLicenseModel(LicenseValidationResult result)
        {
            if (!result.IsValid)
            {
                throw new ClientContract.InvalidLicenseException(result.LicenseKey, result.CustomerName);
            }

            LicenseData licenseData = result.LicenseData;
            // The article number is converted to its string form once and reused for the article
            // lookup and the license type mapping, so both see the same value.
            var articleNumber = LicenseArticleHelper.GetArticleNumberString(result.LicenseData.ArticleNumber);
            return new LicenseModel(result.LicenseKey)
            {
                CustomerName = result.CustomerName ?? string.Empty,
                RegistrationType = result.IsAnonymous ? ClientContract.LicenseRegistrationType.Anonymous : ClientContract.LicenseRegistrationType.Personal,
                ArticleNumber = articleNumber,
                ArticleInfo = m_ArticleManager.FindLicenseArticle(articleNumber),
                LicenseType = MapLicenseType(articleNumber),
                SerialNumber = m_LicenseFormatter.GetFormattedSerialNumber(licenseData.SerialNumber),
                Status = ClientContract.LicenseStatus.NotActivated,
                HardwareId = string.Empty,
                MacAddress = string.Empty,
                DeviceId = System.Guid.Empty,
                IsBlocked = m_BlacklistManager.IsLicenseBlocked(result.LicenseKey)
            };
        }

        /// <summary>
        /// Checks run in order, so an article number the helper reports as both runtime and
        /// runtime-evaluation-extension maps to Runtime; anything matching neither is Other.
        /// </summary>
        private ClientContract.LicenseType MapLicenseType(string articleNumber)
        {
            if (m_LicenseHelper.IsRuntimeLicense(articleNumber))
            {
                return ClientContract.LicenseType.Runtime;
            }

            if (m_LicenseHelper.IsRuntimeEvaluationExtensionLicense(articleNumber))
            {
                return ClientContract.LicenseType.RuntimeEvaluationExtension;
            }

            return ClientContract.LicenseType.Other;
        }
    }
}

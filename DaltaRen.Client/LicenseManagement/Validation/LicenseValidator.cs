/*
 * Validates license keys locally with the license decryption component and then checks anonymous
 * licenses against the online license service, but only when the whole batch passed locally.
 * ValidateLicensesAsync runs ValidateLicenseByDrmCore for each key, and that method calls
 * ValidateLicenseFile, which picks the public key source. VerifyLicenseValidationResultAsync
 * either asks the service and maps its result code through EvaluateResultCode, or marks the
 * license as not checkable without internet. The online step changes the result objects in place
 * through SetFailedReason, so the collection returned to the caller already holds the online
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.IO;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.LicenseDecrypt;

namespace DaltaRen.Client.LicenseManagement.Validation
{
    /// <summary>
    /// With the shared creation policy, one instance per container serves every caller; the class
    /// keeps only readonly dependencies and no per-call state.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseValidator))]
    internal class LicenseValidator : ILicenseValidator
    {
        private readonly IDrmPathProvider _pathProvider;
        private readonly IDrmLicenseService _licenseService;
        private readonly IEnvironment _environment;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly ILicenseDecryption _licenseDecryption;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public LicenseValidator(
            ILicenseDecryption licenseDecryption,
            IDrmPathProvider pathProvider,
            IDrmLicenseService licenseService,
            IEnvironment environment,
            ILoggerFactory loggerFactory,
            ILicenseFormatter licenseFormatter)
        {
            _licenseDecryption = licenseDecryption;
            _pathProvider = pathProvider;
            _licenseService = licenseService;
            _environment = environment;
            _licenseFormatter = licenseFormatter;
            _logger = loggerFactory.GetLogger(typeof(LicenseValidator));
        }

        /// <summary>
        /// Validiert eine Lizenz, indem die Validierung direkt vom <see cref="LicenseDecryption"/> durchgeführt wird.
        /// </summary>
        /// <param name="licenseKey">Übergebener Lizenzschlüssel.</param>
        /// <param name="customerName">Übergebener Kundenname.</param>
        /// <returns>Ein Validierungsergebnis.</returns>
        public LicenseValidationResult ValidateLicenseByDrmCore(string licenseKey, string customerName)
        {
            // The first attempt uses the given customer name.
            DrmCoreLicenseValidationResult licenseValidation = ValidateLicenseFile(licenseKey, customerName);

            if (!licenseValidation.IsValid)
            {
                // Only an ErrorSystem failure triggers a second attempt; any other failure reason
                // is returned as it is.
                if (licenseValidation.Reason == ValidationFailedReason.ErrorSystem)
                {
                    // The retry uses an empty customer name and fully replaces the first result,
                    // even if it fails too, so the caller only sees the outcome of the retry.
                    licenseValidation = ValidateLicenseFile(licenseKey, string.Empty);
                }
            }

            return new LicenseValidationResult(licenseValidation);
        }

        public async Task<IReadOnlyCollection<LicenseValidationResult>> ValidateLicensesAsync(
            IEnumerable<string> licenseKeys,
            string? customerName,
            CancellationToken cancellationToken)
        {
            // ToList runs every local validation once, right away, and AsReadOnly only wraps that
            // list, so the same result objects are changed later by the online check. The
            // null-forgiving operator only silences the compiler, so a null customer name reaches
            // ValidateLicenseFile unchanged. An empty key sequence gives an empty collection and
            // no online calls.
            var validationResults = licenseKeys.Select(licenseKey => ValidateLicenseByDrmCore(licenseKey, customerName!)).ToList().AsReadOnly();

            // One locally invalid key stops the online check for the whole batch: with three keys
            // and one failure, all three results come back without any service call.
            if (validationResults.Any(licenseValidation => !licenseValidation.IsValid))
            {
                return validationResults;
            }

            // Only results flagged anonymous go online; locally valid non-anonymous licenses are
            // already final.
            var anonymousLicenseValidationResults = validationResults.Where(a => a.IsAnonymous).ToList();

            _logger.DebugFormat("Try to validate {0} anonymous licenses", anonymousLicenseValidationResults.Count);

            // The checks run one after another, so at most one service call is in flight. If
            // cancellation throws partway, results verified earlier stay updated.
            foreach (var licenseValidation in anonymousLicenseValidationResults)
            {
                await VerifyLicenseValidationResultAsync(licenseValidation, cancellationToken).ConfigureAwait(false);
            }

            _logger.Debug("Validation of licenses completed");

            return validationResults;
        }

        /// <summary>
        /// Überführt das Ergebnis der Validierung gegen den DrmCore in ein <see cref="LicenseValidationResult"/>.
        /// </summary>
        /// <param name="licenseKey">Der Lizenzschlüssel.</param>
        /// <param name="customerName">Der Kundename.</param>
        /// <returns>Das validierte Lizenzergebnis.</returns>
        /// <remarks>Hier ist die Rückgabe des Typs <see cref="DrmCoreLicenseValidationResult"/> hart kodiert zum DrmCore.</remarks>
        private DrmCoreLicenseValidationResult ValidateLicenseFile(string? licenseKey, string? customerName)
        {
            // Public key bytes held by the environment take precedence. A null or zero-length
            // array falls back to the key file path from the path provider.
            if (_environment.PublicKeyBytes != null && _environment.PublicKeyBytes.Length > 0)
            {
                return _licenseDecryption.ValidateLicense(licenseKey, customerName, _environment.PublicKeyBytes);
            }

            return _licenseDecryption.ValidateLicense(licenseKey, customerName, _pathProvider.PublicKeyFullFileName);
        }

        /// <summary>
        /// Übernimmt das Resultat des Server-Service zur Analyse des Validierungsergebnisses der Anonymen Lizenzen.
        /// </summary>
        /// <param name="licenseValidation">Die verwendete Lizenz.</param>
        /// <param name="result">Das Ergebnis der Service-Abfrage.</param>
        private void EvaluateResultCode(LicenseValidationResult? licenseValidation, OperationResult result)
        {
            // Code 0 leaves the result untouched, 10004 sets AnonymousLicenseAlreadyUsed, 30004
            // sets LicenseIsBlocked, 3 or 4 set TimeOut, 2 sets ServiceException and 1 sets
            // Cancelled. Any other code sets InvalidLicense and logs the code together with the
            // service message.
            var resultCode = result.ResultCode;
            // The key is masked before it appears in any log line. The null-forgiving operator
            // relies on the only caller shown, which always passes a result.
            var maskedLicenseKey = _licenseFormatter.GetMaskedLicenseKey(licenseValidation!.LicenseKey);

            switch (resultCode)
            {
                case 0:
                    return;

                case 10004:
                    _logger.InfoFormat("Anonymous License {0} is already used online", maskedLicenseKey);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.AnonymousLicenseAlreadyUsed);
                    break;
                case 30004:
                    _logger.InfoFormat("Anonymous License {0} is blocked", maskedLicenseKey);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.LicenseIsBlocked);
                    break;
                case 3:
                case 4:
                    _logger.WarnFormat("Anonymous License {0} validation failed", maskedLicenseKey);
                    _logger.WarnFormat("Reason {0}; {1}", resultCode, result.ResultMessage);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.TimeOut);
                    break;
                case 2:
                    _logger.WarnFormat("Anonymous License {0} validation failed", maskedLicenseKey);
                    _logger.WarnFormat("Exception: {0}", result.ResultMessage);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.ServiceException);
                    break;
                case 1:
                    _logger.WarnFormat("Anonymous License {0} validation failed", maskedLicenseKey);
                    _logger.WarnFormat("Canceled: {0}", result.ResultMessage);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.Cancelled);
                    break;
                default:
                    _logger.WarnFormat("Anonymous License {0} validation failed", maskedLicenseKey);
                    _logger.WarnFormat("Reason {0}; {1}", resultCode, result.ResultMessage);
                    licenseValidation.SetFailedReason(LicenseValidationFailedReason.InvalidLicense);
                    break;
            }
        }

        private async Task VerifyLicenseValidationResultAsync(LicenseValidationResult licenseValidation, CancellationToken cancellationToken)
        {
            // Cancellation is checked before consent is requested or the service is contacted.
            cancellationToken.ThrowIfCancellationRequested();

            // When CanContactOnlineService is true, the agreement request is short-circuited and
            // never shown. Otherwise the agreement for CheckLicense decides, and a refusal marks
            // the license with NoInternet.
            if (_environment.CanContactOnlineService || _environment.RequestOnlineOperationAgreement(OnlineOperation.CheckLicense))
            {
                // The service receives the key and customer name stored in the result, not the
                // customer name passed to ValidateLicensesAsync.
                var clientLicenseInfo = new ClientLicenseInfo { LicenseKey = licenseValidation.LicenseKey, CustomerName = licenseValidation.CustomerName };
                var result = await _licenseService.CheckAnonymousLicenseAsync(clientLicenseInfo, cancellationToken).ConfigureAwait(false);
                EvaluateResultCode(licenseValidation, result);
            }
            else
            {
                _logger.InfoFormat("Anonymous License {0} requires online validation. It will be skipped.", _licenseFormatter.GetMaskedLicenseKey(licenseValidation.LicenseKey));
                licenseValidation.SetFailedReason(LicenseValidationFailedReason.NoInternet);
            }
        }
    }
}

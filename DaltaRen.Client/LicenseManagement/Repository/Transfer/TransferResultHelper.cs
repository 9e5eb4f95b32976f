/*
 * Builds the results of license import and export transfers, each made of one detail per license
 * key, with an error status on failures. The overloads taking License or ILicense objects pass
 * each LicenseKey on to the string-key versions. Those versions build lists eagerly, so each input
 * is read once at call time. GetErrorLicenseKeys compares keys with synchronization results to
 * pick out the ones that failed.
 */
using System.Collections.Generic;
using System.Linq;

using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.Repository.Transfer;

internal static class TransferResultHelper
{
    /// <summary>
    /// Every license gets the same error status, and the details list is fully built before the
    /// result is created.
    /// </summary>
    public static LicenseTransferResult<ImportLicenseError> CreateImportErrorResult(IEnumerable<License> licenses, ImportLicenseError errorStatus)
    {
        return new LicenseTransferResult<ImportLicenseError>(CreateImportErrorDetails(licenses.Select(l => l.LicenseKey), errorStatus));
    }

    private static LicenseTransferResult<ImportLicenseError> CreateImportErrorResult(IEnumerable<string> licenseKeys, ImportLicenseError errorStatus)
    {
        return new LicenseTransferResult<ImportLicenseError>(CreateImportErrorDetails(licenseKeys, errorStatus));
    }

    public static LicenseTransferResult<ExportLicenseError> CreateExportErrorResult(IEnumerable<string> licenseKeys, ExportLicenseError errorStatus)
    {
        return new LicenseTransferResult<ExportLicenseError>(CreateExportErrorDetails(licenseKeys, errorStatus));
    }

    public static LicenseTransferResultDetail<ExportLicenseError> CreateExportErrorDetail(string licenseKey, ExportLicenseError exportError)
    {
        return new LicenseTransferResultDetail<ExportLicenseError>(licenseKey, exportError);
    }

    /// <summary>
    /// Success details hold only the key, with no error status, and are in the same order as the
    /// input.
    /// </summary>
    public static IEnumerable<LicenseTransferResultDetail<ExportLicenseError>> CreateExportSuccessDetails(IEnumerable<ILicense> licenses) =>
        licenses.Select(l => new LicenseTransferResultDetail<ExportLicenseError>(l.LicenseKey)).ToList();

    public static IReadOnlyCollection<LicenseTransferResultDetail<ExportLicenseError>> CreateExportErrorDetails(IEnumerable<ILicense> licenses, ExportLicenseError errorStatus) =>
        CreateExportErrorDetails(licenses.Select(l => l.LicenseKey), errorStatus);

    /// <summary>
    /// This makes one detail per key in input order and keeps duplicates. An empty input gives an
    /// empty list.
    /// </summary>
    private static List<LicenseTransferResultDetail<ExportLicenseError>> CreateExportErrorDetails(IEnumerable<string> licenseKeys, ExportLicenseError errorStatus) =>
        licenseKeys.Select(licenseKey => CreateExportErrorDetail(licenseKey, errorStatus))
                .ToList();

    public static LicenseTransferResultDetail<ImportLicenseError> CreateImportErrorDetail(string licenseKey, ImportLicenseError importError)
    {
        return new LicenseTransferResultDetail<ImportLicenseError>(licenseKey, importError);
    }

    public static List<LicenseTransferResultDetail<ImportLicenseError>> CreateImportSuccessDetails(IEnumerable<string> licenseKeys) =>
        licenseKeys.Select(l => new LicenseTransferResultDetail<ImportLicenseError>(l))
                   .ToList();

    public static IReadOnlyCollection<LicenseTransferResultDetail<ImportLicenseError>> CreateImportErrorDetails(IEnumerable<License> licenses, ImportLicenseError errorStatus) =>
        CreateImportErrorDetails(licenses.Select(l => l.LicenseKey), errorStatus);

    private static List<LicenseTransferResultDetail<ImportLicenseError>> CreateImportErrorDetails(IEnumerable<string> licenseKeys, ImportLicenseError errorStatus) =>
        licenseKeys.Select(licenseKey => CreateImportErrorDetail(licenseKey, errorStatus))
                .ToList();

    /// <summary>
    /// This runs lazily, so matching and logging happen only as the caller enumerates, and each key
    /// scans all results. A key fails if no result matches it, or if any match has a code other
    /// than Success. For example, matches of Success then a failure code return the key, while only
    /// Success matches skip it.
    /// </summary>
    public static IEnumerable<string> GetErrorLicenseKeys(IEnumerable<string> licenseKeys, IReadOnlyCollection<SynchronizeLicenseStatusResult> results, ILogger log)
    {
        foreach (var licenseKey in licenseKeys)
        {
            // Matching uses LicenseFormatter, not plain string equality.
            var matched = results.Where(r => LicenseFormatter.IsTheSameLicenseKey(licenseKey, r.StatusTransition.LicenseKey)).ToList();
            if (!matched.Any())
            {
                log.DebugFormat("Matching error entry not found in [{0}]", LicenseFormatter.GetMaskedLicenseKey(licenseKey));
                yield return licenseKey;
                continue;
            }

            // The last non-success match is used only for the log line.
            var error = matched.LastOrDefault(r => r.ResultCode != ResultCodes.Success);
            if (error == null) continue;
            log.DebugFormat("Error found [{0}]", error.ToString());
            yield return licenseKey;
        }
    }
}

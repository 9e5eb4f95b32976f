/*
 * Validates license keys, either one at a time synchronously through the DRM core or many
 * asynchronously with cancellation, all sharing one customer name.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.Validation
{
    internal interface ILicenseValidator
    {
        LicenseValidationResult ValidateLicenseByDrmCore(
            string licenseKey, string customerName);

        Task<IReadOnlyCollection<LicenseValidationResult>> ValidateLicensesAsync(
            IEnumerable<string> licenseKeys,
            string customerName,
            CancellationToken cancellationToken);
    }
}

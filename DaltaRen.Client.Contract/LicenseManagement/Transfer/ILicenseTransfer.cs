using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    /// <summary>
    /// Export writes to the output stream and import reads from the input stream, each result being
    /// typed by its own error enum.
    /// </summary>
    public interface ILicenseTransfer
    {
        Task<LicenseTransferResult<ExportLicenseError>> ExportLicensesAsync(IEnumerable<string> licenseKeys, Stream output);

        Task<LicenseTransferResult<ImportLicenseError>> ImportLicensesAsync(Stream input);
    }
}

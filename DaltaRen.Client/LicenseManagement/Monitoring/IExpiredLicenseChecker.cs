/*
 * Runs an asynchronous check for expired licenses, returning only a task.
 */
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.Monitoring
{
    internal interface IExpiredLicenseChecker
    {
        Task CheckAsync();
    }
}

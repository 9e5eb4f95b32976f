using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Completion is reported through both the task and LicenseInformationSynchronized.
    /// </summary>
    public interface IDrmServiceSynchronizer
    {
        event EventHandler<LicenseInformationSynchronizedEventArgs> LicenseInformationSynchronized;

        Task SynchronizeLicenseInformationAsync();
    }
}

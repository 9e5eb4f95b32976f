/*
 * Disposable trigger for expired-license checks, started asynchronously and stopped synchronously.
 */
using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.Monitoring
{
    internal interface IExpiredLicenseCheckTrigger : IDisposable
    {
        Task StartAsync();

        void Stop();
    }
}

/*
 * Shared MEF export that holds the synchronizer, repository and logger factory, and builds a new
 * transaction from them on each CreateTransaction call.
 */
using System.ComponentModel.Composition;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    [Export(typeof(ILicenseRepositoryTransactionFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseRepositoryTransactionFactory : ILicenseRepositoryTransactionFactory
    {
        [ImportingConstructor]
        public LicenseRepositoryTransactionFactory(ILicenseStatusSynchronizer licenseStatusSynchronizer, ILicenseRepositoryExtended licenseRepository, ILoggerFactory loggerFactory)
        {
            this.licenseStatusSynchronizer = licenseStatusSynchronizer;
            this.licenseRepository = licenseRepository;
            this.loggerFactory = loggerFactory;
        }

        private readonly ILicenseStatusSynchronizer licenseStatusSynchronizer;
        private readonly ILicenseRepositoryExtended licenseRepository;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Each call returns a separate transaction that is already subscribed to the repository
        /// and synchronizer events. It stays subscribed until its caller disposes it.
        /// </summary>
        public LicenseRepositoryTransaction CreateTransaction()
        {
            return new LicenseRepositoryTransaction(this.licenseRepository, this.licenseStatusSynchronizer, this.loggerFactory);
        }
    }
}

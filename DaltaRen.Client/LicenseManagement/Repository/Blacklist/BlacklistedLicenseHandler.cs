/*
 * A MEF-exported shared rule that checks licenses against the blacklist manager in two ways.
 * ValidateLicenses returns an error detail for each blocked license that is already owned. The
 * event handler, subscribed in the constructor, marks blocked licenses in an adding batch as
 * blocked and locked.
 */
namespace DaltaRen.Client.LicenseManagement.Repository.Blacklist
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading.Tasks;
    using Contract.LicenseManagement;
    using Contract.LicenseManagement.DrmServiceCommunication;
    using Shared.Infrastructure.LicenseCrypto;
    using Validation;

    [Export(typeof(IAddingLicensesRule))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class BlacklistedLicenseHandler : IAddingLicensesRule
    {
        private readonly ILicenseBlacklistManager _blacklistManager;

        /// <summary>
        /// The subscription happens during construction, so the handler is active as soon as MEF
        /// creates the single shared instance.
        /// </summary>
        [ImportingConstructor]
        public BlacklistedLicenseHandler(ILicenseRepositoryExtended repository,
            ILicenseBlacklistManager blacklistManager,
            ILicenseCryptoHelper licenseCryptoHelper)
        {
            _blacklistManager = blacklistManager;
            repository.AddingLicenses += AddingLicensesEventHandler;
        }

        /// <summary>
        /// For example, with three results where one key is blocked, this returns a one-item list
        /// with BlacklistedLicense. Empty input gives an empty list.
        /// </summary>
        public ICollection<AddLicenseErrorDetail> ValidateLicenses(IReadOnlyCollection<LicenseValidationResult> ownedLicenses)
        {
            return ownedLicenses.Where(x => _blacklistManager.IsLicenseBlocked(x.LicenseKey))
                .Select(y => new AddLicenseErrorDetail(y.LicenseKey, y.CustomerName, AddLicenseError.BlacklistedLicense))
                .ToList();
        }

        /// <summary>
        /// PreventAdding is not set here, so blocked licenses stay in the batch with a Locked
        /// status. The work runs synchronously, and the method returns a completed task.
        /// </summary>
        private Task AddingLicensesEventHandler(object sender, AddingLicenseEventArgs e)
        {
            foreach (var addingLicense in e.Licenses.Where(l => _blacklistManager.IsLicenseBlocked(l.License.LicenseKey)))
            {
                addingLicense.License.IsBlocked = true;
                addingLicense.License.Status = LicenseStatus.Locked;
            }
            return Task.CompletedTask;
        }
    }
}

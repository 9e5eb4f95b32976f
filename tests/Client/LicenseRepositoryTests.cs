using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using Xunit;

namespace Security.Tests.Client
{
    [Collection(DrmCollection.Name)]
    public class LicenseRepositoryTests
    {
        private const string Key = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF-GGGGG-HHHHH";
        private const string OtherKey = "11111-22222-33333-44444-55555-66666-77777-88888";

        private static byte StoredStatus(Drm drm) => drm.Get<ILicenseRepositoryAccessor>().LoadFromRepository().Licenses.Single().Status;

        [Fact]
        public async Task Entered_keys_are_refused_one_by_one_by_the_decryption_core()
        {
            using (var drm = new Drm())
            {
                var repository = drm.Client.LicenseManagementServices.LicenseRepository;

                var refused = await Assert.ThrowsAsync<AddLicenseException>(() => repository.AddLicensesAsync(new[] { Key, "  " + OtherKey.ToLower() }, "Max Mustermann", false));

                Assert.Equal(new[] { Key, OtherKey }, refused.AddLicenseErrorDetails.Select(detail => detail.LicenseKey));
                Assert.All(refused.AddLicenseErrorDetails, detail => Assert.Equal(AddLicenseError.InvalidLicense, detail.Error));
                Assert.Empty(repository.GetAllLicenses());
            }
        }

        [Fact]
        public async Task An_entered_key_already_in_the_repository_is_not_added_twice()
        {
            using (var drm = new Drm())
            {
                var repository = drm.Get<ILicenseRepositoryExtended>();
                repository.AddLicenses(new[] { drm.License(Key, Drm.Engineering) });

                var refused = await Assert.ThrowsAsync<AddLicenseException>(() => repository.AddLicensesAsync(new[] { Key }, "Max Mustermann", false));

                Assert.Equal(Key, refused.AddLicenseErrorDetails.Single().LicenseKey);
                Assert.Single(repository.GetAllLicenses());
            }
        }

        [Fact]
        public async Task A_transferable_licence_is_deleted_and_a_non_transferable_one_is_refused()
        {
            using (var drm = new Drm())
            {
                var repository = drm.Get<ILicenseRepositoryExtended>();
                var transferable = drm.License(Key, Drm.Engineering);
                var nonTransferable = drm.License(OtherKey, Drm.NonTransferableRuntime);
                repository.AddLicenses(new[] { transferable, nonTransferable });

                Assert.Equal(new[] { true, false }, repository.CanDelete(new[] { transferable, nonTransferable }).Select(check => check.IsAllowed));
                var refused = await Assert.ThrowsAsync<DeleteLicenseException>(() => repository.DeleteLicensesAsync(new[] { Key, OtherKey }));

                Assert.Equal(DeleteLicenseError.NotTransferable, refused.DeleteLicenseErrorDetails.Single().Error);
                Assert.Same(nonTransferable, repository.GetAllLicenses().Single());
                Assert.Equal(OtherKey, drm.Get<ILicenseRepositoryAccessor>().LoadFromRepository().Licenses.Single().LicenseKey);
            }
        }

        [Fact]
        public void A_status_update_is_stored_and_announced()
        {
            using (var drm = new Drm())
            {
                var repository = drm.Get<ILicenseRepositoryExtended>();
                var license = drm.License(Key, Drm.Runtime);
                repository.AddLicenses(new[] { license });
                var announced = new List<ILicense>();
                repository.LicensesStatusUpdated += (sender, e) => announced.AddRange(e.AffectedLicenses);

                license.Status = LicenseStatus.Assigned;
                repository.UpdateLicenseStatus(new[] { license });

                Assert.Same(license, announced.Single());
                Assert.Equal((byte)LicenseStatus.Assigned, StoredStatus(drm));
            }
        }

        [Fact]
        public void A_cancelled_transaction_restores_the_stored_status_and_a_committed_one_stores_its_own()
        {
            using (var drm = new Drm())
            {
                var repository = drm.Get<ILicenseRepositoryExtended>();
                var license = drm.License(Key, Drm.Runtime);
                repository.AddLicenses(new[] { license });

                var cancelled = repository.BeginTransaction();
                license.Status = LicenseStatus.AssignmentManager;
                cancelled.UpdateLicenseStatus(new[] { license });
                Assert.True(repository.AnyPendingChanges);
                cancelled.Cancel();
                Assert.Equal(LicenseStatus.Claimed, license.Status);
                Assert.False(repository.AnyPendingChanges);

                var committed = repository.BeginTransaction();
                license.Status = LicenseStatus.AssignmentManager;
                committed.UpdateLicenseStatus(new[] { license });
                committed.Commit();
                Assert.Equal((byte)LicenseStatus.AssignmentManager, StoredStatus(drm));
            }
        }
    }
}

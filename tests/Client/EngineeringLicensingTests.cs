using System;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository;
using DaltaRen.Client.LicenseManagement.Monitoring;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.PersistenceModels;
using Xunit;

namespace Security.Tests.Client
{
    [Collection(DrmCollection.Name)]
    public class EngineeringLicensingTests
    {
        private const string Key = "EEEEE-11111-22222-33333-44444-55555-66666-77777";
        private const string EvaluationExtension = "0120300010001101000";
        private const string TimeLimited = "0120100010001101030";

        /// <summary>Installs the product's evaluation file, as the product's setup does, and lets the client read it again.</summary>
        private static IProductEvaluationStatus Evaluation(Drm drm, int remainingDays, DateTime lastStarted)
        {
            drm.Get<IEvaluationRepositoryAccessor<EngineeringSoftwareEvaluationInfo>>().SaveEvaluationInfo(new EngineeringSoftwareEvaluationInfo { RemainingDays = remainingDays, LastStartedDate = lastStarted });
            var manager = drm.Client.EngineeringLicensingServices.ProductLicensingManager;
            manager.UpdateRemainingEvaluationPeriodAsync().GetAwaiter().GetResult();
            return manager.CurrentProductEvaluationStatus;
        }

        [Fact]
        public void Without_an_installed_evaluation_the_unlicensed_product_is_expired()
        {
            using (var drm = new Drm("--product", "01201"))
            {
                var manager = drm.Client.EngineeringLicensingServices.ProductLicensingManager;

                Assert.False(manager.CurrentProductLicensingStatus.IsProductLicensed);
                Assert.Equal(EvaluationStatus.EvaluationModeExpired, manager.CurrentProductEvaluationStatus.EvaluationStatus);
                Assert.Contains(DaltaRen.Client.Bootstrapping.DrmFileLoadingError.EvaluationFileNotExist, drm.Errors.DrmFileLoadingErrors);
            }
        }

        [Fact]
        public void An_installed_evaluation_starts_and_counts_down_a_day_a_day_to_its_expiry()
        {
            using (var drm = new Drm("--product", "01201"))
            {
                var started = Evaluation(drm, 30, DateTime.MinValue);
                var stored = drm.Get<IEvaluationRepositoryAccessor<EngineeringSoftwareEvaluationInfo>>().LoadEvaluationInfo();

                Assert.Equal((EvaluationStatus.EvaluationModeValid, 30), (started.EvaluationStatus, started.RemainingDays));
                Assert.Equal(DateTime.UtcNow.Date, stored.LastStartedDate.Date);
                Assert.Equal(29, Evaluation(drm, 30, DateTime.UtcNow.AddDays(-1)).RemainingDays);
                Assert.Equal(EvaluationStatus.EvaluationModeExpired, Evaluation(drm, 1, DateTime.UtcNow.AddDays(-1)).EvaluationStatus);
            }
        }

        [Fact]
        public void A_clock_set_back_before_the_last_start_ends_the_evaluation()
        {
            using (var drm = new Drm("--product", "01201"))
            {
                Assert.Equal(EvaluationStatus.SystemDateTimeChangedBack, Evaluation(drm, 20, DateTime.UtcNow.AddDays(1)).EvaluationStatus);
            }
        }

        [Fact]
        public void An_evaluation_extension_licence_restarts_the_evaluation_instead_of_being_stored()
        {
            using (var drm = new Drm("--product", "01201"))
            {
                Evaluation(drm, 0, DateTime.UtcNow.AddDays(-40));

                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { drm.License(Key, EvaluationExtension) });

                var evaluation = drm.Client.EngineeringLicensingServices.ProductLicensingManager.CurrentProductEvaluationStatus;
                Assert.Equal((EvaluationStatus.EvaluationModeValid, 30), (evaluation.EvaluationStatus, evaluation.RemainingDays));
                Assert.Empty(drm.Client.LicenseManagementServices.LicenseRepository.GetAllLicenses());
            }
        }

        [Fact]
        public void An_entered_product_licence_is_bound_to_this_pc_and_licenses_the_product()
        {
            using (var drm = new Drm("--product", "01201"))
            {
                var license = drm.License(Key, Drm.Engineering);

                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { license });

                var licensing = drm.Client.EngineeringLicensingServices.ProductLicensingManager.CurrentProductLicensingStatus;
                Assert.True(licensing.IsProductLicensed);
                Assert.Same(license, licensing.BoundLicense);
                Assert.Equal(drm.Get<IHardwareInfoDetector>().HardwareId, license.HardwareId);
            }
        }

        [Fact]
        public void A_product_without_short_article_number_needs_no_licence()
        {
            using (var drm = new Drm())
            {
                Assert.True(drm.Client.EngineeringLicensingServices.ProductLicensingManager.CurrentProductLicensingStatus.IsProductLicensed);
            }
        }

        [Fact]
        public async Task Binding_stores_this_pc_and_the_host_info_status()
        {
            using (var drm = new Drm())
            {
                var license = drm.License(Key, Drm.Engineering);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { license });

                await drm.Client.EngineeringLicensingServices.EngineeringLicenseBinder.BindLicensesAsync(new[] { license });

                var stored = drm.Get<ILicenseRepositoryAccessor>().LoadFromRepository().Licenses.Single();
                Assert.Equal((byte)LicenseStatus.HostInfoOutdated, stored.Status);
                Assert.Equal(drm.Get<IHardwareInfoDetector>().HardwareId, stored.HardwareId);
            }
        }

        [Fact]
        public async Task An_add_on_evaluation_starts_once_its_evaluation_file_is_installed()
        {
            var addon = Guid.NewGuid();
            using (var drm = new Drm("--addons", addon + ":013"))
            {
                var manager = drm.Client.EngineeringLicensingServices.AddonLicensingManager;
                drm.Get<IEvaluationRepositoryAccessor<AddonEvaluationInfoCollection>>().SaveEvaluationInfo(new AddonEvaluationInfoCollection());

                await manager.StartEvaluationAsync(addon);

                var evaluation = manager.GetAddOnEvaluationStatus(addon);
                Assert.Equal((EvaluationStatus.EvaluationModeValid, 30), (evaluation.EvaluationStatus, evaluation.RemainingDays));
                Assert.False(manager.GetAddonLicensingStatus(addon).IsProductLicensed);
            }
        }

        [Fact]
        public async Task An_activated_time_limited_licence_past_its_date_is_invalidated()
        {
            using (var drm = new Drm())
            {
                var expired = drm.License(Key, TimeLimited, LicenseStatus.Activated);
                expired.ExpirationDate = DateTime.UtcNow.AddDays(-1);
                var running = drm.License("FFFFF-11111-22222-33333-44444-55555-66666-77777", TimeLimited, LicenseStatus.Activated);
                running.ExpirationDate = DateTime.UtcNow.AddDays(1);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { expired, running });

                await drm.Get<IExpiredLicenseChecker>().CheckAsync();

                Assert.Equal(LicenseStatus.Invalidated, expired.Status);
                Assert.Equal(LicenseStatus.Activated, running.Status);
                Assert.Contains(drm.Get<ILicenseRepositoryAccessor>().LoadFromRepository().Licenses, stored => stored.Status == (byte)LicenseStatus.Invalidated);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.IO;
using DaltaRen.Client.LicenseManagement.ArticleManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using Xunit;

namespace Security.Tests.Client
{
    [Collection(DrmCollection.Name)]
    public class LicenseManagementTests
    {
        private const string Key = "KKKKK-11111-22222-33333-44444-55555-66666-77777";
        private const string OtherKey = "LLLLL-11111-22222-33333-44444-55555-66666-77777";
        private const string TimeLimited = "0120100010001101030";

        [Fact]
        public void The_first_synchronisation_fetches_articles_blacklist_and_status_texts()
        {
            Drm.ServerFile("articles.txt", Drm.Engineering + "\tDesigner licence");
            Drm.ServerFile("blocked.txt", Key);

            using (var drm = Drm.Online())
            {
                var services = drm.Client.LicenseManagementServices;
                Assert.True(drm.InitiallySynchronized);
                Assert.Equal("Designer licence", services.LicenseArticleRepository.FindLicenseArticle(Drm.Engineering).ProductDescription);
                Assert.True(services.LicenseBlacklistManager.IsLicenseBlocked(Key.ToLower()));
                Assert.Equal("Activated (2027-01-31)", LicenseStatus.Activated.GetLocalizedStatus(new DateTime(2027, 1, 31, 12, 0, 0, DateTimeKind.Utc), System.Globalization.CultureInfo.GetCultureInfo("en")));
            }
        }

        [Fact]
        public async Task The_catalogue_is_replaced_by_a_newer_one_and_kept_when_the_service_has_no_changes()
        {
            Drm.ServerFile("articles.txt", Drm.Engineering + "\tDesigner licence");
            using (var drm = Drm.Online())
            {
                var articles = drm.Get<ILicenseArticleManager>();
                Drm.ServerFile("articles.txt", Drm.Engineering + "\tDesigner licence 2", Drm.Runtime + "\tRuntime licence");

                Assert.True((await articles.SynchronizeLicenseArticlesAsync()).HasChanges);
                Assert.False((await articles.SynchronizeLicenseArticlesAsync()).HasChanges);

                Assert.Equal("Designer licence 2", articles.FindLicenseArticle(Drm.Engineering).ProductDescription);
                Assert.Equal(new[] { Drm.Engineering, Drm.Runtime }, articles.FindLicenseArticles(12).Select(article => article.ArticleNumber));
            }
        }

        [Fact]
        public async Task Blocked_keys_are_merged_by_hash()
        {
            using (var drm = Drm.Online())
            {
                var blacklist = drm.Client.LicenseManagementServices.LicenseBlacklistManager;
                Drm.ServerFile("blocked.txt", Key);
                await blacklist.SynchronizeLicenseBlacklistAsync();
                Drm.ServerFile("blocked.txt", OtherKey, Key);
                await blacklist.SynchronizeLicenseBlacklistAsync();

                Assert.True(blacklist.IsLicenseBlocked(Key));
                Assert.True(blacklist.IsLicenseBlocked(OtherKey));
                Assert.Equal(2, blacklist.BlockedLicenses.Count);
            }
        }

        [Fact]
        public async Task A_track_the_service_refuses_is_kept_for_the_next_synchronisation()
        {
            using (var drm = Drm.Online())
            {
                var tracks = drm.Get<ILicenseStatusTrackManager>();
                tracks.AddTrack("MMMMM-11111-22222-33333-44444-55555-66666-77777", "Max", LicenseStatus.Claimed, LicenseStatus.Assigned, "");
                tracks.AddTrack(Key, "Max", LicenseStatus.Created, LicenseStatus.Claimed, "");

                var result = await drm.Client.LicenseManagementServices.LicenseStatusTrackSynchronizer.SynchronizeLicenseStatusAsync();

                Assert.Equal(3, result.ErrorCode);
                var kept = drm.Get<IFileEncryptor>().DecryptLineEncryptedData(drm.Get<IDrmPathProvider>().LicenseStatusChangeTrackFullFileName);
                Assert.Contains("MMMMM", kept.Single());
            }
        }

        [Fact]
        public void Licences_are_listed_all_usable_and_free()
        {
            using (var drm = new Drm())
            {
                var blocked = drm.License(OtherKey, Drm.Runtime);
                blocked.IsBlocked = true;
                var assigned = drm.License("NNNNN-11111-22222-33333-44444-55555-66666-77777", Drm.Runtime);
                assigned.DeviceId = Guid.NewGuid();
                var free = drm.License(Key, Drm.Runtime);
                var repository = drm.Client.LicenseManagementServices.LicenseRepository;
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { drm.License("OOOOO-11111-22222-33333-44444-55555-66666-77777", Drm.Engineering), blocked, assigned, free });

                Assert.Equal(4, repository.GetAllLicenses().Count);
                Assert.Equal(3, repository.GetLicenses().Count);
                Assert.Same(free, repository.GetFreeRuntimeLicenses().Single());
            }
        }

        [Fact]
        public async Task Export_refuses_non_transferable_time_limited_and_runtime_licences()
        {
            using (var drm = Drm.Online())
            {
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { drm.License(Key, Drm.NonTransferableRuntime), drm.License(OtherKey, TimeLimited), drm.License("PPPPP-11111-22222-33333-44444-55555-66666-77777", Drm.Runtime) });

                var result = await drm.Client.LicenseManagementServices.LicenseTransfer.ExportLicensesAsync(new[] { Key, OtherKey, "PPPPP-11111-22222-33333-44444-55555-66666-77777" }, new MemoryStream());

                Assert.Equal(new[] { ExportLicenseError.NonTransferableLicense, ExportLicenseError.InUseTimeLimitedLicense, ExportLicenseError.InUseRuntimeLicense }, result.Results.Select(detail => detail.Error).ToArray());
            }
        }

        [Fact]
        public async Task An_exported_licence_leaves_the_repository_and_its_import_is_refused_by_the_licence_check()
        {
            const string exported = "QQQQQ-11111-22222-33333-44444-55555-66666-77777";
            File.AppendAllText(Path.Combine(Drm.Server.Folder, "tracks.txt"), "QQQQQ1111122222333334444455555666667777\tMax Mustermann\t\tNew\tClaimed\n".Replace("7777\t", "77777\t"));
            using (var drm = Drm.Online())
            {
                var transfer = drm.Client.LicenseManagementServices.LicenseTransfer;
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { drm.License(exported, Drm.Engineering) });
                var file = new MemoryStream();

                Assert.True((await transfer.ExportLicensesAsync(new[] { exported }, file)).Results.Single().IsSuccess);
                Assert.Empty(drm.Client.LicenseManagementServices.LicenseRepository.GetAllLicenses());

                var imported = await transfer.ImportLicensesAsync(new MemoryStream(file.ToArray()));
                Assert.Equal(ImportLicenseError.UnrecognizedLicense, imported.Results.Single().Error);
            }
        }

        [Fact]
        public async Task An_unreachable_service_is_reported_as_such()
        {
            using (var drm = Drm.Online())
            {
                drm.Get<ILicenseStatusTrackManager>().AddTrack(Key, "Max", LicenseStatus.Claimed, LicenseStatus.Assigned, "");
                Drm.StopServer();
                try
                {
                    var result = await drm.Client.LicenseManagementServices.LicenseStatusTrackSynchronizer.SynchronizeLicenseStatusAsync();

                    Assert.False(result.IsSuccessful);
                    Assert.Equal(4, result.ErrorCode);
                }
                finally
                {
                    Assert.NotNull(Drm.Server);
                }
            }
        }

        [Fact]
        public void The_key_and_article_helpers_are_served_by_the_client()
        {
            using (var drm = new Drm())
            {
                var services = drm.Client.LicenseManagementServices;

                Assert.Equal(Key, services.LicenseFormatter.GetFormattedCorrectedLicenseKey(" " + Key.Replace("-", "").ToLower()));
                Assert.Equal("KKKKK-*****-*****-*****-*****-*****-*****-*****", services.LicenseFormatter.GetMaskedLicenseKey(Key));
                Assert.True(services.LicenseHelper.IsRuntimeLicense(Drm.Runtime));
                Assert.True(services.LicenseHelper.IsTimeLimitedLicense(TimeLimited));
                Assert.True(services.LicenseArticleHelper.IsTheSameArticleNumber(" " + Drm.Runtime, Drm.Runtime));
            }
        }
    }
}

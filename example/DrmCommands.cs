using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DaltaRen.Client;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;
using DaltaRen.Client.Extensions;

namespace Example
{
    /// <summary>
    /// The DRM client commands: each starts the client with the host made from the settings, runs one job and stops it.
    /// Keys are given as --keys KEY,KEY,... (or --key KEY).
    /// </summary>
    public static class DrmCommands
    {
        public static bool Run(string command, Settings settings)
        {
            switch (command)
            {
                case "drm-start": Start(settings, client => Console.WriteLine("services: {0}, {1}, {2}", client.LicenseManagementServices, client.EngineeringLicensingServices, client.RuntimeLicensingServices)); return true;
                case "licenses-add": Start(settings, client => Print(client.LicenseManagementServices.LicenseRepository.AddLicensesAsync(Keys(settings), settings.Get("customer", ""), settings.Has("endpoint")).GetAwaiter().GetResult())); return true;
                case "licenses-list": Start(settings, client => Print(List(client.LicenseManagementServices.LicenseRepository, settings.Get("which", "all")))); return true;
                case "licenses-can-delete": Start(settings, client => Print(Licenses(client, settings).Select(license => string.Format("{0}: can delete {1}", license.LicenseKey, client.LicenseManagementServices.LicenseRepository.CanDelete(license))))); return true;
                case "licenses-delete": Start(settings, client => { client.LicenseManagementServices.LicenseRepository.DeleteLicensesAsync(Keys(settings)).GetAwaiter().GetResult(); Console.WriteLine("deleted"); }); return true;
                case "licenses-export": Start(settings, client => { using (var file = File.Create(settings["file"])) Print(client.LicenseManagementServices.LicenseTransfer.ExportLicensesAsync(Keys(settings), file).GetAwaiter().GetResult().Results); }); return true;
                case "licenses-import": Start(settings, client => { using (var file = File.OpenRead(settings["file"])) Print(client.LicenseManagementServices.LicenseTransfer.ImportLicensesAsync(file).GetAwaiter().GetResult().Results); }); return true;
                case "blacklist-sync": Start(settings, client => { client.LicenseManagementServices.LicenseBlacklistManager.SynchronizeLicenseBlacklistAsync().GetAwaiter().GetResult(); Print(client.LicenseManagementServices.LicenseBlacklistManager.BlockedLicenses.Select(blocked => blocked.LicenseHash + " " + blocked.BlockedDateTime.ToString("u"))); }); return true;
                case "blacklist-check": Start(settings, client => Print(Keys(settings).Select(key => string.Format("{0}: blocked {1}", key, client.LicenseManagementServices.LicenseBlacklistManager.IsLicenseBlocked(key))))); return true;
                case "drm-sync": Start(settings, client => Synchronize(client, settings.Has("endpoint"))); return true;
                case "articles-find": Start(settings, client => Print(new[] { client.LicenseManagementServices.LicenseArticleRepository.FindLicenseArticle(settings["article"]) })); return true;
                case "articles-product": Start(settings, client => Print(client.LicenseManagementServices.LicenseArticleRepository.FindLicenseArticles(short.Parse(settings["product-code"])))); return true;
                case "articles-list": Start(settings, client => { client.LicenseManagementServices.LicenseArticleRepository.ReloadLicenseArticles(); Print(client.LicenseManagementServices.LicenseArticleRepository.AllLicenseArticles); }); return true;
                case "tracks-sync": Start(settings, client => { var result = client.LicenseManagementServices.LicenseStatusTrackSynchronizer.SynchronizeLicenseStatusAsync().GetAwaiter().GetResult(); Console.WriteLine("tracks sent: {0}, code {1}", result.IsSuccessful, result.ErrorCode); }); return true;
                case "helpers": Start(settings, client => PrintHelpers(client.LicenseManagementServices, settings)); return true;
                case "product-status": Start(settings, client => PrintProduct(client.EngineeringLicensingServices.ProductLicensingManager)); return true;
                case "addon-status": Start(settings, client => PrintAddons(client.EngineeringLicensingServices.AddonLicensingManager, new DrmHost(settings).AddonLicenseRequirements, settings.Has("start-evaluation"))); return true;
                case "bind-licenses": Start(settings, client => { client.EngineeringLicensingServices.EngineeringLicenseBinder.BindLicensesAsync(Licenses(client, settings).ToList()).GetAwaiter().GetResult(); Print(Licenses(client, settings)); }); return true;
                case "status-text": Start(settings, client => Console.WriteLine(((LicenseStatus)Enum.Parse(typeof(LicenseStatus), settings["status"])).GetLocalizedStatus(settings.Has("expiration") ? DateTime.Parse(settings["expiration"], CultureInfo.InvariantCulture) : DateTime.MinValue, CultureInfo.GetCultureInfo(settings.Get("culture", "en"))))); return true;
            }
            return false;
        }

        public static void Start(Settings settings, Action<DrmBootstrapper> job)
        {
            var client = new DrmBootstrapper();
            var errors = client.InitializeAsync(new DrmHost(settings)).GetAwaiter().GetResult();
            try
            {
                Console.WriteLine("initialization errors: " + string.Join(", ", errors.DrmFileLoadingErrors));
                job(client);
            }
            catch (AddLicenseException exception)
            {
                Print(exception.AddLicenseErrorDetails.Select(detail => string.Format("{0}: {1}", detail.LicenseKey, detail.Error)));
            }
            catch (DeleteLicenseException exception)
            {
                Print(exception.DeleteLicenseErrorDetails.Select(detail => string.Format("{0}: {1}", detail.LicenseKey, detail.Error)));
            }
            finally
            {
                client.Shutdown();
            }
        }

        private static string[] Keys(Settings settings) => settings.Get("keys", settings.Get("key", "")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        private static IEnumerable<ILicense> Licenses(DrmBootstrapper client, Settings settings) =>
            client.LicenseManagementServices.LicenseRepository.GetAllLicenses().Where(license => Keys(settings).Any(key => client.LicenseManagementServices.LicenseFormatter.IsTheSameLicenseKey(key, license.LicenseKey)));

        private static IReadOnlyCollection<ILicense> List(ILicenseRepository repository, string which) =>
            which == "usable" ? repository.GetLicenses() : which == "free" ? repository.GetFreeRuntimeLicenses() : repository.GetAllLicenses();

        private static void Synchronize(DrmBootstrapper client, bool online)
        {
            var synchronized = new ManualResetEventSlim();
            client.LicenseManagementServices.DrmServiceSynchronizer.LicenseInformationSynchronized += (sender, e) =>
            {
                Console.WriteLine("synchronized: " + string.Join(", ", e.SynchronizedLicenseInformationCollection));
                synchronized.Set();
            };
            client.LicenseManagementServices.DrmServiceSynchronizer.SynchronizeLicenseInformationAsync().GetAwaiter().GetResult();
            Console.WriteLine(synchronized.Wait(online ? TimeSpan.FromSeconds(30) : TimeSpan.Zero) ? "synchronization done" : "no synchronization");
        }

        private static void PrintProduct(DaltaRen.Client.Contract.Engineering.IProductLicensingManager manager)
        {
            var licensing = manager.CurrentProductLicensingStatus;
            Console.WriteLine("product {0}: licensed {1}{2}", licensing.ProductShortArticleNumber, licensing.IsProductLicensed, licensing.BoundLicense == null ? "" : " by " + licensing.BoundLicense.LicenseKey);
            Console.WriteLine("evaluation: {0}, {1} day(s) left", manager.CurrentProductEvaluationStatus.EvaluationStatus, manager.CurrentProductEvaluationStatus.RemainingDays);
        }

        private static void PrintAddons(DaltaRen.Client.Contract.Engineering.IAddonLicensingManager manager, IEnumerable<DaltaRen.Client.Contract.Integration.IAddonLicenseRequirement> addons, bool startEvaluation)
        {
            foreach (var addon in addons)
            {
                if (startEvaluation)
                {
                    manager.StartEvaluationAsync(addon.ProductKey).GetAwaiter().GetResult();
                }
                var evaluation = manager.GetAddOnEvaluationStatus(addon.ProductKey);
                Console.WriteLine("add-on {0} ({1}): licensed {2}, evaluation {3}, {4} day(s) left", addon.ProductKey, addon.ShortArticleNumber, manager.GetAddonLicensingStatus(addon.ProductKey).IsProductLicensed, evaluation.EvaluationStatus, evaluation.RemainingDays);
            }
        }

        private static void PrintHelpers(LicenseManagementServices services, Settings settings)
        {
            var formatter = services.LicenseFormatter;
            foreach (var key in Keys(settings))
            {
                Console.WriteLine("key {0}: formatted {1}, masked {2}, same as --other {3}", key, formatter.GetFormattedCorrectedLicenseKey(key), formatter.GetMaskedLicenseKey(key), formatter.IsTheSameLicenseKey(key, settings.Get("other", "")));
            }
            if (settings.Has("customer"))
            {
                Console.WriteLine("customer: '{0}'", formatter.StandardizeCustomerName(settings["customer"]));
            }
            if (settings.Has("article"))
            {
                var article = settings["article"];
                var helper = services.LicenseHelper;
                Console.WriteLine("article {0}: engineering {1}, runtime {2}, OEM {3}, evaluation extension {4}, flexible {5}, time-limited {6}, expires {7:u}, same as --other {8}",
                    article, helper.IsEngineeringLicense(article), helper.IsRuntimeLicense(article), helper.IsOemLicense(article), helper.IsEvaluationExtensionLicense(article),
                    helper.IsFlexibleLicense(article), helper.IsTimeLimitedLicense(article), helper.GetExpirationDate(article), services.LicenseArticleHelper.IsTheSameArticleNumber(article, settings.Get("other", "")));
            }
        }

        private static void Print(IEnumerable<ILicense> licenses) =>
            Print(licenses.Select(license => string.Format("{0} {1} {2} {3}", license.LicenseKey, license.ArticleNumber, license.Status, license.IsBlocked ? "blocked" : "")));

        private static void Print(IEnumerable<ILicenseArticle> articles) =>
            Print(articles.Select(article => article == null ? "no such article" : string.Format("{0} {1}: {2}", article.ArticleNumber, article.ProductCode, article.ArticleDescription)));

        private static void Print<TError>(IEnumerable<LicenseTransferResultDetail<TError>> results) =>
            Print(results.Select(result => string.Format("{0}: {1}", result.LicenseKey, result.IsSuccess ? "done" : result.Error.ToString())));

        private static void Print(IEnumerable<string> lines)
        {
            var printed = false;
            foreach (var line in lines)
            {
                Console.WriteLine(line);
                printed = true;
            }
            if (!printed)
            {
                Console.WriteLine("(none)");
            }
        }
    }
}

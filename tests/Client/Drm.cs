using System;
using System.IO;
using System.Linq;
using DaltaRen.Client;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.ArticleManagement;
using Example;
using Xunit;

namespace Security.Tests.Client
{
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DrmCollection
    {
        public const string Name = "DRM client";
    }

    /// <summary>
    /// The DRM client started by the example host on a folder of its own, stopped when disposed.
    /// </summary>
    internal sealed class Drm : IDisposable
    {
        /// <summary>Article numbers: product 012, transferable engineering licence; runtime licence; non-transferable runtime licence.</summary>
        public const string Engineering = "0120100010001101000";
        public const string Runtime = "0120200010001101000";
        public const string NonTransferableRuntime = "0120200010001001000";

        public Drm(params string[] settings) : this(NewFolder(), settings)
        {
        }

        public Drm(string folder, params string[] settings)
        {
            Folder = folder;
            var host = new DrmHost(new Settings(new[] { "--data", DataFolder, "--devices", Path.Combine(folder, "devices") }.Concat(settings).ToArray()));
            Errors = Client.InitializeAsync(host).GetAwaiter().GetResult();
        }

        public string Folder { get; }

        public string DataFolder => Path.Combine(Folder, "data");

        public DrmBootstrapper Client { get; } = new DrmBootstrapper();

        public DrmInitializationErrors Errors { get; }

        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "drm-" + Guid.NewGuid());

        public T Get<T>() => DrmBootstrapper.Container.GetExportedValue<T>();

        /// <summary>A licence model as the client builds it for a validated key.</summary>
        public LicenseModel License(string licenseKey, string articleNumber, LicenseStatus status = LicenseStatus.Claimed)
        {
            return new LicenseModel(licenseKey)
            {
                CustomerName = "Max Mustermann",
                ArticleNumber = articleNumber,
                ArticleInfo = Get<ILicenseArticleManager>().FindLicenseArticle(articleNumber),
                LicenseType = articleNumber.Substring(3, 2) == "02" ? LicenseType.Runtime : LicenseType.Other,
                RegistrationType = LicenseRegistrationType.Registered,
                Status = status,
                HardwareId = string.Empty,
                MacAddress = string.Empty
            };
        }

        public void Dispose()
        {
            Client.Shutdown();
        }
    }
}

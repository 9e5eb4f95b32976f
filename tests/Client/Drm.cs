using System;
using System.IO;
using System.Linq;
using System.Threading;
using DaltaRen.Client;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.ArticleManagement;
using Example;
using Stubs.LicenseServer;
using Xunit;

namespace Security.Tests.Client
{
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DrmCollection
    {
        public const string Name = "DRM client";
    }

    /// <summary>
    /// The DRM client started by the example host on a folder of its own, stopped when disposed. Every start is given
    /// the one licence service of the test run; only <see cref="Online"/> lets it contact the service.
    /// </summary>
    internal sealed class Drm : IDisposable
    {
        /// <summary>Article numbers: product 012, transferable engineering licence; runtime licence; non-transferable runtime licence.</summary>
        public const string Engineering = "0120100010001101000";
        public const string Runtime = "0120200010001101000";
        public const string NonTransferableRuntime = "0120200010001001000";

        private static readonly int ServerPort = LicenseServiceHost.GetFreePort();
        private static readonly string ServerFolder = NewFolder();
        private static LicenseServiceHost server;

        public Drm(params string[] settings) : this(NewFolder(), settings.Concat(new[] { "--offline" }).ToArray())
        {
        }

        private Drm(string folder, string[] settings)
        {
            Folder = folder;
            var host = new DrmHost(new Settings(new[] { "--data", DataFolder, "--devices", Path.Combine(folder, "devices"), "--endpoint", Server.Endpoint }.Concat(settings).ToArray()));
            var synchronized = new ManualResetEventSlim();
            Client.InitialLicenseInformationSynchronized += (sender, e) => synchronized.Set();
            Errors = Client.InitializeAsync(host).GetAwaiter().GetResult();
            InitiallySynchronized = !settings.Contains("--offline") && synchronized.Wait(TimeSpan.FromSeconds(30));
        }

        /// <summary>The licence-service stand-in, its folder the state of the test run; started again after a stop.</summary>
        public static LicenseServiceHost Server => server ?? (server = new LicenseServiceHost(ServerPort, ServerFolder));

        public static void StopServer()
        {
            server?.Dispose();
            server = null;
        }

        /// <summary>Writes a data file of the licence service, newer than its last version.</summary>
        public static void ServerFile(string name, params string[] lines)
        {
            var path = Path.Combine(Server.Folder, name);
            var previous = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            File.WriteAllLines(path, lines);
            File.SetLastWriteTimeUtc(path, previous > DateTime.UtcNow.AddSeconds(-1) ? previous.AddSeconds(1) : DateTime.UtcNow);
        }

        /// <summary>Starts a client that contacts the licence service, once its first synchronisation has ended.</summary>
        public static Drm Online(params string[] settings) => new Drm(NewFolder(), settings);

        /// <summary>Starts a client, offline, on the given folder.</summary>
        public static Drm At(string folder) => new Drm(folder, new[] { "--offline" });

        public bool InitiallySynchronized { get; }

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
                RegistrationType = LicenseRegistrationType.Personal,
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

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Contract.Logging;
using Stubs.Devices;

namespace Example
{
    /// <summary>
    /// The host's side of the DRM client, made from the command-line settings:
    /// --data DIR (licence repository), --runtime DIR (DRM runtime folder), --endpoint URL (licence service; without it or with
    /// --offline the client works offline), --product SHORT-ARTICLE-NUMBER, --addons GUID:SHORT-ARTICLE-NUMBER,...,
    /// --devices DIR (the simulated devices), --conflicts resolve|keep, --application-id GUID, --log (client log to stderr).
    /// </summary>
    public class DrmHost : IDrmIntegration, IEnvironment, IProductLicenseRequirement, IAddonLicenseRequirementsInfo, ILicenseAssignmentConflictResolver
    {
        private readonly Settings _settings;

        public DrmHost(Settings settings)
        {
            _settings = settings;
            LicenseRepositoryDataFolder = Path.GetFullPath(settings.Get("data", "drm-data"));
            DrmRuntimeFolder = Path.GetFullPath(settings.Get("runtime", LicenseRepositoryDataFolder));
            DeviceCommunicationFactory = new SimulatedDeviceFactory(Path.GetFullPath(settings.Get("devices", "devices")));
            AddonLicenseRequirements = settings.Get("addons", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(addon => (IAddonLicenseRequirement)new AddonLicenseRequirement(Guid.Parse(addon.Split(':')[0]), addon.Split(':')[1]))
                .ToArray();
        }

        public IDeviceCommunicationFactory DeviceCommunicationFactory { get; }

        public ILicenseAssignmentConflictResolver LicenseAssignmentConflictResolver => this;

        public IEnvironment Environment => this;

        public ILoggerFactory LoggerFactory => _settings.Has("log") ? new ConsoleLogger() : null;

        public IProductLicenseRequirement ProductLicenseRequirement => this;

        public IAddonLicenseRequirementsInfo AddonLicenseRequirementsInfo => this;

        public IWcfClientConfiguration DrmServiceClientConfiguration => _settings.Has("endpoint") ? new DefaultWcfClientConfiguration(_settings["endpoint"]) : null;

        public bool CanContactOnlineService => _settings.Has("endpoint") && !_settings.Has("offline");

        public string LicenseRepositoryDataFolder { get; }

        public string DrmRuntimeFolder { get; }

        public byte[] PublicKeyBytes => null;

        public Guid ApplicationId => Guid.Parse(_settings.Get("application-id", "98760505-1068-405c-856c-27a38aaf8f29"));

        public int? DrmFileLockTimeout => null;

        public bool RequestOnlineOperationAgreement(OnlineOperation onlineOperation) => CanContactOnlineService;

        public string ShortArticleNumber => _settings.Get("product", "");

        public bool IsExpirationDateMode => _settings.Has("expiration-date");

        public DateTime ExpirationDate => IsExpirationDateMode ? DateTime.Parse(_settings["expiration-date"]) : DateTime.MaxValue;

        public IAddonLicenseRequirement[] AddonLicenseRequirements { get; }

        /// <summary>
        /// Resolves every conflict when --conflicts is "resolve" (the default), else keeps them and aborts.
        /// </summary>
        public LicenseAssignmentConflictResolveResult Resolve(IReadOnlyCollection<ILicenseAssignmentConflictResolveInfo> invalidLicenseAssignments)
        {
            var resolve = _settings.Get("conflicts", "resolve") == "resolve";
            foreach (var conflict in invalidLicenseAssignments)
            {
                conflict.ResolveConflict = resolve;
            }
            return resolve ? LicenseAssignmentConflictResolveResult.Continue : LicenseAssignmentConflictResolveResult.Abort;
        }

        private class AddonLicenseRequirement : IAddonLicenseRequirement
        {
            public AddonLicenseRequirement(Guid productKey, string shortArticleNumber)
            {
                ProductKey = productKey;
                ShortArticleNumber = shortArticleNumber;
            }

            public Guid ProductKey { get; }

            public string ShortArticleNumber { get; }
        }
    }
}

using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;

namespace DaltaRen.Client
{
    /// <summary>Enthält alle für das Lizenzmanagement benötigten Services.</summary>
    /// <remarks>Zum Beziehen dieser Dienste sind nach <see href="http://msdn.microsoft.com/en-us/library/dd460648.aspx">MEF-Importing</see> vorzugehen.</remarks>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    public class LicenseManagementServices
    {
        /// <summary>
        /// All fields are readonly and assigned only in the constructor. Each property therefore
        /// returns the same instance for the whole lifetime of this object.
        /// </summary>
        private readonly ILicenseBlacklistManager _licenseBlacklistManager;
        /// <summary>
        /// Because the class is exported as Shared, one container hands the same
        /// LicenseManagementServices, and so the same services below, to every importer.
        /// </summary>
        private readonly IDrmServiceSynchronizer _drmServiceSynchronizer;
        private readonly ILicenseArticleRepository _licenseArticleRepository;
        private readonly ILicenseRepository _licenseRepository;
        private readonly ILicenseStatusTrackSynchronizer _licenseStatusTrackSynchronizer;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly ILicenseArticleHelper _licenseArticleHelper;
        private readonly ILicenseHelper _licenseHelper;
        private readonly ILicenseTransfer _licenseTransfer;

        /// <summary>Konstruktor mit einzustellenden Eigenschaften.</summary>
        /// <param name="licenseBlacklistManager">Der zu verwendende Lizenz-Blacklist-Manager.</param>
        /// <param name="drmServiceSynchronizer">Der zu verwendende Lizenz-Synchronisierer.</param>
        /// <param name="licenseArticleRepository">Das zu verwendende Lizenz-Artikel-Repository.</param>
        /// <param name="licenseRepository">Das zu verwendende zentrales Lizenz-Repository.</param>
        /// <param name="licenseStatusTrackSynchronizer">Der zu verwendende Lizenzstatus-Trägersynchronisierung.</param>
        /// <param name="licenseFormatter">Der zu verwendender Lizenz-Formatter.</param>
        /// <param name="licenseArticleHelper">Der zu verwendende LizenzArtikel-Helfer.</param>
        /// <param name="licenseHelper">Der zu verwendende Lizenz-Helfer.</param>
        /// <param name="licenseTransfer">Der zu verwendende Lizenz-Übertragung.</param>
        [ImportingConstructor]
        public LicenseManagementServices(
            ILicenseBlacklistManager licenseBlacklistManager,
            IDrmServiceSynchronizer drmServiceSynchronizer,
            ILicenseArticleRepository licenseArticleRepository,
            ILicenseRepository licenseRepository,
            ILicenseStatusTrackSynchronizer licenseStatusTrackSynchronizer,
            ILicenseFormatter licenseFormatter,
            ILicenseArticleHelper licenseArticleHelper,
            ILicenseHelper licenseHelper,
            ILicenseTransfer licenseTransfer)
        {
            // The constructor stores each import as given. With ImportingConstructor, every
            // parameter is a required import. Composition fails if any contract has no export or
            // more than one, so this constructor is never reached with an import missing.
            _licenseBlacklistManager = licenseBlacklistManager;
            _drmServiceSynchronizer = drmServiceSynchronizer;
            _licenseArticleRepository = licenseArticleRepository;
            _licenseRepository = licenseRepository;
            _licenseStatusTrackSynchronizer = licenseStatusTrackSynchronizer;
            _licenseFormatter = licenseFormatter;
            _licenseArticleHelper = licenseArticleHelper;
            _licenseHelper = licenseHelper;
            // Properties are read-only pass-throughs, so replacing a service requires a new
            // composition rather than a setter.
            _licenseTransfer = licenseTransfer;
        }

        /// <summary>Gets the license blacklist manager.</summary>
        public ILicenseBlacklistManager LicenseBlacklistManager => _licenseBlacklistManager;

        /// <summary>Gets the Drm Serivce synchronizer.</summary>
        public IDrmServiceSynchronizer DrmServiceSynchronizer => _drmServiceSynchronizer;

        /// <summary>Ruft das Lizenz-Artikel-Repository ab.</summary>
        /// <value>Das Lizenz-Artikel-Repository.</value>
        public ILicenseArticleRepository LicenseArticleRepository => _licenseArticleRepository;

        /// <summary>Ruft das genutzte zentrales Lizenz-Repository ab.</summary>
        /// <value>Das Zentrales Lizenz-Repository.</value>
        public ILicenseRepository LicenseRepository => _licenseRepository;

        /// <summary>Ruft die Lizenzstatus-Trägersynchronisierung ab.</summary>
        /// <value>Die Lizenzstatus-Trägersynchronisierung.</value>
        public ILicenseStatusTrackSynchronizer LicenseStatusTrackSynchronizer => _licenseStatusTrackSynchronizer;

        /// <summary>Gets the License formatter.</summary>
        public ILicenseFormatter LicenseFormatter => _licenseFormatter;

        /// <summary>Gets the LicenseArticle helper.</summary>
        public ILicenseArticleHelper LicenseArticleHelper => _licenseArticleHelper;

        /// <summary>Gets the License helper.</summary>
        public ILicenseHelper LicenseHelper => _licenseHelper;

        /// <summary>Gets the license transfer.</summary>
        public ILicenseTransfer LicenseTransfer => _licenseTransfer;
    }
}

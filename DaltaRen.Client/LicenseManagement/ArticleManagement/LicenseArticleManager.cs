/*
 * Keeps an in-memory catalogue of license articles that is read from an encrypted XML file,
 * refreshed from a DRM service, and searched by product code or article number. The constructor
 * starts a watcher on the file and then loads it. Each change to the file reloads the articles and
 * raises LicenseArticleRepositoryUpdated. SynchronizeLicenseArticlesAsync sends the stored
 * last-update time to the service. Only a successful, non-empty answer is written back to the
 * file, with watcher events suspended, and then replaces the in-memory lists. One static lock
 * guards both article lists and the product-name dictionary, and a small wrapper class exposes the
 * product code and transferability parsed from an article number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.IO.FileWatching;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Xml;

namespace DaltaRen.Client.LicenseManagement.ArticleManagement
{
    /// <summary>
    /// With both exports and the Shared creation policy, a container hands the same instance to
    /// users of either interface, so they all see the same lists.
    /// </summary>
    [Export(typeof(ILicenseArticleRepository))]
    [Export(typeof(ILicenseArticleManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseArticleManager : ILicenseArticleManager, ILicenseArticleRepository
    {
        private readonly IFile file;
        private readonly IDrmPathProvider pathProvider;
        private readonly IDrmLicenseService service;
        private readonly IFileEncryptor fileEncryptor;
        private readonly IXmlSerializer drmSerializer;
        private readonly ILicenseArticleCreator licenseArticleCreator;
        /// <summary>
        /// The lock is static, so every instance shares it, not just this one.
        /// </summary>
        private readonly static object _lock = new object();

        private readonly ILogger logger;
        private readonly IDrmFileLocker locker;
        /// <summary>
        /// Holds every article loaded from the file plus any that FindLicenseArticle creates on
        /// demand for unknown article numbers.
        /// </summary>
        private readonly List<ILicenseArticle> licenseArticles;
        /// <summary>
        /// Holds only the articles built from file or service entries; FindLicenseArticles checks
        /// this list first.
        /// </summary>
        private readonly List<ILicenseArticle> deviceSpecificLicenseArticles;
        /// <summary>
        /// Maps each product code to the product names of the first catalogue entry with that code;
        /// FindLicenseArticle uses it to fill descriptions for articles it builds on demand.
        /// </summary>
        private readonly Dictionary<short, Shared.Infrastructure.ServiceContract.CultureSpecificString[]> productCodeProductNameDistionar;

        private readonly IFileChangeWatcher watcher;

        [ImportingConstructor]
        public LicenseArticleManager(ILoggerFactory loggerFactory,
            IFile file,
            IDrmPathProvider pathProvider,
            IDrmLicenseService service,
            IFileEncryptor fileEncryptor,
            IXmlSerializer drmSerializer,
            ILicenseArticleCreator licenseArticleCreator,
            IDrmFileLocker locker,
            IFileChangeWatcherFactory fileChangeWatcherFactory)
        {
            this.file = file;
            this.pathProvider = pathProvider;
            this.service = service;
            this.fileEncryptor = fileEncryptor;
            this.drmSerializer = drmSerializer;
            this.licenseArticleCreator = licenseArticleCreator;
            logger = loggerFactory.GetLogger(typeof(LicenseArticleManager));
            this.locker = locker;
            licenseArticles = new List<ILicenseArticle>();
            deviceSpecificLicenseArticles = new List<ILicenseArticle>();
            productCodeProductNameDistionar = new Dictionary<short, Shared.Infrastructure.ServiceContract.CultureSpecificString[]>();

            // The watcher is created before the first load, so the handler below is in place by
            // the time the file has been read once.
            watcher = fileChangeWatcherFactory.WatchFile(pathProvider.LicenseArticleRepositoryFullFileName);
            // SaveDrmLicenseArticlesFile suspends these events, so writes made by this class do
            // not reload the data a second time or raise the update event.
            watcher.FileChanged += (sender, eventArgs) =>
            {
                ReloadLicenseArticles();
                EventHelper.RaiseEvent(this, LicenseArticleRepositoryUpdated, null);
            };

            LoadLicenseArticlesFromFile();
        }

        public event EventHandler LicenseArticleRepositoryUpdated;
        public IReadOnlyCollection<ILicenseArticle> AllLicenseArticles
        {
            get
            {
                lock (_lock)
                {
                    // The read-only wrapper views the live list, so its contents change when a
                    // reload clears the list or when FindLicenseArticle adds to it.
                    return licenseArticles.AsReadOnly();
                }
            }
        }

        public async Task<DrmServiceSynchronizationResult> SynchronizeLicenseArticlesAsync()
        {
            logger.Debug("SynchronizeLicenseArticlesAsync");

            try
            {
                // The service gets the timestamp stored in the file, or DateTime.MinValue when the
                // file gives none.
                var catalogueRequest = new Shared.Infrastructure.ServiceContract.GetLicenseArticleCatalogueRequest
                {
                    LastUpdateDateTime = GetLastLicenseArticleUpdateDateTime()
                };
                var getLicenseArticleCatalogueResult = await service.GetLicenseArticlesAsync(catalogueRequest).ConfigureAwait(false);

                // A NoChanges code, an error code, or an Ok result with no data all end here,
                // leaving the file and the lists unchanged.
                if (!IsResultComplete(getLicenseArticleCatalogueResult))
                {
                    return new DrmServiceSynchronizationResult(false);
                }

                var drmLicenseArticle = new DrmLicenseArticle
                {
                    LastUpdateDateTime = getLicenseArticleCatalogueResult.LastUpdateTime,
                    ArticleEntries = getLicenseArticleCatalogueResult.Data.ToList()
                };
                // The file lock is held across both the write and the in-memory replacement, so
                // other holders of this lock see both steps done together.
                using (await locker.LockLicenseArticleFileAsync().ConfigureAwait(false))
                {
                    // Save failures are logged inside SaveDrmLicenseArticlesFile and not rethrown,
                    // so the lists are still replaced even when the write fails.
                    SaveDrmLicenseArticlesFile(drmLicenseArticle);
                    SetLicenseArticles(drmLicenseArticle);
                }

                return new DrmServiceSynchronizationResult(true);
            }
            catch (Exception e)
            {
                // Any exception, including one from the service call, is turned into an
                // unsuccessful result instead of being thrown to the caller.
                logger.Warn("SynchronizeLicenseArticles exception.", e);
                return new DrmServiceSynchronizationResult(false);
            }
            finally
            {
                logger.Debug("SynchronizeLicenseArticlesAsync finished");
            }
        }

        public ILicenseArticle[] FindLicenseArticles(short productCode)
        {
            lock (_lock)
            {
                // Catalogue articles win; only if none match does the full list get searched. That
                // list can include an article FindLicenseArticle made on demand for a product code
                // that has no catalogue entries.
                var foundLicenseArticles = deviceSpecificLicenseArticles.Where(f => f.ProductCode == productCode).ToArray();
                return foundLicenseArticles.Any() ? foundLicenseArticles : licenseArticles.Where(f => f.ProductCode == productCode).ToArray();
            }
        }

        public ILicenseArticle FindLicenseArticle(string articleNumber)
        {
            lock (_lock)
            {
                // Matching goes through LicenseArticleHelper.IsTheSameArticleNumber rather than
                // plain string equality.
                var searchedLicenseArticle = licenseArticles.FirstOrDefault(f => LicenseArticleHelper.IsTheSameArticleNumber(f.ArticleNumber, articleNumber));

                if (searchedLicenseArticle != null)
                {
                    return searchedLicenseArticle;
                }

                // An unknown article number gets a new article, which is cached in licenseArticles
                // only. Later lookups return the same instance until the next reload clears it.
                var newLicenseArticle = licenseArticleCreator.FromArticleNumber(articleNumber);
                // Descriptions stay null when the article's product code has no entry in the
                // catalogue.
                newLicenseArticle.ProductDescriptions = productCodeProductNameDistionar.ContainsKey(newLicenseArticle.ProductCode) ? productCodeProductNameDistionar[newLicenseArticle.ProductCode] : null;
                licenseArticles.Add(newLicenseArticle);
                return newLicenseArticle;
            }
        }

        public void ReloadLicenseArticles()
        {
            LoadLicenseArticlesFromFile();
        }

        private void SetLicenseArticles(DrmLicenseArticle drmLicenseArticle)
        {
            // Null entries keep the current lists as they are, instead of emptying them.
            if (drmLicenseArticle.ArticleEntries == null)
            {
                return;
            }

            lock (_lock)
            {
                // All three collections are rebuilt from scratch, so articles created on demand
                // are dropped on every reload or sync.
                productCodeProductNameDistionar.Clear();
                deviceSpecificLicenseArticles.Clear();
                licenseArticles.Clear();

                foreach (var articleEntry in drmLicenseArticle.ArticleEntries)
                {
                    // For a product code that appears in several entries, only the first entry's
                    // names are kept; for example, two entries with code 5 keep the names of the
                    // first.
                    if (!productCodeProductNameDistionar.ContainsKey(articleEntry.ProductCode))
                    {
                        productCodeProductNameDistionar.Add(articleEntry.ProductCode, articleEntry.ProductMultiLanguages.ToArray());
                    }

                    var newLicenseArticle = licenseArticleCreator.FromArticleEntry(articleEntry);
                    // The same instance goes into both lists.
                    deviceSpecificLicenseArticles.Add(newLicenseArticle);
                    licenseArticles.Add(newLicenseArticle);
                }
            }
        }

        private DateTime GetLastLicenseArticleUpdateDateTime()
        {
            var drmLicenseArticle = ReadDrmLicenseArticlesFile();
            // A file that is missing, empty or unreadable still yields an object, so this always
            // returns a value rather than throwing.
            return drmLicenseArticle?.LastUpdateDateTime ?? DateTime.MinValue;
        }

        private void SaveDrmLicenseArticlesFile(DrmLicenseArticle drmLicenseArticle)
        {
            try
            {
                // Suspending the watcher keeps this write from starting the reload-and-notify
                // handler set up in the constructor.
                using (watcher.SuspendEvent())
                {
                    lock (_lock)
                    {
                        // Any old file is deleted before the encrypted content is written to the
                        // same path.
                        if (file.Exists(pathProvider.LicenseArticleRepositoryFullFileName))
                        {
                            file.Delete(pathProvider.LicenseArticleRepositoryFullFileName);
                        }

                        var serializedDrmLicenseArticle = drmSerializer.Serialize(drmLicenseArticle, Encoding.UTF8);
                        fileEncryptor.EncryptData(serializedDrmLicenseArticle, pathProvider.LicenseArticleRepositoryFullFileName);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so callers cannot tell whether the file was written.
                logger.Warn("SaveDrmArticleFile failed.", e);
            }
        }

        private bool IsResultComplete(Shared.Infrastructure.ServiceContract.GetLicenseArticleCatalogueResponse resultData)
        {
            // NoChanges is logged at info level and counts as incomplete, so the caller reports
            // the sync as not successful.
            if (resultData.ResultCode == Shared.Infrastructure.ServiceContract.OperationResultCode.NoChanges)
            {
                logger.Info("No new license articles to load.");
                return false;
            }

            if (resultData.ResultCode != Shared.Infrastructure.ServiceContract.OperationResultCode.Ok)
            {
                logger.WarnFormat("Result of GetLicenseArticles failed, error: {0}", resultData.ResultMessage);
                return false;
            }

            // An Ok result with null or empty data also counts as incomplete, so an empty
            // catalogue never overwrites the stored file.
            return resultData.Data != null && resultData.Data.Any();
        }

        private DrmLicenseArticle ReadDrmLicenseArticlesFile()
        {
            logger.DebugFormat("Start loading articles for devices from file {0}.", pathProvider.LicenseArticleRepositoryFullFileName);

            // A missing file, empty content and a decrypt or parse failure each return a fresh
            // DrmLicenseArticle instead of throwing, so the constructor and the watcher handler
            // keep running.
            if (!file.Exists(pathProvider.LicenseArticleRepositoryFullFileName))
            {
                logger.Warn("LicenseArticles.xml file is missing. Create a new licenseArticles object.");
                return new DrmLicenseArticle();
            }

            try
            {
                var content = fileEncryptor.DecryptData(pathProvider.LicenseArticleRepositoryFullFileName);

                if (!string.IsNullOrEmpty(content))
                {
                    return drmSerializer.Deserialize<DrmLicenseArticle>(content);
                }

                logger.WarnFormat($"Content of the LicenseArticles.xml is empty.");
                return new DrmLicenseArticle();
            }
            catch (Exception e)
            {
                logger.Warn("Loading articles for devices from file failed", e);
                return new DrmLicenseArticle();
            }
        }

        /// <summary>
        /// Used at construction and on file changes through ReloadLicenseArticles; unlike
        /// synchronization, it reads the file without taking the IDrmFileLocker lock.
        /// </summary>
        private void LoadLicenseArticlesFromFile()
        {
            var drmLicenseArticle = ReadDrmLicenseArticlesFile();
            SetLicenseArticles(drmLicenseArticle);
        }
    }

    /// <summary>
    /// Exposes the product code and the transferable flag of one article number through the shared
    /// LicenseArticleMetaData type.
    /// </summary>
    public class LicenseArticleMetadata
    {
        private readonly Shared.Infrastructure.License.LicenseArticleMetaData licenseArticleMetadata;

        public LicenseArticleMetadata(string articleNumber)
        {
            // The public constructor parses the article number right away with
            // LicenseArticleMetaData.Parse; the internal one wraps metadata that has already been
            // parsed.
            licenseArticleMetadata = Shared.Infrastructure.License.LicenseArticleMetaData.Parse(articleNumber);
        }

        internal LicenseArticleMetadata(Shared.Infrastructure.License.LicenseArticleMetaData licenseArticleMetadata)
        {
            this.licenseArticleMetadata = licenseArticleMetadata;
        }

        public short ProductCode => licenseArticleMetadata.ProductCode;

        public bool Transferable => licenseArticleMetadata.Transferable;
    }
}

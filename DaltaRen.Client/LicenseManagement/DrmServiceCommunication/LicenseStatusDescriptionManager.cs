/*
 * Keeps the license status table in memory, mirrored in an encrypted XML file, and turns status
 * codes into localized descriptions and values. The table is loaded from the file at construction.
 * It is reloaded whenever the file watcher reports a change, which then raises
 * StatusDescriptionUpdated. SynchronizeStatusDescriptionAsync fetches the table from the license
 * service and, only when it differs, writes the file under the DRM file lock and swaps the
 * in-memory list. Lookups read whatever list is current and give an empty string when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.IO.FileWatching;
using DaltaRen.Client.Resources;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Shared.Infrastructure.Extensions;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Xml;
using ILogger = DaltaRen.Contract.Logging.ILogger;
using ILoggerFactory = DaltaRen.Contract.Logging.ILoggerFactory;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseStatusDescriptionManager))]
    internal class LicenseStatusDescriptionManager: ILicenseStatusDescriptionManager
    {
        /// <summary>
        /// Selects whether a lookup reads an entry's Descriptions collection or its Values
        /// collection.
        /// </summary>
        private enum LicenseStatusDescriptionType
        {
            StatusDescription,
            StatusValue
        }

        /// <summary>
        /// Replaced as a whole by the constructor, the file-change handler and synchronization,
        /// never edited in place. None of these assigns null, so readers see an empty list at
        /// worst.
        /// </summary>
        private IList<LicenseStatusEntry> _licenseStatusEntries;

        private readonly ILogger _logger;

        private readonly IDrmPathProvider _drmPathProvider;
        private readonly IDrmLicenseService _drmLicenseService;
        private readonly System.IO.Abstractions.IFile _file;
        private readonly IFileEncryptor _fileEncryptor;
        private readonly IXmlSerializer _xmlSerializer;
        private readonly IDrmFileLocker _drmFileLocker;
        private readonly IFileChangeWatcher _fileChangeWatcher;

        [ImportingConstructor]
        public LicenseStatusDescriptionManager(ILoggerFactory loggerFactory,
            IDrmPathProvider drmPathProvider,
            IDrmLicenseService drmLicenseService,
            System.IO.Abstractions.IFile file,
            IFileEncryptor fileEncryptor,
            IXmlSerializer xmlSerializer,
            IDrmFileLocker drmFileLocker,
            IFileChangeWatcherFactory fileChangeWatcherFactory)
        {
            _logger = loggerFactory.GetLogger(typeof(LicenseStatusDescriptionManager));
            _drmPathProvider = drmPathProvider;
            _drmLicenseService = drmLicenseService;
            _file = file;
            _fileEncryptor = fileEncryptor;
            _xmlSerializer = xmlSerializer;

            // The watcher covers the same path that loading and saving use. Its event is suspended
            // while this class writes the file itself.
            _fileChangeWatcher = fileChangeWatcherFactory.WatchFile(_drmPathProvider.LicenseStatusDescriptionFullFileName);
            _fileChangeWatcher.FileChanged += LicenseStatusDescriptionFileChanged;

            _drmFileLocker = drmFileLocker;

            // A missing, empty or unreadable file leaves the manager with an empty table rather
            // than failing construction.
            _licenseStatusEntries = LoadLicenseStatusEntriesFromFile();
        }

        public event EventHandler StatusDescriptionUpdated;

        public IList<LicenseStatusEntry> LicenseStatusEntries => _licenseStatusEntries;

        private void SetLicenseStatusEntries(IList<LicenseStatusEntry> entries)
        {
            _licenseStatusEntries = entries;
        }

        public string GetStatusDescription(byte code)
        {
            // Uses the calling thread's UI culture, not its formatting culture.
            return GetStatusDescription(code, Thread.CurrentThread.CurrentUICulture);
        }

        public string GetStatusDescription(byte code, CultureInfo cultureInfo)
        {
            return GetLicenseStatusEntry(entry => entry.Code == code, LicenseStatusDescriptionType.StatusDescription, cultureInfo);
        }

        public string GetStatusValue(byte code, DateTime expirationDate)
        {
            return GetStatusValue(code, expirationDate, Thread.CurrentThread.CurrentUICulture);
        }

        public string GetStatusValue(byte code, DateTime expirationDate, CultureInfo cultureInfo)
        {
            // The raw value text for the code is looked up first, then possibly combined with the
            // expiration date.
            return GetStatusValueByFormatting(code, GetLicenseStatusEntry(entry => entry.Code == code, LicenseStatusDescriptionType.StatusValue, cultureInfo), expirationDate, cultureInfo);
        }

        public async Task<DrmServiceSynchronizationResult> SynchronizeStatusDescriptionAsync()
        {
            _logger.Debug("Synchronize license status description call started");
            try
            {
                var response = await _drmLicenseService.GetLicenseStatusDescriptionAsync().ConfigureAwait(false);
                // Any non-zero result code counts as failure and leaves both the file and the
                // in-memory list untouched.
                if (response.ResultCode != 0)
                {
                    _logger.WarnFormat("Getting license status description was not successful. {0}", response.ResultMessage);
                    return new DrmServiceSynchronizationResult(false);
                }

                if (response.Data == null)
                {
                    return new DrmServiceSynchronizationResult(false);
                }

                // Both sides are ordered by Code before SequenceEqual, so a reordered but
                // otherwise equal table is not rewritten. Element comparison uses whatever
                // equality LicenseStatusEntry defines.
                if (response.Data.OrderBy(e => e.Code).SequenceEqual(LicenseStatusEntries.OrderBy(e => e.Code)))
                {
                    return new DrmServiceSynchronizationResult(false); 
                }

                // The DRM file lock is held across both the file write and the list swap, so other
                // code using that lock sees them change together.
                using (await _drmFileLocker.LockLicenseStatusFileAsync().ConfigureAwait(false))
                {
                    SaveLicenseStatusEntriesToFile(response.Data.ToList());
                    // The list has to be set here because the save suspends the watcher's event,
                    // so no reload follows. StatusDescriptionUpdated is not raised on this path.
                    SetLicenseStatusEntries(response.Data.ToList());
                }

                return new DrmServiceSynchronizationResult(true);
            }
            catch (Exception exception)
            {
                _logger.Warn("Error occurred during license status description synchronization.", exception);
                return new DrmServiceSynchronizationResult(false);
            }
            finally
            {
                _logger.Debug("Synchronize license status description call ended");
            }
        }

        private static string GetStatusValueByFormatting(byte code, string formattingTemplate, DateTime expirationDate, CultureInfo cultureInfo)
        {
            if (!string.IsNullOrEmpty(formattingTemplate))
            {
                // Only codes 4 and 5 get a date, and only when one is given; DateTime.MinValue
                // means no date. Example: code 4 with template T fills the localized
                // StatusValueDescriptionFormat with T as argument 0 and the local date in
                // ClientConstants.DateFormat as argument 1. Code 3 returns T unchanged.
                if ((code == 4 || code == 5) && expirationDate != DateTime.MinValue)
                {
                    var codeDescriptionFormat = LocalizationResourcesHelper
                        .GetLocalizedText(nameof(Texts.StatusValueDescriptionFormat), cultureInfo);
                    // ToLocalTime treats an Unspecified kind as UTC, so the date is converted as
                    // if it were UTC unless marked local.
                    return string.Format(codeDescriptionFormat, formattingTemplate, expirationDate.ToLocalTime()
                        .ToString(ClientConstants.DateFormat));
                }
            }

            // A null or empty template is returned as is, so a failed lookup still yields the
            // empty string from GetLicenseStatusEntry.
            return formattingTemplate;
        }

        /// <summary>
        /// Reloads the whole file rather than applying a difference, then notifies subscribers of
        /// StatusDescriptionUpdated.
        /// </summary>
        private void LicenseStatusDescriptionFileChanged(object sender, EventArgs e)
        {
            SetLicenseStatusEntries(LoadLicenseStatusEntriesFromFile());
            EventHelper.RaiseEvent(this, StatusDescriptionUpdated, null);
        }

        /// <summary>
        /// Every failure returns the empty list instead of null or throwing. This covers a missing
        /// file, empty decrypted content, a null deserialization result, or any exception while
        /// decrypting or parsing.
        /// </summary>
        private IList<LicenseStatusEntry> LoadLicenseStatusEntriesFromFile()
        {
            var result = new List<LicenseStatusEntry>();

            _logger.DebugFormat("Loading license status description file: {0}", _drmPathProvider.LicenseStatusDescriptionFullFileName);
            if (!_file.Exists(_drmPathProvider.LicenseStatusDescriptionFullFileName))
            {
                _logger.Warn("License status description file could not be found.");
                return result;
            }

            try
            {
                var content = _fileEncryptor.DecryptData(_drmPathProvider.LicenseStatusDescriptionFullFileName);

                if (string.IsNullOrEmpty(content))
                {
                    _logger.WarnFormat("License status description file content empty");
                    return result;
                }

                return _xmlSerializer
                    .Deserialize<List<LicenseStatusEntry>>(content) ?? result;
            }
            catch (Exception exception)
            {
                _logger.Warn("Error while loading license status description.", exception);
                return result;
            }
        }


        /// <summary>
        /// Returns the chosen culture text of the first entry matching the condition, so with
        /// duplicate codes only the earliest in list order counts. A missing entry, missing culture
        /// text or unknown type gives an empty string.
        /// </summary>
        private string GetLicenseStatusEntry(Func<LicenseStatusEntry, bool> condition, LicenseStatusDescriptionType statusDescriptionType, CultureInfo cultureInfo)
        {
            var entry = LicenseStatusEntries?.FirstOrDefault(condition);
            if (entry == null)
            {
                return string.Empty;
            }

            CultureSpecificString licenseStatusDescription;
            switch (statusDescriptionType)
            {
                case LicenseStatusDescriptionType.StatusDescription:
                    // GetByCultureOrDefault decides the fallback when the requested culture is
                    // absent; a null result is handled below.
                    licenseStatusDescription = entry.Descriptions.GetByCultureOrDefault(cultureInfo);
                    break;
                case LicenseStatusDescriptionType.StatusValue:
                    licenseStatusDescription = entry.Values.GetByCultureOrDefault(cultureInfo);
                    break;
                default:
                    return string.Empty;
            }

            return licenseStatusDescription != null ? licenseStatusDescription.Value : string.Empty;
        }

        private void SaveLicenseStatusEntriesToFile(List<LicenseStatusEntry> newEntries)
        {
            try
            {
                // Suspending the watcher's event keeps this write from triggering a reload and
                // StatusDescriptionUpdated; the caller sets the in-memory list itself.
                using (_fileChangeWatcher.SuspendEvent())
                {
                    if (_file.Exists(_drmPathProvider.LicenseStatusDescriptionFullFileName))
                    {
                        // The old file is deleted before the new encrypted content is written, so
                        // between these two steps the file does not exist.
                        _file.Delete(_drmPathProvider.LicenseStatusDescriptionFullFileName);
                    }

                    var xmlContent = _xmlSerializer.Serialize(newEntries, Encoding.UTF8);
                    _fileEncryptor.EncryptData(xmlContent, _drmPathProvider.LicenseStatusDescriptionFullFileName);
                }
            }
            catch (Exception exception)
            {
                // Save errors are only logged and not rethrown, so the caller goes on to replace
                // the in-memory list either way.
                _logger.Warn("Error while saving license status description.", exception);
            }
        }
    }
}

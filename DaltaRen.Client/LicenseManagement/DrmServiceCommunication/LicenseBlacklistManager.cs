/*
 * Keeps a local encrypted copy of the blocked-license list and answers whether a given key is
 * blocked. On construction it decrypts and deserializes the stored file, then builds a dictionary
 * keyed by license hash and a read-only snapshot list from it. SynchronizeLicenseBlacklistAsync
 * asks the DRM service for entries changed since the stored last-update time. Under the blacklist
 * file lock it reloads the file, merges in new hashes, refreshes the snapshot and writes the file
 * back, then raises BlackListSynchronized. Read, write and service failures are logged and
 * swallowed rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.ErrorHandler;
using DaltaRen.Shared.Infrastructure.LicenseCrypto;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Xml;
using static System.FormattableString;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// MEF hands out one shared instance, so the dictionary, snapshot and watermark are common to
    /// every importer.
    /// </summary>
    [Export(typeof(ILicenseBlacklistManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseBlacklistManager : ILicenseBlacklistManager
    {
        private readonly ILogger logger;
        private readonly IDrmPathProvider drmPathProvider;
        private readonly IDrmLicenseService drmLicenseService;
        private readonly System.IO.Abstractions.IFile fileAbstraction;
        private readonly IFileEncryptor fileEncryptor;
        private readonly IXmlSerializer xmlSerializer = null;
        private readonly ILicenseCryptoHelper licenseCryptoHelper;
        private readonly IDrmFileLocker drmFileLocker;

        /// <summary>
        /// The persisted model; its LastUpdateDateTime is sent to the service as the watermark for
        /// incremental synchronization.
        /// </summary>
        private DrmLicenseBlacklist licenseBlacklist;


        private event EventHandler<BlackListSynchronizedEventArgs> blackListSynchronized;

        /// <summary>
        /// Keyed by license hash. InitLicenseBlacklist replaces this whole instance, and a
        /// synchronization then adds to the replacement.
        /// </summary>
        private Dictionary<string, BlockedLicenseInfo> blockedLicensesDictionary = new Dictionary<string, BlockedLicenseInfo>();

        /// <summary>
        /// Rebuilt from the dictionary values by UpdateBlockedLicenses after each load or merge.
        /// </summary>
        private IReadOnlyCollection<BlockedLicense> blockedLicenses;

        [ImportingConstructor]
        public LicenseBlacklistManager(ILoggerFactory loggerFactory, IDrmPathProvider drmPathProvider, IDrmLicenseService drmLicenseService, System.IO.Abstractions.IFile fileAbstraction, IFileEncryptor fileEncryptor, IXmlSerializer xmlSerializer, ILicenseCryptoHelper licenseCryptoHelper, IDrmFileLocker drmFileLocker)
        {
            this.logger = loggerFactory.GetLogger(typeof(LicenseBlacklistManager));
            this.drmPathProvider = drmPathProvider;
            this.drmLicenseService = drmLicenseService;
            this.fileAbstraction = fileAbstraction;
            this.fileEncryptor = fileEncryptor;
            this.xmlSerializer = xmlSerializer;
            this.licenseCryptoHelper = licenseCryptoHelper;
            this.drmFileLocker = drmFileLocker;
            // Loading here lets IsLicenseBlocked and BlockedLicenses answer from the stored file
            // before any synchronization has run.
            this.InitLicenseBlacklist();

        }

        /// <summary>
        /// Lock-free subscription: read the current delegate and combine it with the new handler.
        /// CompareExchange stores the result only if the field still holds what was read; otherwise
        /// the loop retries, so concurrent subscribers do not overwrite each other.
        /// </summary>
        public event EventHandler<BlackListSynchronizedEventArgs> BlackListSynchronized
        {
            add
            {
                EventHandler<BlackListSynchronizedEventArgs> handler;
                do
                {
                    handler = this.blackListSynchronized;
                }
                while ((object)System.Threading.Interlocked.CompareExchange<EventHandler<BlackListSynchronizedEventArgs>>(ref this.blackListSynchronized, (EventHandler<BlackListSynchronizedEventArgs>)Delegate.Combine(handler, value), handler) != (object)handler);

            }
            remove
            {
                EventHandler<BlackListSynchronizedEventArgs> handler;

                do
                {
                    handler = this.blackListSynchronized;
                }
                while ((object)System.Threading.Interlocked.CompareExchange<EventHandler<BlackListSynchronizedEventArgs>>(ref this.blackListSynchronized, (EventHandler<BlackListSynchronizedEventArgs>)Delegate.Remove(handler, value), handler) != (object)handler);
            }
        }

        public IReadOnlyCollection<BlockedLicense> BlockedLicenses
        {
            get
            {
                return blockedLicenses;
            }
        }

        private void SetBlockedLicenses(IReadOnlyCollection<BlockedLicense> value)
        {
            blockedLicenses = value;
        }

        /// <summary>
        /// Only hashes are stored, so the key is hashed first and the hash is looked up in the
        /// dictionary.
        /// </summary>
        public bool IsLicenseBlocked(string licenseKey)
        {
            string licenseKeyHash = licenseCryptoHelper.GetLicenseKeyHash(licenseKey);
            return blockedLicensesDictionary.ContainsKey(licenseKeyHash);
        }

        public async Task SynchronizeLicenseBlacklistAsync()
        {
            logger.Debug(Invariant($"black list json synchoronize begin"));
            try
            {
                GetBlockedLicensesRequest getBlockedLicensesRequest = new GetBlockedLicensesRequest();
                // On a first run, or after an unreadable file, this is DateTime.MinValue, which
                // asks for entries since the earliest possible time.
                getBlockedLicensesRequest.LastUpdateDateTime = licenseBlacklist.LastUpdateDateTime;
                GetBlockedLicensesResponse getBlockedLicensesResponse = await drmLicenseService.GetLicenseBlacklistAsync(getBlockedLicensesRequest).ConfigureAwait(false);

                // A non-zero result code leaves the local list and watermark untouched and raises
                // no event.
                if (getBlockedLicensesResponse.ResultCode != 0)
                {
                    logger.WarnFormat("Failure on call of json synchronization, error message: [{0}]", getBlockedLicensesResponse.ResultMessage);
                    return;
                }

                // With no entries nothing is merged, the watermark is not advanced and no event is
                // raised.
                if (getBlockedLicensesResponse.Data == null || getBlockedLicensesResponse.Data.ToList().Count == 0)
                {
                    logger.Info("blacklist json synchronization, zero respons");
                    return;
                }

                await HandleGetBlockedLicenseResponse(getBlockedLicensesResponse).ConfigureAwait(false);

                // The event carries only the entries from this response, not the merged full list.
                EventHelper.RaiseEvent(this, this.blackListSynchronized, new BlackListSynchronizedEventArgs(getBlockedLicensesResponse.Data.Select(GetBlockedLicenseFromInformation)));
            }
            catch (Exception ex)
            {
                // Service and merge exceptions end here, so callers of this method never see a
                // failure.
                logger.Warn("synchronize license blacklist error", ex);
            }
            finally
            {
                logger.Debug(Invariant($"black list json synchoronize end"));
            }
        }

        private async Task HandleGetBlockedLicenseResponse(GetBlockedLicensesResponse getBlockedLicensesResponse)
        {
            // The lock is held across reload, merge and save so they run as one step against the
            // file.
            using (await this.drmFileLocker.LockLicenseBlacklistFileAsync().ConfigureAwait(false))
            {
                // Reloading inside the lock makes the merge start from the latest saved file
                // rather than from the in-memory copy.
                this.InitLicenseBlacklist();
                foreach (BlockedLicenseInfo blockedLicense in getBlockedLicensesResponse.Data)
                {
                    // For a hash that is already present, the existing entry is kept; for example,
                    // a stored hash keeps its old BlockedDateTime.
                    if (!this.blockedLicensesDictionary.ContainsKey(blockedLicense.LicenseHash))
                    {
                        this.blockedLicensesDictionary.Add(blockedLicense.LicenseHash, blockedLicense);
                    }
                }

                // The response's LastUpdateTime becomes the watermark for the next request.
                licenseBlacklist.LastUpdateDateTime = getBlockedLicensesResponse.LastUpdateTime;
                licenseBlacklist.BlockedLicenses = blockedLicensesDictionary.Values.ToList();

                UpdateBlockedLicenses();

                // SaveLicenseBlacklist logs failures rather than throwing. If it fails, memory
                // keeps the merged entries, but the next reload from disk will not contain them.
                SaveLicenseBlacklist(licenseBlacklist);
            }

            logger.DebugFormat(Invariant($"json synchronization, {getBlockedLicensesResponse.Data.Count()} records"));
        }

        /// <summary>
        /// Projects the service entry to the public model by copying hash, serial number and
        /// blocked time.
        /// </summary>
        private BlockedLicense GetBlockedLicenseFromInformation(BlockedLicenseInfo blockedLicenseInformation)
        {
            return new BlockedLicense()
            {
                LicenseHash = blockedLicenseInformation.LicenseHash,
                SerialNumber = blockedLicenseInformation.SerialNumber,
                BlockedDateTime = blockedLicenseInformation.BlockedDateTime,
            };
        }

        private void InitLicenseBlacklist()
        {
            licenseBlacklist = GetLicenseBlacklist();
            // Grouping by hash and keeping the first element collapses duplicate hashes in the
            // file. For example, two entries with hash H become one entry, the one that came
            // first.
            this.blockedLicensesDictionary = licenseBlacklist.BlockedLicenses
                .GroupBy(ce=> ce.LicenseHash)
                .ToDictionary(kvk=> kvk.Key, kvpValue => kvpValue.First());

            UpdateBlockedLicenses();
        }

        private void UpdateBlockedLicenses()
        {
            SetBlockedLicenses(blockedLicensesDictionary.Values.Select(GetBlockedLicenseFromInformation).ToList());
        }

        /// <summary>
        /// Returns an empty list with DateTime.MinValue when the file is missing. The same default
        /// is returned when decryption or deserialization throws, because localBlacklist is only
        /// replaced on success.
        /// </summary>
        private DrmLicenseBlacklist GetLicenseBlacklist()
        {
            string jsonLicenseBlackListDecrypted = String.Empty;
            DrmLicenseBlacklist localBlacklist = new DrmLicenseBlacklist()
            {
                BlockedLicenses = new List<BlockedLicenseInfo>(),
                LastUpdateDateTime = DateTime.MinValue
            };
            this.logger.DebugFormat("read file {0}", this.drmPathProvider.LicenseBlacklistFullFileName);

            if (!this.fileAbstraction.Exists(this.drmPathProvider.LicenseBlacklistFullFileName))
            {
                this.logger.Debug("license blacklist not found, empty list will be returned");
                return localBlacklist;
            }

            try
            {
                jsonLicenseBlackListDecrypted = fileEncryptor.DecryptData(drmPathProvider.LicenseBlacklistFullFileName);
                localBlacklist = this.xmlSerializer.Deserialize<DrmLicenseBlacklist>(jsonLicenseBlackListDecrypted);
            }
            catch (Exception ex)
            {
                this.logger.Warn("license blacklist deserialize failed", ex);
            }

            return localBlacklist;
        }

        /// <summary>
        /// Removes the existing file before writing the serialized, encrypted text. If
        /// serialization or encryption then throws, no file remains, and the next load starts from
        /// an empty list.
        /// </summary>
        private void SaveLicenseBlacklist(DrmLicenseBlacklist drmLicenseBlacklist)
        {
            string jsonLicenseBlackList = null;
            try
            {
                if (this.fileAbstraction.Exists(this.drmPathProvider.LicenseBlacklistFullFileName))
                {
                    this.fileAbstraction.Delete(this.drmPathProvider.LicenseBlacklistFullFileName);
                }

                jsonLicenseBlackList = this.xmlSerializer.Serialize(drmLicenseBlacklist, System.Text.Encoding.UTF8);
                this.fileEncryptor.EncryptData(jsonLicenseBlackList, this.drmPathProvider.LicenseBlacklistFullFileName);
            }
            catch (Exception ex)
            {
                this.logger.Warn("license blacklist serialize failed", ex);
            }
        }
    }
}

/*
 * Connects one device's communication object with the license model. It reads the licensing data
 * the device reports, decrypts the license files using the hardware id of each storage, and builds
 * a PhysicalDeviceLicensingInfo summary. On the way back it encrypts licenses for writing, and it
 * matches licenses to device-side keys for removal. InitializeCommunicationObjectAsync must run
 * first, because every other public operation uses the communication object it creates.
 * UpdateDeviceInfoFromDeviceAsync then clears and refills the per-device caches that writing and
 * removal depend on, so after a completed refresh they hold only what that read returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.Device.Synchronization;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Client.Contract.Resources;

namespace DaltaRen.Client.Device.Communication
{
    internal class DeviceOperationWrapper : IDeviceOperationWrapper
    {
        #region Private Fields

        /// <summary>
        /// Rebuilt by every UpdateDeviceInfoFromDeviceAsync and null until the first refresh
        /// completes.
        /// </summary>
        private PhysicalDeviceLicensingInfo deviceLicensingInfo;
        /// <summary>
        /// Holds the hardware id of each storage as trimmed text from DrmEncodingProvider. Its keys
        /// also decide which storages are reported as supported.
        /// </summary>
        private readonly Dictionary<StorageLocation, string> hardwareIds;
        /// <summary>
        /// Holds the raw hardware id of each storage. It is the key material both for decrypting
        /// device license files and for encrypting licenses to write.
        /// </summary>
        private readonly Dictionary<StorageLocation, byte[]> hardwareIdBytes;
        /// <summary>
        /// Decrypted licenses grouped by the storage they were read from. DeviceSideLicenses
        /// exposes this dictionary directly, so callers see the live lists.
        /// </summary>
        private readonly Dictionary<StorageLocation, List<ILicense>> deviceSideLicenses;
        /// <summary>
        /// Key fragments the device reports for its installed licenses. They map a full license key
        /// to the exact string the device expects when removing it.
        /// </summary>
        private readonly List<ShortenedLicenseKeyWithoutChecksumCharacters> shortenedLicenseKeys;
        private readonly Guid deviceId;
        private readonly IDeviceCommunicationFactory deviceCommunicationFactory;
        private readonly ILicenseRepository licenseRepository;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly IDeviceDataEncryptor deviceDataEncryptor;
        private readonly ILicenseStatusUpdater licenseStatusUpdater;
        /// <summary>
        /// Null until InitializeCommunicationObjectAsync completes.
        /// </summary>
        private IDeviceCommunication deviceCommunication;

        #endregion

        #region Constructor

        public DeviceOperationWrapper(Guid deviceId,
            IDeviceCommunicationFactory deviceCommunicationFactory,
            ILicenseRepository licenseRepository, ILicenseFormatter licenseFormatter,
            IDeviceDataEncryptor deviceDataEncryptor,
            ILicenseStatusUpdater licenseStatusUpdater)
        {
            this.deviceId = deviceId;
            this.deviceCommunicationFactory = deviceCommunicationFactory;
            this.licenseRepository = licenseRepository;
            this.licenseFormatter = licenseFormatter;
            this.deviceDataEncryptor = deviceDataEncryptor;
            this.licenseStatusUpdater = licenseStatusUpdater;

            hardwareIds = new Dictionary<StorageLocation, string>();
            hardwareIdBytes = new Dictionary<StorageLocation, byte[]>();
            deviceSideLicenses = new Dictionary<StorageLocation, List<ILicense>>();
            shortenedLicenseKeys = new List<ShortenedLicenseKeyWithoutChecksumCharacters>();
        }

        #endregion

        #region Public Methods/Properties

        public PhysicalDeviceLicensingInfo DeviceLicensingInfo => deviceLicensingInfo;

        private void InitializeDeviceLicensingInfo(PhysicalDeviceLicensingInfo deviceLicensingInfo)
        {
            this.deviceLicensingInfo = deviceLicensingInfo;
        }

        public IDictionary<StorageLocation, List<ILicense>> DeviceSideLicenses => deviceSideLicenses;

        public async Task InitializeCommunicationObjectAsync()
        {
            deviceCommunication = await deviceCommunicationFactory.CreateDeviceOperatorAsync(deviceId).ConfigureAwait(false);
        }

        public Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicense> licensesToRemove)
        {
            // GetFormattedLicensesToRemove is lazy, so the matching against shortenedLicenseKeys
            // happens when the communication object enumerates the sequence, not at this point.
            // Licenses with no matching device-side key are left out without any error.
            var formattedLicenseKeys = GetFormattedLicensesToRemove(licensesToRemove);
            return deviceCommunication.RemoveLicensesFromDeviceAsync(formattedLicenseKeys);
        }

        public async Task UpdateDeviceInfoFromDeviceAsync()
        {
            // Clearing first keeps storages or licenses that are no longer on the device from
            // lingering after an earlier read.
            hardwareIds.Clear();
            hardwareIdBytes.Clear();
            deviceSideLicenses.Clear();
            shortenedLicenseKeys.Clear();

            await deviceCommunication.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);

            // The order matters. Hardware id bytes must be loaded before license files can be
            // decrypted, and licenses must be loaded before InitializeDeviceLicensingInfo flattens
            // them into the summary.
            SaveHardwareIdsAndStorageInformationReceivedFromDevice();
            LoadLicensesFromDeviceData();
            LoadDeviceSideShortenedLicenseKeys();
            InitializeDeviceLicensingInfo();
        }

        public Task WriteLicensesToDeviceAsync(IEnumerable<ILicense> licensesToBeWritten, StorageLocation storageLocation)
        {
            // Each license key is normalized and then encrypted with the hardware id of the target
            // storage. If the device did not report that storage, StorageNotSupportedException is
            // thrown while ToList runs, before anything is sent.
            var licensesForDeviceCommunication = licensesToBeWritten.Select(
               license => new LicenseDataTransferObject(GetDeviceEncryptedData(license.LicenseKey, storageLocation),
                   licenseFormatter.StandardizeCustomerName(license.CustomerName), storageLocation, license)).ToList();

            return deviceCommunication.WriteLicensesToDeviceAsync(licensesForDeviceCommunication);
        }


        #endregion

        #region Private Methods

        private bool HasMemoryCardHardwareId()
        {
            return hardwareIds.ContainsKey(StorageLocation.MemoryCard);
        }

        /// <summary>
        /// True when the device storage holds at least one license and the memory card has either
        /// no entry or an empty list.
        /// </summary>
        private bool IsOnlyDevicePopulated()
        {
            return DeviceSideLicenses.ContainsKey(StorageLocation.Device) &&
                DeviceSideLicenses[StorageLocation.Device].Any() &&
                (!DeviceSideLicenses.ContainsKey(StorageLocation.MemoryCard) ||
                !DeviceSideLicenses[StorageLocation.MemoryCard].Any());
        }

        /// <summary>
        /// Requires a refresh to have filled hardwareIdBytes for this storage.
        /// </summary>
        private byte[] GetDeviceEncryptedData(string data, StorageLocation storageLocation)
        {
            if (!hardwareIdBytes.ContainsKey(storageLocation))
                throw new StorageNotSupportedException(DeviceLicensingInfo.DeviceId, storageLocation);

            var hardwareId = hardwareIdBytes[storageLocation];
            var formattedData = licenseFormatter.ReplaceAndDeleteSpecialCharacters(data);
            return deviceDataEncryptor.Encrypt(formattedData, hardwareId);
        }

        private IEnumerable<LicenseRemovalDataTransferObject> GetFormattedLicensesToRemove(IEnumerable<ILicense> licensesToRemove)
        {
            foreach (var removalLicense in licensesToRemove)
            {
                // The first device-side key whose prefix and suffix both fit the normalized
                // license key wins. The device's own original fragment, not the full key, is what
                // gets sent back.
                var normalizedKeyForRemoval = shortenedLicenseKeys.FirstOrDefault(key => key.Matches(removalLicense.LicenseKey));

                if (normalizedKeyForRemoval != null)
                    yield return new LicenseRemovalDataTransferObject(normalizedKeyForRemoval.Original, removalLicense);
            }
        }

        private void LoadDeviceSideShortenedLicenseKeys()
        {
            shortenedLicenseKeys.AddRange(deviceCommunication.DeviceLicensingInfo.ShortenedLicenseKeys.Select(shortKey => new ShortenedLicenseKeyWithoutChecksumCharacters(shortKey)));
        }

        private void InitializeDeviceLicensingInfo()
        {
            // Licenses flattens all storages into one read-only list. A missing hardware id
            // becomes an empty string rather than null.
            var deviceLicensingInfo = new PhysicalDeviceLicensingInfo(deviceId) {
                Licenses = deviceSideLicenses.SelectMany(storage => storage.Value).ToList().AsReadOnly(),
                DeviceHardwareId = hardwareIds.ContainsKey(StorageLocation.Device) ? hardwareIds[StorageLocation.Device] : string.Empty,
                MemoryCardHardwareId = hardwareIds.ContainsKey(StorageLocation.MemoryCard) ? hardwareIds[StorageLocation.MemoryCard] : string.Empty,
                MacAddress = deviceCommunication.DeviceLicensingInfo.MacAddress,
                IsInEvaluationMode = deviceCommunication.DeviceLicensingInfo.IsInEvaluationMode,
                RemainingEvaluationTime = deviceCommunication.DeviceLicensingInfo.RemainingEvaluationTime,
                SupportedStorageLocations = hardwareIds.Keys.ToList().AsReadOnly()
            };
            InitializeDeviceLicensingInfo(deviceLicensingInfo);

            // Device is chosen when no memory card hardware id was reported, or when only the
            // device storage holds licenses; otherwise the memory card is chosen. For example, a
            // card that is present with both storages empty gives MemoryCard. A card that is
            // present, with two device licenses and none on the card, gives Device.
            if (!HasMemoryCardHardwareId() || IsOnlyDevicePopulated())
            {
                DeviceLicensingInfo.CurrentStorage = StorageLocation.Device;
            }
            else
            {
                DeviceLicensingInfo.CurrentStorage = StorageLocation.MemoryCard;
            }
            DeviceLicensingInfo.DeviceHardwareId = hardwareIds.ContainsKey(StorageLocation.Device) ? hardwareIds[StorageLocation.Device] : string.Empty;
            DeviceLicensingInfo.MemoryCardHardwareId = hardwareIds.ContainsKey(StorageLocation.MemoryCard) ? hardwareIds[StorageLocation.MemoryCard] : string.Empty;
        }

        private void LoadLicensesFromDeviceData()
        {
            foreach (var encryptedFile in deviceCommunication.DeviceLicensingInfo.DeviceSideLicenses)
            {
                var decryptedLicenses = ConvertDynamicallyDecryptedLicenseData(encryptedFile);

                var storage = encryptedFile.StorageLocation;
                // When a storage appears in several encrypted files, their licenses are appended
                // to one list rather than replacing each other.
                if(deviceSideLicenses.ContainsKey(storage))
                    deviceSideLicenses[storage].AddRange(decryptedLicenses);
                else
                    deviceSideLicenses[storage] = decryptedLicenses.ToList();
            }
        }

        private IReadOnlyCollection<ILicense> ConvertDynamicallyDecryptedLicenseData(IEncryptedLicenseFileData encryptedLicenseFileData)
        {
            // A license file for a storage with no reported hardware id cannot be decrypted, so it
            // is raised as a reading error.
            if (!hardwareIdBytes.ContainsKey(encryptedLicenseFileData.StorageLocation))
                throw new LicenseInfoReadingException(deviceId, string.Format(Strings.InternalError_HardwareId_Not_Known, encryptedLicenseFileData.StorageLocation));

            var hardwareId = hardwareIdBytes[encryptedLicenseFileData.StorageLocation];
            IReadOnlyCollection<ILicense> licenses;
            // Both repository failures are rethrown as LicenseInfoReadingException carrying the
            // device id. The message tells an invalid license apart from corrupt data, and the
            // cause is kept as the inner exception.
            try
            {
                licenses = licenseRepository.FromEncryptedLicenseData(encryptedLicenseFileData.EncryptedLicenseDataFile, hardwareId);
            }
            catch (InvalidLicenseException licenseException)
            {
                throw new LicenseInfoReadingException(deviceId, Strings.InternalError_Reading_Device_License_Info, licenseException);
            }
            catch (InvalidLicenseDataException decryptionProblemCaught)
            {
                throw new LicenseInfoReadingException(deviceId, Strings.InternalError_Reading_Device_License_Info_Corrupt_Data, decryptionProblemCaught);
            }

            // Each license is tagged with this device, the text hardware id of its storage and the
            // device MAC address before it is given its device-side status.
            foreach (var license in licenses)
            {
                license.DeviceId = deviceId;
                license.HardwareId = hardwareIds[encryptedLicenseFileData.StorageLocation];
                license.MacAddress = deviceCommunication.DeviceLicensingInfo.MacAddress;
                licenseStatusUpdater.SetStatusForDeviceSideLicense(license);
            }
            return licenses;
        }

        private void SaveHardwareIdsAndStorageInformationReceivedFromDevice()
        {
            // If a storage appears twice, the later entry overwrites the earlier one in both
            // dictionaries.
            foreach (var ownStorage in deviceCommunication.DeviceLicensingInfo.SupportedStorageCollection)
            {
                hardwareIdBytes[ownStorage.Storage] = ownStorage.HardwareId;
                var encodedHardwareId = Cryptography.DrmEncodingProvider.BytesToString(ownStorage.HardwareId).Trim();
                hardwareIds[ownStorage.Storage] = encodedHardwareId;
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Stores a device-reported shortened key split on the separator into a normalized prefix
        /// and suffix, which are used to recognise the full key it came from.
        /// </summary>
        private sealed class ShortenedLicenseKeyWithoutChecksumCharacters
        {
            private readonly string original;
            private readonly string prefix;
            private readonly string suffix;
            private readonly string[] separators = { "SEPARATOR_PLACEHOLDER" };

            internal ShortenedLicenseKeyWithoutChecksumCharacters(string shortenedKey)
            {
                original = shortenedKey;
                // Empty parts are dropped, so a key with no separator yields only a prefix and an
                // empty suffix. An empty key yields both parts empty.
                var parts = shortenedKey.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                prefix = parts.Length >= 1 ? LicenseFormatter.ReplaceAndDeleteSpecialCharacters(parts[0]) : string.Empty;
                suffix = parts.Length >= 2 ? LicenseFormatter.ReplaceAndDeleteSpecialCharacters(parts[1]) : string.Empty;
            }

            internal string Original => original;

            private string Prefix => prefix;

            private string Suffix => suffix;

            internal bool Matches(string licenseKey)
            {
                // The incoming key is normalized with the same formatter as the prefix and suffix,
                // so both sides are compared in the same form.
                var normalizedKey = LicenseFormatter.ReplaceAndDeleteSpecialCharacters(licenseKey);
                // An empty prefix or suffix matches anything, because StartsWith and EndsWith with
                // an empty string are true. For example, prefix AB12 with suffix 9Z matches the
                // normalized key AB12CD349Z but not AB12CD3499.
                return normalizedKey.StartsWith(Prefix) && normalizedKey.EndsWith(Suffix);
            }
        }

        #endregion
    }
}

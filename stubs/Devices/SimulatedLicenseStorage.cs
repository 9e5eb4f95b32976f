// Stand-in for PLC devices and their licence storage, reached by the DRM client through IDeviceCommunicationFactory /
// IDeviceCommunication. Each device keeps its state in a folder <root>/<device id>/:
//   device.txt               "mac <address>" and one "storage <Device|MemoryCard> <hardware id>" line per storage;
//                            a new device gets one Device storage with a hardware id made from its id
//   <storage>/<key>.lic      the encrypted licence data the client wrote, named by the licence's shortened key
// Writing and removing licences changes these files; UpdateDeviceInfoFromDeviceAsync reads them again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;

namespace Stubs.Devices
{
    public class SimulatedDeviceFactory : IDeviceCommunicationFactory
    {
        private readonly string _root;

        public SimulatedDeviceFactory(string root)
        {
            _root = root;
        }

        public async Task<IDeviceCommunication> CreateDeviceOperatorAsync(Guid deviceId)
        {
            var device = new SimulatedDevice(Path.Combine(_root, deviceId.ToString()), deviceId);
            await device.UpdateDeviceInfoFromDeviceAsync().ConfigureAwait(false);
            return device;
        }
    }

    public class SimulatedDevice : IDeviceCommunication
    {
        private const int ShortenedKeyLength = 20;
        private readonly string _folder;
        private readonly Guid _deviceId;

        public SimulatedDevice(string folder, Guid deviceId)
        {
            _folder = folder;
            _deviceId = deviceId;
            if (!File.Exists(DeviceFile))
            {
                var id = deviceId.ToString("N").ToUpperInvariant();
                Directory.CreateDirectory(folder);
                File.WriteAllLines(DeviceFile, new[] { "mac 00:30:DE:" + id.Substring(0, 2) + ":" + id.Substring(2, 2) + ":" + id.Substring(4, 2), "storage Device HW" + id.Substring(0, 12) });
            }
        }

        public IRawDeviceLicensingInfo DeviceLicensingInfo { get; private set; }

        private string DeviceFile => Path.Combine(_folder, "device.txt");

        public Task UpdateDeviceInfoFromDeviceAsync()
        {
            var settings = File.ReadAllLines(DeviceFile).Select(line => line.Split(' ')).ToList();
            var storages = settings.Where(words => words[0] == "storage")
                .Select(words => new StorageInfo((StorageLocation)Enum.Parse(typeof(StorageLocation), words[1]), Encoding.ASCII.GetBytes(words[2])))
                .ToList();
            var licenseFiles = storages.SelectMany(storage => LicenseFiles(storage.Storage).Select(file => new { storage.Storage, File = file })).ToList();
            DeviceLicensingInfo = new Info
            {
                DeviceId = _deviceId,
                MacAddress = settings.First(words => words[0] == "mac")[1],
                SupportedStorageCollection = storages,
                DeviceSideLicenses = licenseFiles.Select(license => new EncryptedLicenseFile(File.ReadAllBytes(license.File), license.Storage)).ToList(),
                ShortenedLicenseKeys = licenseFiles.Select(license => Path.GetFileNameWithoutExtension(license.File)).ToList()
            };
            return Task.CompletedTask;
        }

        public Task WriteLicensesToDeviceAsync(IEnumerable<ILicenseData> licenseData)
        {
            foreach (var license in licenseData)
            {
                Directory.CreateDirectory(Path.Combine(_folder, license.StorageLocation.ToString()));
                File.WriteAllBytes(LicenseFile(license.StorageLocation, ShortenedKey(license.License.LicenseKey)), license.LicenseData);
            }
            return Task.CompletedTask;
        }

        public Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicenseRemovalData> licenseData)
        {
            foreach (var license in licenseData)
            {
                foreach (var storage in DeviceLicensingInfo.SupportedStorageCollection)
                {
                    File.Delete(LicenseFile(storage.Storage, license.ShortenedLicenseKey));
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The first characters of the licence key without separators, as the device shows it.</summary>
        private static string ShortenedKey(string licenseKey)
        {
            var key = new string(licenseKey.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            return key.Substring(0, Math.Min(ShortenedKeyLength, key.Length));
        }

        private IEnumerable<string> LicenseFiles(StorageLocation storage)
        {
            var folder = Path.Combine(_folder, storage.ToString());
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.lic").OrderBy(file => file) : Enumerable.Empty<string>();
        }

        private string LicenseFile(StorageLocation storage, string shortenedKey) => Path.Combine(_folder, storage.ToString(), shortenedKey + ".lic");

        private class Info : IRawDeviceLicensingInfo
        {
            public Guid DeviceId { get; set; }
            public IReadOnlyCollection<IEncryptedLicenseFileData> DeviceSideLicenses { get; set; }
            public IReadOnlyCollection<IRawStorageInfo> SupportedStorageCollection { get; set; }
            public IReadOnlyCollection<string> ShortenedLicenseKeys { get; set; }
            public string MacAddress { get; set; }
            public bool IsInEvaluationMode => false;
            public TimeSpan RemainingEvaluationTime => TimeSpan.Zero;
        }

        private class StorageInfo : IRawStorageInfo
        {
            public StorageInfo(StorageLocation storage, byte[] hardwareId)
            {
                Storage = storage;
                HardwareId = hardwareId;
            }

            public StorageLocation Storage { get; }
            public byte[] HardwareId { get; }
        }

        private class EncryptedLicenseFile : IEncryptedLicenseFileData
        {
            public EncryptedLicenseFile(byte[] data, StorageLocation storage)
            {
                EncryptedLicenseDataFile = data;
                StorageLocation = storage;
            }

            public byte[] EncryptedLicenseDataFile { get; }
            public StorageLocation StorageLocation { get; }
        }
    }
}

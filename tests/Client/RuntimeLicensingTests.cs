using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Misc;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.Cryptography.FNV1a;
using DaltaRen.Client.Device.Communication;
using DaltaRen.Client.Device.Synchronization;
using Example;
using Stubs.Devices;
using Xunit;

namespace Security.Tests.Client
{
    [Collection(DrmCollection.Name)]
    public class RuntimeLicensingTests
    {
        private const string Key = "RRRRR-11111-22222-33333-44444-55555-66666-77777";
        private const string OtherKey = "SSSSS-11111-22222-33333-44444-55555-66666-77777";
        private const string FlexibleRuntime = "0120210011001101000";

        private static DeviceDemands Device(Guid deviceId, string demands, params ILicense[] assigned) =>
            new DeviceDemands(new Settings(new[] { "--device", deviceId.ToString(), "--demands", demands }), assigned);

        [Fact]
        public async Task Free_runtime_licences_are_assigned_to_matching_demands_and_released_from_the_device_again()
        {
            using (var drm = new Drm())
            {
                var license = drm.License(Key, Drm.Runtime);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { license, drm.License(OtherKey, FlexibleRuntime) });
                var device = Device(Guid.NewGuid(), Drm.Runtime);
                var manager = drm.Client.RuntimeLicensingServices.AssignmentManager;

                await manager.AutoAssignAsync(device.LicenseDemands);

                Assert.Equal(Key, device.LicenseDemands.Single().LicensesAssignments.Single().LicenseKey);
                Assert.Equal(device.DeviceId, license.DeviceId);
                Assert.Equal(new[] { OtherKey }, drm.Client.LicenseManagementServices.LicenseRepository.GetFreeRuntimeLicenses().Select(free => free.LicenseKey));

                device.LicenseDemands.Single().LicensesAssignments.Single().LicenseStatus = LicenseStatus.InUse;
                await manager.ReleaseAsync(device);

                Assert.Equal((LicenseStatus.Unlocked, Guid.Empty), (license.Status, license.DeviceId));
                Assert.Empty(device.LicenseDemands.Single().LicensesAssignments);
            }
        }

        [Fact]
        public void A_licence_is_assignable_to_a_demand_of_its_product_type_and_class_only()
        {
            using (var drm = new Drm())
            {
                var runtime = drm.License(Key, Drm.Runtime);
                var flexible = drm.License(OtherKey, FlexibleRuntime);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { runtime, flexible });
                var demand = Device(Guid.NewGuid(), Drm.Runtime).LicenseDemands.Single();
                var validator = drm.Client.RuntimeLicensingServices.AssignmentValidator;

                Assert.True(validator.CanAssign(demand, runtime));
                Assert.False(validator.CanAssign(demand, flexible));
                Assert.False(validator.CanAssign(demand, drm.License("TTTTT-11111-22222-33333-44444-55555-66666-77777", Drm.Runtime)));
            }
        }

        [Fact]
        public void An_oem_licence_matches_only_a_demand_of_its_value_code()
        {
            using (var drm = new Drm())
            {
                var oem = drm.License(Key, "0120600010001101000");
                var otherValue = drm.License(OtherKey, "0120600020001101000");
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { oem, otherValue });
                var demand = Device(Guid.NewGuid(), "0120600010001101000").LicenseDemands.Single();

                Assert.True(drm.Client.RuntimeLicensingServices.AssignmentValidator.IsMatchingLicense(demand, oem));
                Assert.False(drm.Client.RuntimeLicensingServices.AssignmentValidator.IsMatchingLicense(demand, otherValue));
            }
        }

        [Fact]
        public async Task A_device_takes_at_most_ten_licences()
        {
            using (var drm = new Drm())
            {
                var license = drm.License(Key, Drm.Runtime);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { license });
                var assigned = Enumerable.Range(10, 10).Select(number => drm.License("AAA" + number + "-11111-22222-33333-44444-55555-66666-77777", Drm.Runtime)).ToArray();
                var demand = Device(Guid.NewGuid(), Drm.Runtime + ":11", assigned).LicenseDemands.Single();

                await Assert.ThrowsAsync<ExceedMaximumCountException>(() => drm.Client.RuntimeLicensingServices.AssignmentManager.ForceAssignAsync(demand, license));
            }
        }

        [Fact]
        public void The_data_converter_and_text_store_serve_only_an_authenticated_application()
        {
            using (var drm = new Drm())
            {
                var converter = drm.Get<I1>();
                var store = drm.Get<I2>();
                var file = Path.Combine(drm.Folder, "store.dat");

                Assert.Equal(new[] { "licence record" }, converter._1(converter._2("licence record", "device key"), "device key"));
                store._3(file, "stored text");
                Assert.Equal("stored text", store._1(file));
                Assert.NotEqual("stored text", File.ReadAllText(file));
            }

            using (var drm = new Drm("--application-id", Guid.NewGuid().ToString()))
            {
                Assert.Throws<NotImplementedException>(() => drm.Get<I1>()._2("licence record", "device key"));
            }
        }

        [Fact]
        public void Assignments_of_keys_the_core_refuses_leave_the_demand_missing()
        {
            using (var drm = new Drm())
            {
                var license = drm.License(Key, Drm.Runtime);
                var device = Device(Guid.NewGuid(), Drm.Runtime + ":2", license);

                drm.Client.RuntimeLicensingServices.DeviceLicensingCalculator.CalculateAssignmentSummary(device.LicenseDemands);

                Assert.Equal((0, 2), (device.LicenseDemands.Single().Assigned, device.LicenseDemands.Single().Missing));
            }
        }

        [Fact]
        public async Task A_licence_is_written_to_the_device_encrypted_with_its_storage_key_and_fails_the_check_when_read_back()
        {
            using (var drm = new Drm())
            {
                var license = drm.License(Key, Drm.Runtime);
                drm.Get<ILicenseRepositoryExtended>().AddLicenses(new[] { license });
                var deviceId = Guid.NewGuid();
                var device = await new SimulatedDeviceFactory(Path.Combine(drm.Folder, "devices")).CreateDeviceOperatorAsync(deviceId);

                var result = (await drm.Client.RuntimeLicensingServices.DeviceSynchronization.SynchronizeAsync(new[] { new DeviceAdjustment(deviceId, new[] { license }, "Device") })).DeviceSynchronizationResults.Single();

                await device.UpdateDeviceInfoFromDeviceAsync();
                var written = device.DeviceLicensingInfo.DeviceSideLicenses.Single().EncryptedLicenseDataFile;
                var storageKey = device.DeviceLicensingInfo.SupportedStorageCollection.Single().HardwareId;
                Assert.Equal(Key, drm.Get<IDeviceDataEncryptor>().Decrypt(written, storageKey).Single().LicenseKey);
                Assert.IsType<LicenseInfoReadingException>(result.DeviceCommunicationException);
            }
        }

        [Fact]
        public void The_device_key_is_the_fnv1a_256_hash_of_the_storage_key()
        {
            var hash = new FNV1a256();
            var offsetBasis = Number(hash.ComputeHash(new byte[0]));
            var storageKey = Encoding.ASCII.GetBytes("storage key");
            var expected = storageKey.Aggregate(offsetBasis, (value, next) => (value ^ next) * (BigInteger.Pow(2, 168) + 0x163) % BigInteger.Pow(2, 256));

            Assert.Equal(expected, Number(hash.ComputeHash(storageKey)));
        }

        private static BigInteger Number(byte[] bigEndian) => new BigInteger(bigEndian.Reverse().Concat(new byte[1]).ToArray());

        [Fact]
        public void The_device_synchronization_finds_a_key_the_device_formats_otherwise()
        {
            var comparer = (IEqualityComparer<ILicense>)typeof(UploadDownloadManager).GetNestedType("LicenseComparer", BindingFlags.NonPublic)
                .GetMethod("CreateInstance", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var onDevice = new LicenseModel(Key.Replace("-", "").ToLowerInvariant());

            Assert.Single(new ILicense[] { onDevice }.Intersect(new[] { new LicenseModel(Key) }, comparer));
        }

        [Fact]
        public void The_order_list_has_a_row_per_missing_demand_and_optional_ones_count_nothing()
        {
            using (var drm = new Drm())
            {
                var file = new MemoryStream();

                drm.Client.RuntimeLicensingServices.OrderListCreator.CreateOrderList(new[] { Device(Guid.NewGuid(), Drm.Runtime + ":2," + FlexibleRuntime + ":flexible:optional") }, System.Globalization.CultureInfo.GetCultureInfo("en"), file);

                var sheet = new StreamReader(new ZipArchive(new MemoryStream(file.ToArray())).GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                Assert.Equal(3, sheet.Split(new[] { "<x:row>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains(Drm.Runtime + "</x:t></x:is></x:c><x:c t=\"inlineStr\"><x:is><x:t></x:t></x:is></x:c><x:c t=\"n\"><x:v>2</x:v>", sheet);
                Assert.Contains(FlexibleRuntime + "</x:t></x:is></x:c><x:c t=\"inlineStr\"><x:is><x:t></x:t></x:is></x:c><x:c t=\"n\"><x:v>0</x:v></x:c><x:c t=\"inlineStr\"><x:is><x:t>Optional", sheet);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DaltaRen.Client;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.LicenseManagement;

namespace Example
{
    /// <summary>
    /// The runtime licensing commands, on the device --device GUID (--device-name, --device-type) of the simulated devices
    /// and its licence demands --demands ARTICLE[:flexible][:COUNT][:optional],...; licences by --keys KEY,...
    /// </summary>
    public static class RuntimeCommands
    {
        public static bool Run(string command, Settings settings)
        {
            switch (command)
            {
                case "assign": Start(settings, (client, device) => Print(client.RuntimeLicensingServices.AssignmentManager.AutoAssignAsync(device.LicenseDemands).GetAwaiter().GetResult().Select(result => result.Demand))); return true;
                case "unassign": Start(settings, (client, device) => Print(device.LicenseDemands.Select(demand => client.RuntimeLicensingServices.AssignmentManager.UnassignAsync(demand, demand.LicensesAssignments.ToList()).GetAwaiter().GetResult().Demand))); return true;
                case "release": Start(settings, (client, device) => Print(client.RuntimeLicensingServices.AssignmentManager.ReleaseAsync(device).GetAwaiter().GetResult().DemandLicenseUnassignResults.Select(result => result.Demand))); return true;
                case "validate": Start(settings, (client, device) => Print(device.LicenseDemands.SelectMany(demand => Licenses(client, settings).Select(license => string.Format("{0} for {1}: can assign {2}", license.LicenseKey, demand.RequiredArticleNumber, client.RuntimeLicensingServices.AssignmentValidator.CanAssign(demand, license)))))); return true;
                case "device-state": Start(settings, (client, device) => { client.RuntimeLicensingServices.DeviceLicensingCalculator.CalculateAssignmentSummary(device.LicenseDemands); Print(device.LicenseDemands); }); return true;
                case "device-sync": Start(settings, (client, device) => Print(client.RuntimeLicensingServices.DeviceSynchronization.SynchronizeAsync(new[] { new DeviceAdjustment(device.DeviceId, Licenses(client, settings), settings.Get("storage", "Device")) }).GetAwaiter().GetResult())); return true;
                case "order-list": Start(settings, (client, device) => { using (var file = File.Create(settings["file"])) client.RuntimeLicensingServices.OrderListCreator.CreateOrderList(new[] { device }, CultureInfo.GetCultureInfo(settings.Get("culture", "en")), file); Console.WriteLine("order list written to " + settings["file"]); }); return true;
            }
            return false;
        }

        private static void Start(Settings settings, Action<DrmBootstrapper, DeviceDemands> job)
        {
            DrmCommands.Start(settings, client => job(client, new DeviceDemands(settings, Licenses(client, settings))));
        }

        private static List<ILicense> Licenses(DrmBootstrapper client, Settings settings) =>
            client.LicenseManagementServices.LicenseRepository.GetAllLicenses().Where(license => settings.Get("keys", "").Split(',').Any(license.IsTheSameLicense)).ToList();

        private static void Print(IEnumerable<ILicenseDemand> demands)
        {
            foreach (var demand in demands)
            {
                Console.WriteLine("{0} ({1}, {2}): demand {3}, assigned {4}, missing {5} {6}", demand.RequiredArticleNumber, demand.Class, demand.DemandType, demand.Demand, demand.Assigned, demand.Missing,
                    string.Join(" ", demand.LicensesAssignments.Select(assignment => assignment.LicenseKey + ":" + assignment.LicenseStatus)));
            }
        }

        private static void Print(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                Console.WriteLine(line);
            }
        }

        private static void Print(ISynchronizationResult result)
        {
            foreach (var device in result.DeviceSynchronizationResults)
            {
                Console.WriteLine("device {0}: synchronized {1}, failure {2} {3}; licences on the device: {4}", device.DeviceId, device.IsSynchronizationSuccessful, device.FailedReason, device.DeviceCommunicationException?.Message,
                    device.DeviceLicensingInfo == null ? "unknown" : string.Join(" ", device.DeviceLicensingInfo.Licenses.Select(license => license.LicenseKey)));
            }
        }
    }

    /// <summary>
    /// A device of the host's project and its licence demands, made from the settings; the licences given by --keys
    /// are its current assignments.
    /// </summary>
    public class DeviceDemands : IDeviceLicenseDemandInfo
    {
        public DeviceDemands(Settings settings, IEnumerable<ILicense> assigned)
        {
            DeviceId = Guid.Parse(settings["device"]);
            DeviceName = settings.Get("device-name", "PLC");
            DeviceType = settings.Get("device-type", "750-8202");
            LicenseDemands = settings.Get("demands", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(demand => demand.Split(':'))
                .Select(fields => (ILicenseDemand)new LicenseDemand(this, fields[0], fields.Contains("flexible") ? LicenseClass.Flexible : LicenseClass.Explicit,
                    fields.Skip(1).Where(field => field.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(1).First(),
                    fields.Contains("optional") ? LicenseDemandType.OptionalDiscourage : LicenseDemandType.Static, false, false))
                .ToList();
            foreach (var license in assigned)
            {
                LicenseDemands.FirstOrDefault(demand => demand.RequiredArticleNumber == license.ArticleNumber)?.LicensesAssignments.Add(new LicenseAssignment(license));
            }
        }

        public Guid DeviceId { get; }

        public string DeviceName { get; }

        public string DeviceType { get; }

        public string HardwareId => string.Empty;

        public string MacAddress => string.Empty;

        public List<ILicenseDemand> LicenseDemands { get; }
    }

    /// <summary>
    /// The licences to write to a device and to remove from it.
    /// </summary>
    public class DeviceAdjustment : IDeviceLicensesAdjustment
    {
        public DeviceAdjustment(Guid deviceId, IEnumerable<ILicense> licensesToAssign, string storage, IEnumerable<ILicense> licensesToRemove = null)
        {
            DeviceId = deviceId;
            LicensesToAssign = licensesToAssign.ToList();
            LicensesToRemove = (licensesToRemove ?? Enumerable.Empty<ILicense>()).ToList();
            Storage = (StorageLocation)Enum.Parse(typeof(StorageLocation), storage);
        }

        public Guid DeviceId { get; }

        public ICollection<ILicense> LicensesToAssign { get; }

        public ICollection<ILicense> LicensesToRemove { get; }

        public StorageLocation Storage { get; }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;
using Stubs.Devices;

namespace Example
{
    /// <summary>
    /// The firmware-update commands, on the simulated controller whose folder is the setting --controller.
    /// </summary>
    public static class FirmwareCommands
    {
        public static bool Run(string command, Settings settings)
        {
            switch (command)
            {
                case "fw-status": Print(FwUpdate(settings).QueryStatus()); return true;
                case "fw-activate": Console.WriteLine(FwUpdate(settings).Activate(settings.Has("keep-application"))); return true;
                case "fw-cancel": Console.WriteLine(FwUpdate(settings).Cancel()); return true;
                case "fw-clear": Console.WriteLine(FwUpdate(settings).Clear()); return true;
                case "fw-finish": Console.WriteLine(FwUpdate(settings).Finish()); return true;
                case "fw-start": Console.WriteLine(FwUpdate(settings).Start(settings.Get("target", ""))); return true;
                case "fw-settimeout": Console.WriteLine(FwUpdate(settings).SetTimeout(TimeSpan.FromMinutes(int.Parse(settings["minutes"])))); return true;
                case "fw-log": Console.WriteLine(FwUpdate(settings).Log(int.Parse(settings.Get("count", "0")), out var entries)); entries.ForEach(Console.WriteLine); return true;
                case "fw-package": PrintPackage(settings); return true;
                case "fw-update": Update(settings); return true;
                case "fw-diagnostics": PrintDiagnostics(Diagnostics(settings)); return true;
                case "fw-reset": Console.WriteLine("reset: {0}, {1}", Diagnostics(settings).ResetDeviceToDefaultState(out var info), Describe(info)); return true;
            }
            return false;
        }

        private static SimulatedController Controller(Settings settings) => new SimulatedController(settings["controller"]);

        private static FwUpdate FwUpdate(Settings settings) => new FwUpdate(Controller(settings), CancellationToken.None, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));

        private static FirmwareUpdateDiagnosticsService Diagnostics(Settings settings)
        {
            var controller = Controller(settings);
            return new FirmwareUpdateDiagnosticsService(() => controller, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
        }

        private static void Print(FwUpdateStatus status) =>
            Console.WriteLine("error: {0}, state: {1}, progress: {2}, update error: {3} ({4}), text: {5}", status.Error, status.Status, status.Progress, status.UpdateError, status.UpdateErrorCode, status.StatusText);

        private static string Describe(DeviceDiagnosticsInfo info) => string.Format("diagnostics state: {0}, device state: {1}", info.DiagnosticsState, info.DeviceState);

        private static void PrintPackage(Settings settings)
        {
            using (var package = new FirmwareUpdatePackage())
            {
                package.Load(settings["package"]);
                var info = package.GetControlFileInfo();
                Console.WriteLine("structure version: {0}, revision: {1}, system: {2}, firmware: {3}", info.StructureVersion, info.Revision, info.System, info.FirmwareDescription.SoftwareRevision);
                package.GetAssociatedFiles().ForEach(file => Console.WriteLine("file: {0} -> {1}", file.Name, file.TargetPath));
                Console.WriteLine("order numbers: " + string.Join(", ", package.GetArticleOrderNumbers()));
                if (settings.Has("controller"))
                {
                    var device = Diagnostics(settings).GetFirmwareRelatedDeviceInfos();
                    Console.WriteLine("device {0}, firmware {1}, hardware index {2}: upgrade allowed: {3}, downgrade allowed: {4}", device.OrderNumber, device.FirmwareVersion, device.HardwareReleaseIndex,
                        package.AllowsUpgrade(device.OrderNumber, device.FirmwareVersion, device.HardwareReleaseIndex.ToString()),
                        package.AllowsDowngrade(device.OrderNumber, device.FirmwareVersion, device.HardwareReleaseIndex.ToString()));
                }
            }
        }

        private static void Update(Settings settings)
        {
            var sequence = new FirmwareUpdateSequence(Controller(settings), new FirmwareUpdateTiming(minimumPollInterval: TimeSpan.FromMilliseconds(200)));
            sequence.Progress += (sender, e) => Console.WriteLine(e.InfoType == ProgressType.Info ? e.StateInfo.ToString() : "error: " + e.ErrorInfo);
            using (var package = new FirmwareUpdatePackage())
            {
                package.Load(settings["package"]);
                var updated = sequence.PrepareUpdate(settings.Has("keep-application"), CancellationToken.None, CancellationToken.None)
                    && sequence.DownloadFirmware(package, CancellationToken.None, CancellationToken.None)
                    && sequence.Update(CancellationToken.None, CancellationToken.None);
                Console.WriteLine("update succeeded: " + updated);
            }
        }

        private static void PrintDiagnostics(FirmwareUpdateDiagnosticsService diagnostics)
        {
            var device = diagnostics.GetFirmwareRelatedDeviceInfos();
            Console.WriteLine("order number: {0}, firmware: {1}, hardware index: {2}", device.OrderNumber, device.FirmwareVersion, device.HardwareReleaseIndex);
            Console.WriteLine(Describe(diagnostics.GetCurrentDiagnosticsInfo()));
            diagnostics.GetLogLines().ForEach(Console.WriteLine);
        }

        private static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}

using System;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using Xunit;

namespace Security.Tests.FirmwareUpdate
{
    public class FirmwareUpdateDiagnosticsServiceTests
    {
        private static FirmwareUpdateDiagnosticsService Diagnostics(IController controller) =>
            new FirmwareUpdateDiagnosticsService(() => controller, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        [Fact]
        public void Diagnostics_read_the_device_identity_state_and_log()
        {
            var controller = Firmware.NewController(60000);
            var diagnostics = Diagnostics(controller);
            new FwUpdate(controller, CancellationToken.None, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)).Activate(false);

            var device = diagnostics.GetFirmwareRelatedDeviceInfos();
            Assert.Equal(("750-8202", "03.05.10(15)", (byte)3), (device.OrderNumber, device.FirmwareVersion, device.HardwareReleaseIndex));
            Assert.Equal(FirmwareUpdateDiagnosticsState.Bad, diagnostics.GetCurrentDiagnosticsInfo().DiagnosticsState);
            Assert.EndsWith("inactive -> init", Assert.Single(diagnostics.GetLogLines()));
        }

        [Theory]
        [InlineData("inactive", FirmwareUpdateDiagnosticsState.Good)]
        [InlineData("not available", FirmwareUpdateDiagnosticsState.NotAvailable)]
        [InlineData("prepared", FirmwareUpdateDiagnosticsState.GoodResetIsPossible)]
        [InlineData("error", FirmwareUpdateDiagnosticsState.GoodResetIsPossible)]
        [InlineData("update started", FirmwareUpdateDiagnosticsState.Bad)]
        public void The_device_state_maps_to_a_diagnostics_state(string status, FirmwareUpdateDiagnosticsState expected)
        {
            var controller = new ScriptedController(_ => "{\"status\":\"" + status + "\",\"percent\":0,\"errcode\":0,\"info\":\"\"}\n0\n");

            Assert.Equal(expected, Diagnostics(controller).GetCurrentDiagnosticsInfo().DiagnosticsState);
        }

        [Fact]
        public void Communication_failures_map_to_bad_states()
        {
            var unreachable = new ScriptedController(_ => throw new ControllerCommunicationException("down", true));
            var refused = new ScriptedController(_ => throw new ControllerCommunicationAuthenticationException("refused"));
            var missingTool = new ScriptedController(command => "\n1\n");

            Assert.Equal(FirmwareUpdateDiagnosticsState.Bad, Diagnostics(unreachable).GetCurrentDiagnosticsInfo().DiagnosticsState);
            Assert.Equal(FirmwareUpdateDiagnosticsState.BadAuthenticationFailed, Diagnostics(refused).GetCurrentDiagnosticsInfo().DiagnosticsState);
            Assert.Equal(FirmwareUpdateDiagnosticsState.NotSupported, Diagnostics(missingTool).GetCurrentDiagnosticsInfo().DiagnosticsState);
        }

        [Fact]
        public void Reset_cancels_a_prepared_device()
        {
            var controller = Firmware.NewController();
            var fwUpdate = new FwUpdate(controller, CancellationToken.None, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            fwUpdate.Activate(false);
            SpinWait.SpinUntil(() => fwUpdate.QueryStatus().Status == FirmwareUpdateDeviceState.Prepared, 2000);

            Assert.True(Diagnostics(controller).ResetDeviceToDefaultState(out var info));
            Assert.Equal(FirmwareUpdateDeviceState.Inactive, info.DeviceState);
        }
    }
}

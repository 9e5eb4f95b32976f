using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using Xunit;

namespace Security.Tests.FirmwareUpdate
{
    public class FwUpdateTests
    {
        private static FwUpdate Create(IController controller) =>
            new FwUpdate(controller, CancellationToken.None, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(10));

        [Fact]
        public void QueryStatus_turns_the_json_reply_into_a_status()
        {
            var controller = new ScriptedController(_ => "{\"status\":\"update started\",\"percent\":40,\"errcode\":0,\"info\":\"copying\"}\n0\n");

            var status = Create(controller).QueryStatus();

            Assert.Equal("sudo /etc/config-tools/fwupdate status --json --quiet; echo -e \"\\n$?\"", Assert.Single(controller.Commands));
            Assert.Equal(ConfigToolError.NoError, status.Error);
            Assert.Equal(FirmwareUpdateDeviceState.UpdateStarted, status.Status);
            Assert.Equal(40, status.Progress);
            Assert.Equal("copying", status.StatusText);
        }

        [Fact]
        public void QueryStatus_maps_an_error_exit_code_to_its_config_tool_error()
        {
            var status = Create(new ScriptedController(_ => "\n94\n")).QueryStatus();

            Assert.Equal(ConfigToolError.FirmwareUpdateInProgress, status.Error);
        }

        [Fact]
        public void Single_commands_drive_the_controller_and_are_logged()
        {
            var fwUpdate = Create(Firmware.NewController(60000));

            Assert.Equal(ConfigToolError.NoError, fwUpdate.Activate(false));
            Assert.Equal(ConfigToolError.RepeatedActivation, fwUpdate.Activate(false));
            Assert.Equal(ConfigToolError.InvalidClean, fwUpdate.Clear());
            Assert.Equal(ConfigToolError.NoError, fwUpdate.Cancel());
            Assert.Equal(FirmwareUpdateDeviceState.Inactive, fwUpdate.QueryStatus().Status);
            Assert.Equal(ConfigToolError.InvalidCancel, fwUpdate.Cancel());
            Assert.Equal(ConfigToolError.NoError, fwUpdate.Log(1, out var entries));
            Assert.EndsWith("init -> inactive", Assert.Single(entries));
        }

        [Fact]
        public void A_missing_tool_is_reported_as_not_supported()
        {
            var status = Create(new ScriptedController(command => command.StartsWith("stat") ? "\n1\n" : "command not found\n1\n")).QueryStatus();

            Assert.Equal(ConfigToolError.FirmwareUpdateNotSupported, status.Error);
        }
    }
}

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
        /// <summary>A controller that answers each command through the given function.</summary>
        private class ScriptedController : IController
        {
            private readonly Func<string, string> _answer;
            public readonly List<string> Commands = new List<string>();

            public ScriptedController(Func<string, string> answer) { _answer = answer; }

            public IDisposable UseConnection() => new MemoryStream();

            public string ExecuteSecureShellCommand(string command, TimeSpan timeout)
            {
                Commands.Add(command);
                return _answer(command);
            }

            public bool UploadFile(Stream source, string targetpath, CancellationToken cancellationToken) => false;
        }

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
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Oblerio.FirmwareUpdate.Series750;
using Stubs.Devices;

namespace Security.Tests.FirmwareUpdate
{
    /// <summary>Controllers and update packages for the firmware-update tests.</summary>
    internal static class Firmware
    {
        public const string ControlFile = @"<FirmwareUpdateFile StructureVersion=""1.2"" Revision=""7"" System=""Series750"">
  <FirmwareDescription SoftwareRevision=""03.06.00(16)"" ReleaseIndex=""16"">
    <AssociatedFiles><File Name=""firmware.img"" TargetPath=""/home/fwupdate/firmware.img""/></AssociatedFiles>
  </FirmwareDescription>
  <Group Name=""older""><VersionRange>10-15</VersionRange></Group>
  <Group Name=""newer""><VersionRange>17-</VersionRange></Group>
  <Article OrderNo=""750-8202"" HardwareReleaseIndex=""2-5"">
    <Upgrade><GroupRef RefID=""older""/></Upgrade>
    <Downgrade><GroupRef RefID=""newer""/></Downgrade>
  </Article>
</FirmwareUpdateFile>";

        /// <summary>A fresh simulated controller; each timed step of the device takes <paramref name="stepMilliseconds"/>.</summary>
        public static SimulatedController NewController(int stepMilliseconds = 40) =>
            new SimulatedController(Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid()), TimeSpan.FromMilliseconds(stepMilliseconds));

        /// <summary>A package zip holding the control file and a firmware image; a damaged image, of the same size, fails its signature.</summary>
        public static MemoryStream Package(bool damaged = false)
        {
            var payload = "firmware payload\n";
            var hash = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
            var image = "FIRMWARE 750-8202 03.06.00(16) " + hash + "\n" + (damaged ? payload.ToUpperInvariant() : payload);
            var package = new MemoryStream();
            using (var archive = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                foreach (var file in new Dictionary<string, string> { { "ControlFile.xml", ControlFile }, { "firmware.img", image } })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open()))
                    {
                        writer.Write(file.Value);
                    }
                }
            }
            package.Position = 0;
            return package;
        }
    }

    /// <summary>A controller that answers each command through the given function.</summary>
    internal class ScriptedController : IController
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
}

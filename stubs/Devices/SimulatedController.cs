// Stand-in for a Series750 controller reached over SSH/SFTP: it runs the config-tool commands that the
// firmware-update library sends (fwupdate, get_coupler_details, get_typelabel_value, stat) as a state machine
// over files in a folder that plays the controller's root file system.
//   <root>/etc/config-tools/<tool>   present = the tool is installed
//   <root>/etc/device/order-number, firmware-revision, hwidx   the identity of the controller
//   <root>/var/fwupdate/state.json, log   the firmware-update state and its log
// A firmware image is a text header line "FIRMWARE <order number> <firmware revision> <sha256 of the payload>"
// followed by the payload; an update installs the revision of a sound image for the controller's order number.
// Time-driven steps (activation, update progress, reboot, confirmation, revert) advance with the clock, one Step each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Oblerio.FirmwareUpdate.Series750;

namespace Stubs.Devices
{
    public class SimulatedController : IController
    {
        private const string CommandSuffix = "; echo -e \"\\n$?\"";
        private const string ConfigTools = "/etc/config-tools/";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly string _root;

        public SimulatedController(string root, TimeSpan? step = null)
        {
            _root = Path.GetFullPath(root);
            Step = step ?? TimeSpan.FromSeconds(0.5);
            if (!Directory.Exists(PathOf(ConfigTools)))
            {
                foreach (var tool in new[] { "fwupdate", "get_coupler_details", "get_typelabel_value" })
                {
                    WriteFile(ConfigTools + tool, "#!/bin/sh\n");
                }
                WriteFile("/etc/device/order-number", "750-8202");
                WriteFile("/etc/device/firmware-revision", "03.05.10(15)");
                WriteFile("/etc/device/hwidx", "3");
            }
        }

        public TimeSpan Step { get; }

        public IDisposable UseConnection()
        {
            return new MemoryStream();
        }

        public string ExecuteSecureShellCommand(string command, TimeSpan timeout)
        {
            var state = LoadState();
            if (state.Status == "rebooting")
            {
                throw new ControllerCommunicationException("The controller does not answer.", true);
            }

            var words = command.Replace(CommandSuffix, "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words[0] == "stat")
            {
                return File.Exists(PathOf(words[1])) ? Reply("  File: " + words[1], 0) : Reply("stat: cannot stat '" + words[1] + "'", 1);
            }
            if (words[0] == "sudo" && words.Count > 1 && words[1].StartsWith(ConfigTools) && !File.Exists(PathOf(words[1])))
            {
                return Reply("sudo: " + words[1] + ": command not found", 1);
            }

            switch (words.Count > 2 ? words[1].Substring(ConfigTools.Length) + " " + words[2] : command)
            {
                case "get_coupler_details order-number":
                    return Reply(ReadFile("/etc/device/order-number"), 0);
                case "get_coupler_details firmware-revision":
                    return Reply(ReadFile("/etc/device/firmware-revision"), 0);
                case "get_typelabel_value HWIDX":
                    return Reply(ReadFile("/etc/device/hwidx"), 0);
            }
            if (words.Count > 2 && words[1] == ConfigTools + "fwupdate")
            {
                var arguments = words.Skip(2).Where(word => word != "--json" && word != "--quiet").ToList();
                string output;
                var exitCode = FwUpdate(state, arguments, out output);
                SaveState(state);
                return Reply(output, exitCode);
            }
            return Reply("bash: " + words[0] + ": command not found", 127);
        }

        public bool UploadFile(Stream source, string targetpath, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            var path = PathOf(targetpath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var target = File.Create(path))
            {
                source.CopyTo(target);
            }
            var state = LoadState();
            state.Uploads.Add(targetpath);
            SaveState(state);
            return true;
        }

        private int FwUpdate(State state, List<string> arguments, out string output)
        {
            output = "";
            switch (arguments.FirstOrDefault())
            {
                case "status":
                    output = Json.Serialize(new Dictionary<string, object> { { "status", state.Status }, { "percent", state.Percent }, { "errcode", state.ErrorCode }, { "info", state.Info } });
                    return 0;
                case "log":
                    if (!File.Exists(PathOf("/var/fwupdate/log")))
                    {
                        return 87;
                    }
                    var lines = File.ReadAllLines(PathOf("/var/fwupdate/log"));
                    var count = arguments.Count > 2 ? int.Parse(arguments[2]) : lines.Length;
                    output = Json.Serialize(lines.Skip(Math.Max(0, lines.Length - count)).ToList());
                    return 0;
                case "activate":
                    if (state.Status == "init" || state.Status == "prepared")
                    {
                        return 90;
                    }
                    if (state.Status != "inactive" && state.Status != "error")
                    {
                        return 94;
                    }
                    state.ErrorCode = 0;
                    state.Info = "";
                    return Enter(state, "init");
                case "settimeout":
                    if (state.Status != "prepared")
                    {
                        return 86;
                    }
                    state.Deadline = DateTime.UtcNow.AddMinutes(int.Parse(arguments[2]));
                    Log("timeout set to " + arguments[2] + " min");
                    return 0;
                case "start":
                    if (state.Status != "prepared")
                    {
                        return 86;
                    }
                    state.Image = state.Uploads.LastOrDefault(upload => File.Exists(PathOf(upload)) && ReadFile(upload).StartsWith("FIRMWARE "));
                    if (state.Image == null)
                    {
                        return 92;
                    }
                    state.Percent = 0;
                    return Enter(state, "update started");
                case "finish":
                    return state.Status == "unconfirmed" ? Enter(state, "confirmed") : 86;
                case "clear":
                    if (state.Status != "error" && state.Status != "finished")
                    {
                        return 88;
                    }
                    state.ErrorCode = 0;
                    state.Info = "";
                    return Enter(state, "inactive");
                case "cancel":
                    if (state.Status == "init" || state.Status == "prepared")
                    {
                        return Enter(state, "inactive");
                    }
                    if (state.Status == "update started" || state.Status == "unconfirmed" || state.Status == "confirmed")
                    {
                        state.RevertTo = "inactive";
                        return Enter(state, "revert");
                    }
                    return 89;
            }
            return 84;
        }

        /// <summary>Moves the state on by the steps whose time has come.</summary>
        private void Advance(State state)
        {
            var elapsed = DateTime.UtcNow - state.Since;
            switch (state.Status)
            {
                case "init" when elapsed >= Step:
                    Enter(state, "prepared", Step);
                    break;
                case "prepared" when state.Deadline < DateTime.UtcNow:
                    Log("upload timeout expired");
                    Enter(state, "inactive");
                    break;
                case "update started":
                    var failure = CheckImage(File.ReadAllText(PathOf(state.Image)));
                    state.Percent = failure == null ? (int)Math.Min(100, 100 * elapsed.Ticks / (4 * Step.Ticks)) : 0;
                    if (failure != null && elapsed >= Step)
                    {
                        state.ErrorCode = failure.Item1;
                        state.Info = failure.Item2;
                        state.RevertTo = "error";
                        Enter(state, "revert", Step);
                        break;
                    }
                    if (state.Percent < 100)
                    {
                        return;
                    }
                    Enter(state, "rebooting", TimeSpan.FromTicks(4 * Step.Ticks));
                    break;
                case "rebooting" when elapsed >= Step:
                    state.PreviousRevision = ReadFile("/etc/device/firmware-revision");
                    WriteFile("/etc/device/firmware-revision", ReadFile(state.Image).Split(' ')[2]);
                    Enter(state, "unconfirmed", Step);
                    break;
                case "confirmed" when elapsed >= Step:
                    Enter(state, "finished", Step);
                    break;
                case "revert" when elapsed >= Step:
                    if (state.PreviousRevision != null)
                    {
                        WriteFile("/etc/device/firmware-revision", state.PreviousRevision);
                    }
                    Enter(state, state.RevertTo, Step);
                    break;
                default:
                    return;
            }
            Advance(state);
        }

        /// <summary>Null for a sound image for this controller, else the error code and text.</summary>
        private Tuple<int, string> CheckImage(string image)
        {
            var header = image.Split('\n')[0].Split(' ');
            var payload = image.Substring(image.IndexOf('\n') + 1);
            using (var sha = SHA256.Create())
            {
                var hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
                if (header.Length != 4 || header[3] != hash)
                {
                    return Tuple.Create(200, "image signature mismatch");
                }
            }
            return header[1] == ReadFile("/etc/device/order-number") ? null : Tuple.Create(600, "image is for " + header[1]);
        }

        private int Enter(State state, string status, TimeSpan? after = null)
        {
            state.Since = after.HasValue ? state.Since + after.Value : DateTime.UtcNow;
            if (status == "inactive")
            {
                state.Uploads.ForEach(upload => File.Delete(PathOf(upload)));
                state.Uploads.Clear();
                state.Deadline = null;
                state.PreviousRevision = null;
                state.Percent = 0;
            }
            Log(state.Status + " -> " + status + (state.ErrorCode != 0 ? " (" + state.ErrorCode + " " + state.Info + ")" : ""));
            state.Status = status;
            return 0;
        }

        private State LoadState()
        {
            var path = PathOf("/var/fwupdate/state.json");
            var state = File.Exists(path) ? Json.Deserialize<State>(File.ReadAllText(path)) : new State();
            Advance(state);
            SaveState(state);
            return state;
        }

        private void SaveState(State state)
        {
            WriteFile("/var/fwupdate/state.json", Json.Serialize(state));
        }

        private void Log(string line)
        {
            Directory.CreateDirectory(PathOf("/var/fwupdate"));
            File.AppendAllText(PathOf("/var/fwupdate/log"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + "\n");
        }

        private string PathOf(string devicePath)
        {
            return Path.Combine(_root, devicePath.TrimStart('/'));
        }

        private string ReadFile(string devicePath)
        {
            return File.ReadAllText(PathOf(devicePath)).Trim();
        }

        private void WriteFile(string devicePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(devicePath)));
            File.WriteAllText(PathOf(devicePath), content);
        }

        private static string Reply(string output, int exitCode)
        {
            return output + "\n" + exitCode + "\n";
        }

        private class State
        {
            public string Status { get; set; } = "inactive";
            public int Percent { get; set; }
            public int ErrorCode { get; set; }
            public string Info { get; set; } = "";
            public DateTime Since { get; set; } = DateTime.UtcNow;
            public DateTime? Deadline { get; set; }
            public string Image { get; set; }
            public string PreviousRevision { get; set; }
            public string RevertTo { get; set; }
            public List<string> Uploads { get; set; } = new List<string>();
        }
    }
}

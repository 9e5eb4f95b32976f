/*
 * Runs the device's fwupdate config tool over SSH through an IController and turns its replies
 * into typed results. Each public operation builds a subcommand, and QueryFwUpdate wraps it in a
 * sudo shell line that prints the exit status on a final line of its own. GetExitCode then splits
 * that status from the rest of the output. Status and log replies are also deserialized from JSON
 * with a shared JavaScriptSerializer. The constructor's cancellation token is checked before every
 * command, PokeTimeout is the default per-command timeout, and MinimumPollInterval sets the
 * growing timeouts of QueryStatusAdaptive.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using log4net;
using System.Web.Script.Serialization;
using System.Threading;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FwUpdate
    {
        /// <summary>
        /// One serializer is shared by every instance and is used only through DeserializeFromJson.
        /// </summary>
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();
        /// <summary>
        /// Checked in QueryFwUpdate once the connection is held, so a cancelled token makes any
        /// operation throw OperationCanceledException instead of returning an error code.
        /// </summary>
        private CancellationToken _cancel;

        /// <summary>
        /// pokeTimout is the timeout for most commands, and minimumPollInterval is both the first
        /// and the step timeout of QueryStatusAdaptive.
        /// </summary>
        public FwUpdate(IController controller, CancellationToken cancel, TimeSpan pokeTimout, TimeSpan minimumPollInterval)
        {
            Controller = controller;
            _cancel = cancel;
            PokeTimeout = pokeTimout;
            MinimumPollInterval = minimumPollInterval;
        }

        private IController Controller { get; set; }
        private TimeSpan PokeTimeout { get; set; }
        private TimeSpan MinimumPollInterval { get; set; }

        /// <summary>
        /// Its lower-case fields are bound by name to the keys of the status JSON, so a key that is
        /// missing leaves null or 0.
        /// </summary>
        private class StatusJson
        {
            public string status;
            public int percent;
            public int errcode;
            public string info;
        }

        /// <summary>
        /// Retries QueryStatus with a timeout that grows by MinimumPollInterval. For example, with
        /// 200 ms it tries 200, 400, 600, 800 and 1000 ms, and if the 1000 ms attempt also times
        /// out, that timeout is returned. Any other result, success or a different error, is
        /// returned at once. The elapsed check runs after each attempt, so there is at least one
        /// attempt even when totalTimeout is zero. A zero MinimumPollInterval gives exactly one
        /// attempt.
        /// </summary>
        public FwUpdateStatus QueryStatusAdaptive(TimeSpan totalTimeout)
        {
            var totalStopWatch = Stopwatch.StartNew();

            var currentTimeout = MinimumPollInterval;

            do
            {
                var response = QueryStatus(currentTimeout);

                // Only a Timeout is retried, and only while the current timeout is below five
                // times the interval.
                if(response.Error == Interfaces.ConfigToolError.Timeout &&
                   currentTimeout.TotalMilliseconds < (MinimumPollInterval.TotalMilliseconds * 5))
                {
                    currentTimeout += MinimumPollInterval;
                }
                else
                {
                    return response;
                }

            } while (totalStopWatch.Elapsed < totalTimeout);

            // Reached only when totalTimeout runs out while retries were still allowed.
            return new FwUpdateStatus { Error = Interfaces.ConfigToolError.Timeout };
        }

        /// <summary>
        /// With a null timeout it uses PokeTimeout. Status is left at Unknown unless the query
        /// succeeded and the JSON parsed.
        /// </summary>
        public FwUpdateStatus QueryStatus(TimeSpan? timeout = null)
        {
            string result;
            const string status = "status";
            var errorCode = QueryFwUpdate(status, timeout ?? PokeTimeout, out result);

            // A nonzero exit code, or no output after the exit-status line is removed, returns
            // only the error and leaves every other field at its default.
            if (errorCode != 0 || String.IsNullOrEmpty(result))
            {
                return new FwUpdateStatus { Error = (Interfaces.ConfigToolError)errorCode };
            }

            try
            {
                var updateStatus = DeserializeFromJson<StatusJson>(result);

                // The errcode is mapped to UpdateError as the exact value if it is defined,
                // otherwise as its value truncated to the hundred, and otherwise as Unknown. For
                // example, 604 becomes 600 (FirmwareUpdateFailed), while 1234 becomes 1200, which
                // is undefined, so it gives Unknown. The raw code is kept in UpdateErrorCode.
                return new FwUpdateStatus
                {
                    Error = Interfaces.ConfigToolError.NoError,
                    Status = ParseStatus(updateStatus.status),
                    Progress = updateStatus.percent,
                    UpdateError = Enum.IsDefined(typeof(UpdateError), updateStatus.errcode) ? (UpdateError)updateStatus.errcode : 
                                  Enum.IsDefined(typeof(UpdateError), updateStatus.errcode / 100 * 100) ? (UpdateError)(updateStatus.errcode / 100 * 100) : UpdateError.Unknown,
                    UpdateErrorCode = updateStatus.errcode,
                    StatusText = updateStatus.info
                };
            }
            catch
            {
                // This catches any deserialization failure, including a JSON null reply that makes
                // reading updateStatus throw.
                return new FwUpdateStatus { Error = Interfaces.ConfigToolError.CannotParseStatus };
            }
        }

        /// <summary>
        /// The tool's output is discarded, and only the exit code, cast to ConfigToolError, is
        /// returned.
        /// </summary>
        public Interfaces.ConfigToolError Activate(bool keepApplication)
        {
            string result;
            return (Interfaces.ConfigToolError)QueryFwUpdate(keepApplication ? "activate --keep-application" : "activate", PokeTimeout, out result);
        }

        /// <summary>
        /// Cancel, Clear, Finish and Start each send a fixed subcommand with PokeTimeout and return
        /// only the cast exit code.
        /// </summary>
        public Interfaces.ConfigToolError Cancel()
        {
            string result;
            return (Interfaces.ConfigToolError)QueryFwUpdate("cancel", PokeTimeout, out result);
        }

        public Interfaces.ConfigToolError Clear()
        {
            string result;
            return (Interfaces.ConfigToolError)QueryFwUpdate("clear", PokeTimeout, out result);
        }

        public Interfaces.ConfigToolError Finish()
        {
            string result;
            return (Interfaces.ConfigToolError)QueryFwUpdate("finish", PokeTimeout, out result);
        }

        public Interfaces.ConfigToolError Start(string path)
        {
            string result;
            return (Interfaces.ConfigToolError)QueryFwUpdate("start", PokeTimeout, out result);
        }

        public Interfaces.ConfigToolError SetTimeout(TimeSpan deviceTimeout)
        {
            // Anything under one minute is raised to one minute, and the value is floored to whole
            // minutes. For example, 90 s gives "settimeout -c 1" and 150 s gives "-c 2".
            var timeout = (deviceTimeout.TotalMinutes >= 1.0) ? deviceTimeout : TimeSpan.FromMinutes(1);

            string command = string.Format("settimeout -c {0}", Math.Floor(timeout.TotalMinutes));
            string output;
            return (Interfaces.ConfigToolError)QueryFwUpdate(command, PokeTimeout, out output);
        }

        /// <summary>
        /// A count of zero or less asks for the log without -n. The timeout is ten times
        /// PokeTimeout, e.g. 2 s becomes 20 s. entries is never null, and it stays empty on any
        /// error or parse failure.
        /// </summary>
        public Interfaces.ConfigToolError Log(int count, out List<string> entries)
        {
            var command = "log";
            if (count > 0)
            {
                command = string.Format("log -n {0}", count);
            }

            var timeout = TimeSpan.FromMilliseconds(PokeTimeout.TotalMilliseconds * 10);

            string result;
            var errorCode = (Interfaces.ConfigToolError)QueryFwUpdate(command, timeout, out result);

            entries = new List<string>();

            if (errorCode == Interfaces.ConfigToolError.NoError)
            {
                try
                {
                    // A JSON null reply makes AddRange throw, which is reported as CannotParseLog.
                    entries.AddRange(DeserializeFromJson<List<string>>(result));
                }
                catch
                {
                    return Interfaces.ConfigToolError.CannotParseLog;
                }
            }

            // A nonzero tool error is passed through with an empty entries list.
            return errorCode;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other string, or null, gives Error rather than
        /// Unknown, and Confirmable is never produced.
        /// </summary>
        private static Interfaces.FirmwareUpdateDeviceState ParseStatus(string status)
        {
            switch (status)
            {
                case "inactive": 
                    return Interfaces.FirmwareUpdateDeviceState.Inactive;
                case "init":
                    return Interfaces.FirmwareUpdateDeviceState.Init;
                case "prepared":
                    return Interfaces.FirmwareUpdateDeviceState.Prepared;
                case "update started":
                    return Interfaces.FirmwareUpdateDeviceState.UpdateStarted;
                case "revert":                   
                    return Interfaces.FirmwareUpdateDeviceState.Reverting;
                case "error":
                    return Interfaces.FirmwareUpdateDeviceState.Error;
                case "unconfirmed":
                    return Interfaces.FirmwareUpdateDeviceState.Unconfirmed;
                case "confirmed":
                    return Interfaces.FirmwareUpdateDeviceState.Confirmed;
                case "finished":
                    return Interfaces.FirmwareUpdateDeviceState.Finished;
                case "not available":
                    return Interfaces.FirmwareUpdateDeviceState.NotAvailable;
            }

            return Interfaces.FirmwareUpdateDeviceState.Error;
        }
        
        /// <summary>
        /// The connection scope covers both the command and any stat follow-up. The appended echo
        /// puts "$?" on its own last line for GetExitCode to read. When no numeric last line can be
        /// read, for example after an SSH timeout, the result is Timeout (-1000).
        /// </summary>
        private int QueryFwUpdate(string command, TimeSpan timeout, out string output)
        {
            output = "";

            using (Controller.UseConnection())
            {
                _cancel.ThrowIfCancellationRequested();

                const string pokeTemplate = "sudo /etc/config-tools/fwupdate {0} --json --quiet; echo -e \"\\n$?\"";
                var completeCommand = string.Format(pokeTemplate, command);

                var sshOutput = Controller.ExecuteSecureShellCommand(completeCommand, timeout);

                // sshOutput is replaced by the text before the exit-status line. If no exit code
                // was found, it keeps the whole reply.
                int? exitCode = GetExitCode(sshOutput, out sshOutput);
                int returnValue = exitCode ?? (int)Interfaces.ConfigToolError.Timeout;

                output = sshOutput;
                // Exit code 1 is checked against the tool's presence. If stat fails, or its status
                // can't be read (null != 0), the result becomes 127 (FirmwareUpdateNotSupported).
                // Otherwise the 1 is returned as it is.
                if (returnValue == 1)
                {
                    var sshExecutionResult = Controller.ExecuteSecureShellCommand("stat /etc/config-tools/fwupdate; echo -e \"\\n$?\"", timeout);

                    // parse the result to be able to detect extra codes at the end.
                    exitCode = GetExitCode(sshExecutionResult, out sshExecutionResult);

                    if (exitCode != 0)
                    {
                        returnValue = (int)Interfaces.ConfigToolError.FirmwareUpdateNotSupported;
                    }
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Splits on both '\n' and '\r' and drops empty entries, so CRLF endings and blank lines
        /// disappear and the remainder is rejoined with '\n'. For example, "{\"a\":1}\r\n\r\n0\n"
        /// gives exit code 0 and remains "{\"a\":1}". Null input, blank input or a non-numeric last
        /// line returns null and leaves remains equal to the input.
        /// </summary>
        private static int? GetExitCode(string lines, out string remains)
        {
            remains = lines;
            if (lines == null)
            {
                return null;
            }

            var splittedLines = lines.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            if (splittedLines.Length == 0)
            {
                return null;
            }

            int exitCode;
            if (!Int32.TryParse(splittedLines.Last(), out exitCode))
            {
                return null;
            }

            if (splittedLines.Length > 1)
            {
                remains = string.Join("\n", splittedLines.Take(splittedLines.Length - 1));
            }
            else
            {
                remains = string.Empty;
            }

            return exitCode;
        }

        private static T DeserializeFromJson<T>(string result)
        {
            return JsonSerializer.Deserialize<T>(result);
        }
    }
}

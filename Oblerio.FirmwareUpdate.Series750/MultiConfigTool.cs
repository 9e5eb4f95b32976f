/*
 * Reads the device's order number, firmware revision and hardware release index by running config
 * tools over SSH. Each read first confirms that the tool exists through a stat call, and the
 * answer is cached per tool name for the life of the instance. The tool then runs under sudo with
 * its exit status echoed on a final line, and the reply is split into that status and the first
 * output line. Failures are reported as exceptions, not return codes. The class opens no
 * connection scope of its own, so the caller must handle that.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Oblerio.FirmwareUpdate.Series750
{
    internal class MultiConfigTool
    {
        private readonly IController _sshNetController;
        /// <summary>
        /// Both positive and negative answers are cached, so a tool that was missing keeps throwing
        /// without being checked again.
        /// </summary>
        private readonly Dictionary<string, bool> _configToolAvailabilityLookup = new Dictionary<string, bool>();

        public MultiConfigTool(IController sshNetController, TimeSpan timeout)
        {
            Timeout = timeout;
            _sshNetController = sshNetController;
        }

        /// <summary>
        /// Returns the first output line as it is. A nonzero or unreadable exit status throws
        /// ConfigToolQueryException with that status text.
        /// </summary>
        public string ReadOrderNumber()
        {
            const string toolName = "get_coupler_details";
            AssertConfigToolAvailabilityOrThrow(toolName);

            const string arguments = "order-number";
            var commandText = CreateCommandTextWithArguments(toolName, arguments);

            var executionResult = SingleLineExecutionResult.Parse(
                _sshNetController.ExecuteSecureShellCommand(commandText, Timeout));

            if (executionResult.Failed)
            {
                throw new ConfigToolQueryException(toolName, executionResult.ExitCode);
            }

            return executionResult.Result;
        }

        /// <summary>
        /// Same flow as ReadOrderNumber, with the firmware-revision argument.
        /// </summary>
        public string ReadFirmwareRevision()
        {
            const string toolName = "get_coupler_details";
            AssertConfigToolAvailabilityOrThrow(toolName);

            const string arguments = "firmware-revision";
            var commandText = CreateCommandTextWithArguments(toolName, arguments);

            var executionResult = SingleLineExecutionResult.Parse(
                _sshNetController.ExecuteSecureShellCommand(commandText, Timeout));

            if (executionResult.Failed)
            {
                throw new ConfigToolQueryException(toolName, executionResult.ExitCode);
            }

            return executionResult.Result;
        }

        /// <summary>
        /// The first output line must parse as a byte (0 to 255). A value such as "256", or empty
        /// output, throws ConfigToolResultParsingException with the raw SSH reply attached.
        /// </summary>
        public byte ReadHardwareReleaseIndex()
        {
            const string toolName = "get_typelabel_value";
            AssertConfigToolAvailabilityOrThrow(toolName);

            const string arguments = "HWIDX";
            var commandText = CreateCommandTextWithArguments(toolName, arguments);

            var sshResult = _sshNetController.ExecuteSecureShellCommand(commandText, Timeout);
            var executionResult = SingleLineExecutionResult.Parse(sshResult);

            if (executionResult.Failed)
            {
                throw new ConfigToolQueryException(toolName, executionResult.ExitCode);
            }

            byte result;
            if (!byte.TryParse(executionResult.Result, out result))
            {
                throw new ConfigToolResultParsingException(toolName, commandText, executionResult.Result, sshResult);
            }

            return result;
        }

        /// <summary>
        /// The first call for a tool name costs an extra stat round trip, and later calls only read
        /// the cache.
        /// </summary>
        private void AssertConfigToolAvailabilityOrThrow(string toolName)
        {
            if (!_configToolAvailabilityLookup.ContainsKey(toolName))
            {
                var isConfigToolAvailable = IsConfigToolAvailable(toolName);
                _configToolAvailabilityLookup.Add(toolName, isConfigToolAvailable);
            }

            if (!_configToolAvailabilityLookup[toolName])
            {
                throw new ConfigToolNotAvailableException(toolName, string.Format("Config tool '{0}' is not available on the device.", toolName));
            }
        }

        /// <summary>
        /// stat exits nonzero when the path is missing, and any status other than "0" counts as
        /// unavailable. This check runs without sudo.
        /// </summary>
        private bool IsConfigToolAvailable(string toolName)
        {
            var command = string.Format("stat /etc/config-tools/{0}; echo -e \"\\n$?\"", toolName);
            var voidExecutionResult = VoidExecutionResult.Parse(
                _sshNetController.ExecuteSecureShellCommand(command, Timeout));

            return !voidExecutionResult.Failed;
        }

        private string CreateCommandTextWithArguments(string toolName, string arguments)
        {
            // For example, ("get_typelabel_value", "HWIDX") gives sudo
            // /etc/config-tools/get_typelabel_value HWIDX followed by the echo of $?.
            return string.Format("sudo /etc/config-tools/{0} {1}; echo -e \"\\n$?\"", toolName, arguments);
        }

        internal abstract class SshExecutionResult
        {
            public string ExitCode { get; protected set; }

            /// <summary>
            /// This is a string comparison, so a non-numeric last line also counts as failure.
            /// </summary>
            public bool Failed
            {
                get { return ExitCode != "0"; }
            }
        }

        internal class SingleLineExecutionResult : SshExecutionResult
        {
            public string Result { get; private set; }

            private SingleLineExecutionResult(string exitCode, string result)
            {
                ExitCode = exitCode;
                Result = result;
            }

            /// <summary>
            /// Splits only on '\n' and drops empty entries. The trimmed last line is the exit code,
            /// and the first line is the result only when there is more than one line, left
            /// untrimmed. For example, "ABC-123\n\n0\n" gives exit "0" and result "ABC-123", while
            /// "0" alone gives an empty result. An empty reply makes Last() throw
            /// InvalidOperationException.
            /// </summary>
            public static SingleLineExecutionResult Parse(string sshResultString)
            {
                var sshResultStringLines = sshResultString.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                var exitCode = sshResultStringLines.Last().Trim();
                var result = sshResultStringLines.Length > 1 ? sshResultStringLines[0] : string.Empty;

                return new SingleLineExecutionResult(exitCode, result);
            }
        }

        internal class VoidExecutionResult : SshExecutionResult
        {
            private VoidExecutionResult(string exitCode)
            {
                ExitCode = exitCode;
            }

            /// <summary>
            /// Keeps only the trimmed last line as the exit code, and an empty reply throws the
            /// same way as SingleLineExecutionResult.Parse.
            /// </summary>
            public static VoidExecutionResult Parse(string sshResultString)
            {
                var exitCode = sshResultString.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Last().Trim();
                return new VoidExecutionResult(exitCode);
            }
        }

        /// <summary>
        /// Timeout for every SSH command this class runs, including the availability checks.
        /// </summary>
        public TimeSpan Timeout { get; private set; }
    }
}

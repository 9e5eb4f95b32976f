using System;

namespace Oblerio.FirmwareUpdate.Series750
{
    /// <summary>
    /// Thrown when a config tool of the controller ran and ended with an exit code other than 0.
    /// </summary>
    public class ConfigToolQueryException : Exception
    {
        public ConfigToolQueryException(string toolName, string exitCode)
            : base(string.Format("Config tool '{0}' failed with exit code {1}.", toolName, exitCode))
        {
        }
    }

    /// <summary>
    /// Thrown when the output of a config tool cannot be parsed.
    /// </summary>
    public class ConfigToolResultParsingException : Exception
    {
        public ConfigToolResultParsingException(string toolName, string commandText, string result, string sshResult)
            : base(string.Format("Config tool '{0}' returned '{1}' for '{2}', which cannot be parsed. Output: {3}", toolName, result, commandText, sshResult))
        {
        }
    }

    /// <summary>
    /// Thrown when a config tool is not available on the controller.
    /// </summary>
    public class ConfigToolNotAvailableException : Exception
    {
        public ConfigToolNotAvailableException(string toolName, string message)
            : base(message)
        {
        }
    }
}

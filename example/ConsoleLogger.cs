using System;
using DaltaRen.Contract.Logging;

namespace Example
{
    /// <summary>
    /// The host's logger: writes the client's log lines to standard error (setting --log).
    /// </summary>
    public class ConsoleLogger : ILogger, ILoggerFactory
    {
        private readonly string _name;

        public ConsoleLogger(string name = "DRM")
        {
            _name = name;
        }

        public ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        public ILogger GetLogger(string name) => new ConsoleLogger(name);

        public void Trace(object message) => Write("TRACE", message);

        public void TraceFormat(string format, params object[] args) => WriteFormat("TRACE", format, args);

        public void Debug(object message) => Write("DEBUG", message);

        public void Debug(object message, Exception exception) => Write("DEBUG", message, exception);

        public void DebugFormat(string format, params object[] args) => WriteFormat("DEBUG", format, args);

        public void Info(object message) => Write("INFO", message);

        public void InfoFormat(string format, params object[] args) => WriteFormat("INFO", format, args);

        public void Warn(object message) => Write("WARN", message);

        public void Warn(object message, Exception exception) => Write("WARN", message, exception);

        public void WarnFormat(string format, params object[] args) => WriteFormat("WARN", format, args);

        public void Error(object message, Exception exception) => Write("ERROR", message, exception);

        public void ErrorFormat(string format, params object[] args) => WriteFormat("ERROR", format, args);

        public void Fatal(object message) => Write("FATAL", message);

        private void Write(string level, object message, Exception exception = null) =>
            Console.Error.WriteLine("{0} {1}: {2}{3}", level, _name, message, exception == null ? "" : " " + exception);

        private void WriteFormat(string level, string format, object[] args)
        {
            try
            {
                Write(level, string.Format(format, args));
            }
            catch (FormatException)
            {
                Write(level, format + " " + string.Join(", ", args));
            }
        }
    }
}

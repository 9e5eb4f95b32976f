using System;

namespace DaltaRen.Contract.Logging
{
    /// <summary>
    /// A logger that writes nothing; used when the host hands in no logger factory.
    /// </summary>
    public class EmptyLogger : ILogger
    {
        public void Trace(object message) { }

        public void TraceFormat(string format, params object[] args) { }

        public void Debug(object message) { }

        public void Debug(object message, Exception exception) { }

        public void DebugFormat(string format, params object[] args) { }

        public void Info(object message) { }

        public void InfoFormat(string format, params object[] args) { }

        public void Warn(object message) { }

        public void Warn(object message, Exception exception) { }

        public void WarnFormat(string format, params object[] args) { }

        public void Error(object message, Exception exception) { }

        public void ErrorFormat(string format, params object[] args) { }

        public void Fatal(object message) { }
    }
}

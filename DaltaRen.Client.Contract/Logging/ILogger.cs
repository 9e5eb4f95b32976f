using System;

namespace DaltaRen.Contract.Logging
{
    /// <summary>
    /// A logger of the host. Implementations tolerate format strings that do not fit their arguments.
    /// </summary>
    public interface ILogger
    {
        void Trace(object message);

        void TraceFormat(string format, params object[] args);

        void Debug(object message);

        void Debug(object message, Exception exception);

        void DebugFormat(string format, params object[] args);

        void Info(object message);

        void InfoFormat(string format, params object[] args);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void WarnFormat(string format, params object[] args);

        void Error(object message, Exception exception);

        void ErrorFormat(string format, params object[] args);

        void Fatal(object message);
    }
}

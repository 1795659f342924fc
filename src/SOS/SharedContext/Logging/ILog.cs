using System;

namespace SOS.SharedContext.Logging
{
    /// <summary>
    /// A named log. Messages are message templates: "{0}" and "{Name}" holes take the arguments in
    /// order, and a message without arguments is written as it is.
    /// </summary>
    public interface ILog
    {
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        void Debug(string format, params object[] args);

        void Debug(Exception exception, string format, params object[] args);

        void Info(string format, params object[] args);

        void Info(Exception exception, string format, params object[] args);

        void Warn(string format, params object[] args);

        void Warn(Exception exception, string format, params object[] args);

        void Warn(Exception exception);

        void Error(string format, params object[] args);

        void Error(Exception exception, string format, params object[] args);

        void Error(Exception exception);

        void Fatal(Exception exception, string format, params object[] args);

        void Fatal(Exception exception);
    }

    public interface ILogged
    {
        ILog Log { get; }
    }

    /// <summary>
    /// Base class that gives a class the log named after its type.
    /// </summary>
    public abstract class Logged : ILogged
    {
        private ILog log;

        public ILog Log
        {
            get { return log ?? (log = DorbeVex.SAgent.Context.I.LogManager.GetLog(GetType())); }
        }
    }

    /// <summary>
    /// Levels an operation reports at; Default is the log's normal level.
    /// </summary>
    public enum LogLevel
    {
        Default = 0,
        Detailed,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}

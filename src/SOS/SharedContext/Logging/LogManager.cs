/*
 * Hands out named logs that all write to one shared text file. GetLog caches one FileLog per name,
 * each at the manager's level. A FileLog drops messages below its level, renders the template with
 * Render and hands the text to the manager's Write. Write builds a line with time, level, thread
 * id and name and appends it to the file under a lock. NullLog's level lies above Fatal, so it
 * writes nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Caliburn.Micro;
using DorbeVex.Common;

namespace SOS.SharedContext.Logging
{
    public interface ILogManager
    {
        ILog NullLog { get; }

        LogSettings LogSettings { get; }

        IEventAggregator EventAggregator { get; }

        ILog GetLog(string name);

        ILog GetLog(Type type);

        ILog GetLog<T>();
    }

    /// <summary>
    /// Switches for the detailed logging of single transfer and scan steps.
    /// </summary>
    public class LogSettings
    {
        public bool LogCloudPackageFinalCRC { get; set; }

        public bool LogCloudPackageTransfering { get; set; }

        public bool LogDetectRansomware { get; set; }

        public bool LogProtectBatchByHash { get; set; }

        public bool LogUploadingToTargetCloudFile { get; set; }
    }

    /// <summary>
    /// Writes every log of the process into one file in the logs folder, at the level the settings
    /// name.
    /// </summary>
    public class LogManager : ILogManager
    {
        /// <summary>
        /// Keys use the default ordinal comparer, so names that differ only in case get separate
        /// logs, though all of them write to the same file.
        /// </summary>
        private readonly ConcurrentDictionary<string, ILog> logs = new ConcurrentDictionary<string, ILog>();
        /// <summary>
        /// Serializes appends from every log of this manager. Another LogManager on the same path
        /// has its own lock.
        /// </summary>
        private readonly object sync = new object();
        private readonly string path;
        private readonly LogLevel level;

        public LogManager()
            : this(Path.Combine(ApplicationSettings.LogsFolder, ApplicationSettings.LogFileName), ApplicationSettings.LogLevelE)
        {
        }

        public LogManager(string path, LogLevel level)
        {
            this.path = path;
            this.level = level;
            // The path must name a folder: for a bare file name GetDirectoryName gives an empty
            // string, which CreateDirectory rejects with an exception.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Fatal + 1 is 7, which no message level reaches, so this log's level test always
            // fails and its Is...Enabled flags are all false.
            NullLog = new FileLog(this, null, LogLevel.Fatal + 1);
            LogSettings = new LogSettings();
            EventAggregator = new EventAggregator();
        }

        public ILog NullLog { get; private set; }

        public LogSettings LogSettings { get; private set; }

        public IEventAggregator EventAggregator { get; private set; }

        public string LogFilePath
        {
            get { return path; }
        }

        public ILog GetLog(string name)
        {
            // A null name maps to the empty name, because ConcurrentDictionary keys cannot be
            // null.
            return logs.GetOrAdd(name ?? string.Empty, n => new FileLog(this, n, level));
        }

        public ILog GetLog(Type type)
        {
            return GetLog(type.FullName);
        }

        public ILog GetLog<T>()
        {
            return GetLog(typeof(T));
        }

        private void Write(string levelName, string name, string message, Exception exception)
        {
            // Gives lines such as "<local time> WARN  [7] Some.Type - text". Level names are
            // padded to five characters so the columns line up.
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ').Append(levelName.PadRight(5))
                .Append(" [").Append(Thread.CurrentThread.ManagedThreadId).Append("] ")
                .Append(name).Append(" - ").Append(message);
            // The exception's ToString, with its type, message and stack, follows on its own
            // lines.
            if (exception != null)
                line.AppendLine().Append(exception);
            lock (sync)
            {
                // The file is opened and closed for each message. IO errors, such as a locked
                // file, reach the code that logged.
                File.AppendAllText(path, line.AppendLine().ToString());
            }
        }

        /// <summary>
        /// Renders a message template: numbered holes index the arguments, a named hole takes the
        /// argument at its own position, and "{{" / "}}" stand for braces.
        /// </summary>
        public static string Render(string format, object[] args)
        {
            // With nothing to substitute, the template comes back untouched, so even "{{" stays
            // doubled.
            if (format == null || args == null || args.Length == 0)
                return format;
            var text = new StringBuilder();
            var next = 0;
            for (var i = 0; i < format.Length; i++)
            {
                var c = format[i];
                if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c)
                {
                    text.Append(c);
                    i++;
                    continue;
                }
                // Only '{' opens a hole. A lone '}', or a '{' with no later '}', is copied as it
                // stands.
                var end = c == '{' ? format.IndexOf('}', i) : -1;
                if (end < 0)
                {
                    text.Append(c);
                    continue;
                }
                // Leading '@' or '$' markers are dropped. Text after the first ':' becomes the
                // format, so "{Size:N0}" renders as "{0:N0}" would.
                var hole = format.Substring(i + 1, end - i - 1).TrimStart('@', '$');
                var colon = hole.IndexOf(':');
                var key = colon < 0 ? hole : hole.Substring(0, colon);
                int index;
                // NumberStyles.None accepts digits only, so "{Name}", "{-1}" or "{ 0}" fall back
                // to the hole's position.
                if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                    index = next;
                // next counts every hole, numbered or named. For "{User} copied {0} of {Count}"
                // with args (a, b, c), this gives a, a, then c.
                next++;
                // A hole whose index is past the last argument is copied verbatim, braces
                // included.
                if (index >= args.Length)
                    text.Append(format, i, end - i + 1);
                else
                    text.AppendFormat(CultureInfo.InvariantCulture, colon < 0 ? "{0}" : "{0:" + hole.Substring(colon + 1) + "}", args[index]);
                // The loop's i++ then steps past the closing brace.
                i = end;
            }
            return text.ToString();
        }

        private sealed class FileLog : ILog
        {
            private readonly LogManager owner;
            private readonly string name;
            private readonly LogLevel level;

            public FileLog(LogManager owner, string name, LogLevel level)
            {
                this.owner = owner;
                this.name = name;
                this.level = level;
            }

            public bool IsDebugEnabled
            {
                // Lower enum values are more verbose, so Default and Detailed enable every level.
                get { return level <= LogLevel.Debug; }
            }

            public bool IsInfoEnabled
            {
                get { return level <= LogLevel.Info; }
            }

            public bool IsWarnEnabled
            {
                get { return level <= LogLevel.Warn; }
            }

            public void Debug(string format, params object[] args) { Write(LogLevel.Debug, null, format, args); }

            public void Debug(Exception exception, string format, params object[] args) { Write(LogLevel.Debug, exception, format, args); }

            public void Info(string format, params object[] args) { Write(LogLevel.Info, null, format, args); }

            public void Info(Exception exception, string format, params object[] args) { Write(LogLevel.Info, exception, format, args); }

            public void Warn(string format, params object[] args) { Write(LogLevel.Warn, null, format, args); }

            public void Warn(Exception exception, string format, params object[] args) { Write(LogLevel.Warn, exception, format, args); }

            /// <summary>
            /// The exception's Message serves as the template with no arguments, so Render returns
            /// it unchanged, braces and all.
            /// </summary>
            public void Warn(Exception exception) { Write(LogLevel.Warn, exception, exception.Message, null); }

            public void Error(string format, params object[] args) { Write(LogLevel.Error, null, format, args); }

            public void Error(Exception exception, string format, params object[] args) { Write(LogLevel.Error, exception, format, args); }

            public void Error(Exception exception) { Write(LogLevel.Error, exception, exception.Message, null); }

            public void Fatal(Exception exception, string format, params object[] args) { Write(LogLevel.Fatal, exception, format, args); }

            public void Fatal(Exception exception) { Write(LogLevel.Fatal, exception, exception.Message, null); }

            private void Write(LogLevel messageLevel, Exception exception, string format, object[] args)
            {
                // The level test runs before Render, so suppressed messages are never formatted.
                // The written name is the enum name in upper case, e.g. "WARN".
                if (messageLevel >= level)
                    owner.Write(messageLevel.ToString().ToUpperInvariant(), name, Render(format, args), exception);
            }
        }
    }
}

/*
 * Times named units of work and logs their start and end, nesting them per thread. Creating an
 * Operation makes it the thread's current one, and Dispose makes its parent current again, so
 * operations are meant to be disposed innermost first, usually with using. OperationExtensions
 * chooses the parent and the log for any caller. Every message passes through the shared
 * Formatter, which indents it by depth and names the operation. Timed operations add calls, items
 * and time into one process-wide OperationStatistics.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SOS.SharedContext.Logging;

namespace SOS.Operations
{
    /// <summary>
    /// What an operation writes: its start, its end with the duration, and timings into the
    /// statistics.
    /// </summary>
    [Flags]
    public enum ReportLogModes
    {
        None = 0,
        ReportStart = 1,
        ReportEnd = 2,
        ReportExit = 4,
        Timing = 8,
        Duration = 16,
        Modified = 32,
        Debug = 64,
        /// <summary>
        /// Sums of flags: MONITOR is 10, TimingAndDuration is 24 and Default is 3, so the default
        /// writes start and end but adds nothing to the statistics.
        /// </summary>
        MONITOR = Timing | ReportEnd,
        TimingAndDuration = Timing | Duration,
        Default = ReportStart | ReportEnd
    }

    /// <summary>
    /// A named, timed piece of work. Operations nest: a new one's parent is the operation it was
    /// started from, or the current one of the thread, and it is the current one until disposed.
    /// </summary>
    public class Operation : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own current operation, so an operation started on
        /// another thread gets no parent from this one unless one is passed in.
        /// </summary>
        [ThreadStatic]
        private static Operation current;

        private readonly Stopwatch watch = Stopwatch.StartNew();
        private readonly Operation parent;
        private readonly ReportLogModes modes;
        private readonly LogLevel level;
        private bool disposed;

        static Operation()
        {
            Statistics = new OperationStatistics();
            Formatter = new OperationMessageFormatter();
        }

        public Operation(string name, long count, ReportLogModes modes, LogLevel level, ILog log, Operation parent)
        {
            Name = name;
            ItemsCount = count;
            this.modes = modes;
            this.level = level;
            this.parent = parent;
            // The log comes from the argument, else from the parent, else from the context's log
            // manager for Operation, so a nested operation writes where its parent writes.
            Log = log ?? (parent != null ? parent.Log : DorbeVex.SAgent.Context.I.LogManager.GetLog(typeof(Operation)));
            Depth = parent == null ? 0 : parent.Depth + 1;
            // From here until this operation is disposed, operations started on this thread
            // without an explicit parent nest under it.
            current = this;
            if (modes.HasFlag(ReportLogModes.ReportStart))
                Write(level, null, "started", null);
        }

        public static Operation Current
        {
            get { return current; }
            set { current = value; }
        }

        public static OperationStatistics Statistics { get; private set; }

        /// <summary>
        /// Write reads this on every call, so replacing it changes the text of every operation's
        /// later messages.
        /// </summary>
        public static OperationMessageFormatter Formatter { get; set; }

        public string Name { get; private set; }

        /// <summary>
        /// Settable after start; the value at Dispose is the one added to the statistics, and the
        /// formatter shows the value at each write.
        /// </summary>
        public long ItemsCount { get; set; }

        public int Depth { get; private set; }

        public ILog Log { get; private set; }

        public bool IsDebugEnabled
        {
            get { return Log.IsDebugEnabled; }
        }

        public TimeSpan Elapsed
        {
            get { return watch.Elapsed; }
        }

        /// <summary>
        /// When true, Dispose writes the whole shared statistics at Info, not just this operation's
        /// entry.
        /// </summary>
        public bool WriteStatisticsOnFinished { get; set; }

        public void Debug(string format, params object[] args)
        {
            Write(LogLevel.Debug, null, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, null, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write(LogLevel.Warn, null, format, args);
        }

        public void Warn(Exception exception)
        {
            Write(LogLevel.Warn, exception, exception.Message, null);
        }

        public void Warn(Exception exception, string format, params object[] args)
        {
            Write(LogLevel.Warn, exception, format, args);
        }

        public void Error(Exception exception)
        {
            Write(LogLevel.Error, exception, exception.Message, null);
        }

        public void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, null, format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            Write(LogLevel.Error, exception, format, args);
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the end line and timing are recorded once.
            if (disposed)
                return;
            disposed = true;
            watch.Stop();
            // Any of ReportEnd, ReportExit or Duration writes the end line with the elapsed time,
            // at the level given at creation.
            if ((modes & (ReportLogModes.ReportEnd | ReportLogModes.ReportExit | ReportLogModes.Duration)) != 0)
                Write(level, null, "finished in {0}", new object[] { watch.Elapsed });
            if ((modes & ReportLogModes.Timing) != 0)
                Statistics.Add(Name, ItemsCount, watch.Elapsed);
            if (WriteStatisticsOnFinished)
                Write(LogLevel.Info, null, "statistics: {0}", new object[] { Statistics });
            // The parent is restored only if this operation is still the current one on the
            // disposing thread; otherwise current is left unchanged.
            if (current == this)
                current = parent;
        }

        private void Write(LogLevel messageLevel, Exception exception, string format, object[] args)
        {
            var message = Formatter.Format(this, LogManager.Render(format, args));
            // Levels at or above Error go to Error, Warn to Warn, Info and Default to Info, and
            // any other level to Debug. So an operation created with the default level writes its
            // start and end as Info.
            if (messageLevel >= LogLevel.Error)
                Log.Error(exception, message);
            else if (messageLevel == LogLevel.Warn)
                Log.Warn(exception, message);
            else if (messageLevel == LogLevel.Info || messageLevel == LogLevel.Default)
                Log.Info(exception, message);
            else
                Log.Debug(exception, message);
        }
    }

    /// <summary>
    /// Prefixes a message with the operation's name, indented by its depth.
    /// </summary>
    public class OperationMessageFormatter
    {
        public virtual string Format(Operation operation, string message)
        {
            // Writes two spaces per depth, then the name, adding " x" and the count when the count
            // is positive. For example, depth 2, name Upload, count 5 and message started give "
            // [Upload x5] started".
            return string.Format("{0}[{1}{2}] {3}", new string(' ', operation.Depth * 2), operation.Name,
                operation.ItemsCount > 0 ? " x" + operation.ItemsCount : string.Empty, message);
        }
    }

    /// <summary>
    /// Calls, items and total time of timed operations, by name.
    /// </summary>
    public class OperationStatistics
    {
        /// <summary>
        /// Each array holds the number of calls, the number of items and the elapsed ticks, in that
        /// order.
        /// </summary>
        private readonly ConcurrentDictionary<string, long[]> entries = new ConcurrentDictionary<string, long[]>();

        public void Add(string name, long count, TimeSpan elapsed)
        {
            // A null name is counted under the empty key.
            var entry = entries.GetOrAdd(name ?? string.Empty, _ => new long[3]);
            // GetOrAdd guards only the lookup; the lock makes the three additions to one entry
            // happen together when threads add to the same name.
            lock (entry)
            {
                entry[0]++;
                entry[1] += count;
                entry[2] += elapsed.Ticks;
            }
        }

        public void Reset()
        {
            entries.Clear();
        }

        public override string ToString()
        {
            // Entries are sorted by name and joined with "; ", each written like "Upload: 2
            // call(s), 10 item(s), 00:00:03".
            return string.Join("; ", entries.OrderBy(e => e.Key)
                .Select(e => string.Format("{0}: {1} call(s), {2} item(s), {3}", e.Key, e.Value[0], e.Value[1], TimeSpan.FromTicks(e.Value[2]))));
        }
    }

    /// <summary>
    /// Starts operations from any object: the object's own log is used unless one is given, and an
    /// operation started from an operation nests in it.
    /// </summary>
    public static class OperationExtensions
    {
        /// <summary>
        /// CallerMemberName fills the name with the calling method's or property's name when none
        /// is passed.
        /// </summary>
        public static Operation Operation(this object owner, long count = 0, [CallerMemberName] string name = null,
            ReportLogModes modes = ReportLogModes.Default, LogLevel logLevel = LogLevel.Default, ILog log = null, bool silent = false)
        {
            // An Operation owner becomes the parent; any other owner nests under the thread's
            // current operation, or under none.
            var parent = owner as Operation ?? SOS.Operations.Operation.Current;
            // An ILogged owner lends its own log; an Operation owner yields null, so the
            // constructor falls back to the parent's log.
            var ownLog = log ?? (owner is Operation ? null : (owner as ILogged)?.Log);
            // silent clears every report and timing flag, whatever modes says.
            return new Operation(name, count, silent ? ReportLogModes.None : modes, logLevel, ownLog, parent);
        }

        public static Operation Operation(this object owner, string name, long count = 0,
            ReportLogModes modes = ReportLogModes.Default, LogLevel logLevel = LogLevel.Default, ILog log = null, bool silent = false)
        {
            return owner.Operation(count, name, modes, logLevel, log, silent);
        }

        public static Operation Operation(this object owner, string name, ReportLogModes modes,
            LogLevel logLevel = LogLevel.Default, ILog log = null)
        {
            return owner.Operation(0, name, modes, logLevel, log);
        }

        public static T Operation<T>(this object owner, string name, Func<T> func, long count = 0,
            ReportLogModes modes = ReportLogModes.Default, LogLevel logLevel = LogLevel.Default, ILog log = null, bool silent = false)
        {
            // The operation is disposed whether func returns or throws, so its end line and timing
            // are written either way.
            using (owner.Operation(count, name, modes, logLevel, log, silent))
            {
                return func();
            }
        }

        public static void Operation(this object owner, string name, Action action, long count = 0,
            ReportLogModes modes = ReportLogModes.Default, LogLevel logLevel = LogLevel.Default, ILog log = null, bool silent = false)
        {
            using (owner.Operation(count, name, modes, logLevel, log, silent))
            {
                action();
            }
        }
    }
}

/*
 * Writes CSV reports of a backup run from events on an event bus. CsvFileReport records every
 * uploaded, unchanged and failed file, and CsvFileErrorReport records only failures, tagged with
 * the run's session id. Each report creates its file, named from the backup type and start time,
 * and writes a header row in the constructor. It then appends one row per event under a lock on
 * the output. Dispose unsubscribes from the bus before closing the file. CsvFileReportRetention
 * parses that same name layout to delete old reports, so FileName and Keep must stay in step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Core.CsvFileReport
{
    /// <summary>
    /// Writes the values of a row of a CSV report, quoted where they need it.
    /// </summary>
    public class CsvFileReportWriter
    {
        public void WriteLine(TextWriter output, params object[] values)
        {
            // A field is quoted only if it holds a comma, quote or line break, with inner quotes
            // doubled: a"b becomes "a""b". A null value becomes an empty field. Invariant culture
            // keeps numbers and dates the same on every machine.
            output.WriteLine(string.Join(",", values.Select(v =>
            {
                var text = Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
                return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
            })));
        }
    }

    /// <summary>
    /// The report of a run's backup set: each file and what became of it, in a file named after
    /// the backup type and the start of the run.
    /// </summary>
    public class CsvFileReport : IDisposable
    {
        public const string DateFormat = "yyyyMMdd_HHmmss";

        /// <summary>
        /// Built with the private constructor, so output is null and Dispose returns at once; it
        /// can be used where a report is expected but none should be written.
        /// </summary>
        public static readonly IDisposable EmptyReport = new CsvFileReport();

        private readonly TextWriter output;
        private readonly CsvFileReportWriter writer;
        private readonly IEventBus bus;

        public CsvFileReport(string folder, DateTime now, BackupType type, CsvFileReportWriter writer, IEventBus bus, PmuSettings pmuSettings)
            : this(Path.Combine(folder, FileName(type, now)), writer, bus, "Path", "Size", "Modified", "Status")
        {
            bus.Event<FileUploaded>().Subscribe(OnUploaded);
            bus.Event<FileUnchanged>().Subscribe(OnUnchanged);
            bus.Event<FileFailed>().Subscribe(OnFailed);
        }

        protected CsvFileReport(string path, CsvFileReportWriter writer, IEventBus bus, params object[] header)
        {
            this.writer = writer;
            this.bus = bus;
            // StreamWriter creates or overwrites the file, so two runs of the same type started in
            // the same second share one file name.
            output = new StreamWriter(path);
            Write(header);
        }

        private CsvFileReport()
        {
        }

        public static string FileName(BackupType type, DateTime start)
        {
            // The type name, an underscore and the start time as yyyyMMdd_HHmmss, then .csv; Keep
            // parses exactly this layout back.
            return type + "_" + start.ToString(DateFormat, CultureInfo.InvariantCulture) + ".csv";
        }

        public void Dispose()
        {
            if (output == null)
                return;
            // Unsubscribing first stops new events from reaching Write, and the lock waits for any
            // row already being written before the writer is closed.
            bus.Unsubscribe(this);
            lock (output)
                output.Dispose();
        }

        protected void Write(params object[] values)
        {
            lock (output)
                writer.WriteLine(output, values);
        }

        private void OnUploaded(FileUploadedArgs e)
        {
            Write(e.Path, e.Size, e.ModificationTime, "Uploaded");
        }

        private void OnUnchanged(string path, long size, DateTime modified)
        {
            Write(path, size, modified, "Unchanged");
        }

        private void OnFailed(FileArgs e)
        {
            Write(e.Path, e.Size, e.ModificationTime, "Failed: " + e.Message);
        }
    }

    /// <summary>
    /// The report of a run's errors: each file that failed, with the run's session.
    /// </summary>
    public class CsvFileErrorReport : CsvFileReport
    {
        private readonly string sessionId;

        public CsvFileErrorReport(string folder, DateTime now, BackupType type, CsvFileReportWriter writer, IEventBus bus, PmuSettings pmuSettings, string sessionId)
            : base(Path.Combine(folder, FileName(type, now)), writer, bus, "Session", "Path", "Size", "Modified", "Error")
        {
            this.sessionId = sessionId;
            // The protected base constructor subscribes to nothing, so this report writes only
            // failure rows, through its own handler.
            bus.Event<FileFailed>().Subscribe(OnFailed);
        }

        private void OnFailed(FileArgs e)
        {
            Write(sessionId, e.Path, e.Size, e.ModificationTime, e.Message);
        }
    }

    public interface ICsvFileReportRetention
    {
        /// <summary>
        /// Deletes the reports of that backup type older than the days given.
        /// </summary>
        void Keep(BackupType type, int days);
    }

    public class CsvFileReportRetention : ICsvFileReportRetention
    {
        /// <summary>
        /// With no file names to look at, Keep on this instance deletes nothing.
        /// </summary>
        public static readonly ICsvFileReportRetention KeepAllways = new CsvFileReportRetention(new string[0]);

        private readonly string[] files;

        public CsvFileReportRetention(string[] files)
        {
            this.files = files;
        }

        public void Keep(BackupType type, int days)
        {
            // Only names that start with the type and an underscore and whose rest parses as the
            // date format are touched; any other file is skipped.
            var prefix = type + "_";
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                DateTime start;
                // Compared in local time: with days = 30, a report started more than 30 days ago
                // is deleted, and days = 0 deletes every report started before now.
                if (name.StartsWith(prefix, StringComparison.Ordinal)
                    && DateTime.TryParseExact(name.Substring(prefix.Length), CsvFileReport.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                    && start < DateTime.Now.AddDays(-days))
                    File.Delete(file);
            }
        }
    }
}

// Stand-in for Microsoft Exchange Server's mailbox databases and their management interface,
// which do not exist here. Each database is a folder in the server's data folder holding the
// database file (<name>.edb) and its transaction logs (*.log); the database's state and its last
// backups are noted in files of that folder beginning with a dot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Exchange
{
    public enum DatabaseStatus
    {
        Mounted,
        Dismounted,
        Failed
    }

    public class MailboxDatabase
    {
        public string Guid { get; set; }

        public string Name { get; set; }

        public string Server { get; set; }

        public string EdbFilePath { get; set; }

        public string LogFolderPath { get; set; }

        public DatabaseStatus Status { get; set; }

        public bool CircularLoggingEnabled { get; set; }

        public DateTime LastFullBackup { get; set; }

        public DateTime LastIncrementalBackup { get; set; }

        /// <summary>
        /// The database file and the transaction logs.
        /// </summary>
        public IEnumerable<string> Files()
        {
            return Directory.GetFiles(LogFolderPath).Where(f => !Path.GetFileName(f).StartsWith(".", StringComparison.Ordinal)).OrderBy(f => f, StringComparer.Ordinal);
        }

        public IEnumerable<string> LogFiles()
        {
            return Files().Where(f => string.Equals(Path.GetExtension(f), ".log", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The Exchange server of this machine, reached with an administrator's credentials.
    /// </summary>
    public class ExchangeServer
    {
        private const string StatusFile = ".status";
        private const string CircularLoggingFile = ".circular-logging";
        private const string FullBackupFile = ".last-full-backup";
        private const string IncrementalBackupFile = ".last-incremental-backup";
        private readonly string dataFolder;

        public ExchangeServer(string dataFolder, string user, string password)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                throw new UnauthorizedAccessException("Access denied for user '" + user + "'.");
            this.dataFolder = dataFolder;
        }

        public string Name
        {
            get { return Environment.MachineName; }
        }

        public IList<MailboxDatabase> GetMailboxDatabases()
        {
            if (!Directory.Exists(dataFolder))
                return new List<MailboxDatabase>();
            return Directory.GetDirectories(dataFolder).OrderBy(d => d, StringComparer.Ordinal).Select(Read).ToList();
        }

        /// <summary>
        /// Notes a backup of the database: a full backup, or an incremental one (its logs).
        /// </summary>
        public void SetBackupCompleted(string name, bool full, DateTime when)
        {
            File.WriteAllText(Path.Combine(dataFolder, name, full ? FullBackupFile : IncrementalBackupFile), when.Ticks.ToString());
        }

        /// <summary>
        /// Mounts, dismounts or fails a database of the server in that data folder.
        /// </summary>
        public static void SetStatus(string dataFolder, string name, DatabaseStatus status)
        {
            File.WriteAllText(Path.Combine(dataFolder, name, StatusFile), status.ToString());
        }

        private MailboxDatabase Read(string folder)
        {
            var name = Path.GetFileName(folder);
            var status = Path.Combine(folder, StatusFile);
            return new MailboxDatabase
            {
                Guid = NameGuid(name),
                Name = name,
                Server = Name,
                EdbFilePath = Path.Combine(folder, name + ".edb"),
                LogFolderPath = folder,
                Status = File.Exists(status) ? (DatabaseStatus)Enum.Parse(typeof(DatabaseStatus), File.ReadAllText(status).Trim()) : DatabaseStatus.Mounted,
                CircularLoggingEnabled = File.Exists(Path.Combine(folder, CircularLoggingFile)),
                LastFullBackup = Date(Path.Combine(folder, FullBackupFile)),
                LastIncrementalBackup = Date(Path.Combine(folder, IncrementalBackupFile))
            };
        }

        private static DateTime Date(string file)
        {
            return File.Exists(file) ? new DateTime(long.Parse(File.ReadAllText(file).Trim())) : default(DateTime);
        }

        private static string NameGuid(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant()))).ToString();
        }
    }
}

// Stand-in for Microsoft SQL Server (its default instance), which does not exist here. Each
// database is a folder in the server's data folder holding its data and log files; the
// database's state and its last full backup are noted in files of that folder beginning with a
// dot. A backup copies the database's files (a differential one, those changed since the last
// full backup) into the backup file it is given, a zip file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Microsoft.SqlServer
{
    public class SqlDatabase
    {
        public string Instance { get; set; }

        public string Name { get; set; }

        public bool Online { get; set; }

        public string Folder { get; set; }

        public DateTime LastFullBackup { get; set; }

        public IEnumerable<string> Files()
        {
            return Directory.GetFiles(Folder).Where(f => !Path.GetFileName(f).StartsWith(".", StringComparison.Ordinal)).OrderBy(f => f, StringComparer.Ordinal);
        }
    }

    public class SqlServerInstance
    {
        private const string StatusFile = ".status";
        private const string FullBackupFile = ".last-full-backup";
        private readonly string dataFolder;

        public SqlServerInstance(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public string Name
        {
            get { return Environment.MachineName; }
        }

        public IList<SqlDatabase> GetDatabases()
        {
            if (!Directory.Exists(dataFolder))
                return new List<SqlDatabase>();
            return Directory.GetDirectories(dataFolder).OrderBy(d => d, StringComparer.Ordinal).Select(folder => new SqlDatabase
            {
                Instance = Name,
                Name = Path.GetFileName(folder),
                Folder = folder,
                Online = !File.Exists(Path.Combine(folder, StatusFile)) || File.ReadAllText(Path.Combine(folder, StatusFile)).Trim() != "OFFLINE",
                LastFullBackup = File.Exists(Path.Combine(folder, FullBackupFile)) ? new DateTime(long.Parse(File.ReadAllText(Path.Combine(folder, FullBackupFile)).Trim()), DateTimeKind.Utc) : default(DateTime)
            }).ToList();
        }

        /// <summary>
        /// BACKUP DATABASE ... TO DISK: copies the database's files into the backup file, telling
        /// the bytes of the database read so far.
        /// </summary>
        public void Backup(string name, string toFile, bool differential, Action<long> progress)
        {
            var database = GetDatabases().FirstOrDefault(d => d.Name == name);
            if (database == null || !database.Online)
                throw new InvalidOperationException("Database '" + name + "' cannot be opened. It is offline.");
            Directory.CreateDirectory(Path.GetDirectoryName(toFile));
            var started = DateTime.UtcNow;
            long bytes = 0;
            using (var archive = ZipFile.Open(toFile, ZipArchiveMode.Create))
            {
                foreach (var file in database.Files().Where(f => !differential || File.GetLastWriteTimeUtc(f) >= database.LastFullBackup))
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    bytes += new FileInfo(file).Length;
                    progress(bytes);
                }
            }
            if (!differential)
                File.WriteAllText(Path.Combine(database.Folder, FullBackupFile), started.Ticks.ToString());
        }

        /// <summary>
        /// ALTER DATABASE ... SET ONLINE / OFFLINE, for a database of the server in that data
        /// folder.
        /// </summary>
        public static void SetOnline(string dataFolder, string name, bool online)
        {
            File.WriteAllText(Path.Combine(dataFolder, name, StatusFile), online ? "ONLINE" : "OFFLINE");
        }
    }
}

using System;
using System.Linq;
using DorbeVex.Common;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Core.ServerBackup.Core
{
    /// <summary>
    /// How a login backs up the databases of one kind of server, and the state of those backups,
    /// in the server_databases table: one row per database the login chose or backed up.
    /// </summary>
    public abstract class ServerDatabaseRepository
    {
        private readonly string kind;

        protected ServerDatabaseRepository(string login, string kind)
        {
            Login = login;
            this.kind = kind;
        }

        public string Login { get; private set; }

        /// <summary>
        /// Gives the database the login's settings and the dates of its last backups; a database
        /// the login never chose is not selected.
        /// </summary>
        public void Load(ServerDatabase database)
        {
            var row = Row(database);
            database.TempBackupFolder = ApplicationSettings.ServerBackupTempFolder;
            if (row == null)
                return;
            database.SelectedForBackup = row.As<bool>("selected");
            database.TempBackupFolder = row.As<string>("temp_folder") ?? database.TempBackupFolder;
            database.ScheduleType = row.As<DorbeVex.SAgent.Contracts.ScheduleTypes>("schedule");
            database.RetentionPolicyDays = row.As<long>("retention_days");
            database.RetentionPolicyKeepLatest = row.As<bool>("keep_latest");
            database.FullBackupDateKnown = Date(row.As<DateTime?>("last_full"));
            database.IncrementalBackupDateKnown = Date(row.As<DateTime?>("last_incremental"));
            Loaded(database, row);
        }

        /// <summary>
        /// Keeps the database's settings and backup dates.
        /// </summary>
        public virtual void Save(ServerDatabase database)
        {
            Update(database, "selected = ?, temp_folder = ?, schedule = ?, retention_days = ?, keep_latest = ?, last_full = ?, last_incremental = ?",
                database.SelectedForBackup, database.TempBackupFolder, database.ScheduleType, database.RetentionPolicyDays, database.RetentionPolicyKeepLatest,
                Date(database.FullBackupDateKnown), Date(database.IncrementalBackupDateKnown));
        }

        /// <summary>
        /// The folder, relative to the database's temp folder, of the backup that was made but
        /// not wholly uploaded; empty when there is none.
        /// </summary>
        public string LoadPendingBackupFolder(ServerDatabase database)
        {
            var row = Row(database);
            return row == null ? string.Empty : row.As<string>("pending_folder") ?? string.Empty;
        }

        public void SavePendingBackupFolder(ServerDatabase database, string folder)
        {
            Update(database, "pending_folder = ?", folder);
        }

        /// <summary>
        /// The folder of the last full backup, relative to the database's temp folder.
        /// </summary>
        public string LoadLastFullBackupFolder(ServerDatabase database)
        {
            var row = Row(database);
            return row == null ? string.Empty : row.As<string>("last_full_folder") ?? string.Empty;
        }

        public void SaveLastFullBackupFolder(ServerDatabase database, string folder)
        {
            Update(database, "last_full_folder = ?", folder);
        }

        public void SaveLastBackupDate(ServerDatabase database, DateTime when)
        {
            Update(database, "last_backup = ?", when);
        }

        protected virtual void Loaded(ServerDatabase database, DatabaseRow row)
        {
        }

        protected void Update(ServerDatabase database, string assignments, params object[] values)
        {
            var db = DB.Config();
            db.ExecuteNonQuery("INSERT OR IGNORE INTO server_databases (login, kind, server, name) VALUES (?, ?, ?, ?)", Login, kind, database.ServerUnit.Name, database.Name);
            db.ExecuteNonQuery("UPDATE server_databases SET " + assignments + " WHERE login = ? AND kind = ? AND server = ? AND name = ?",
                values.Concat(new object[] { Login, kind, database.ServerUnit.Name, database.Name }).ToArray());
        }

        /// <summary>
        /// A date as kept: none for the default date.
        /// </summary>
        protected static object Date(DateTime date)
        {
            return date == default(DateTime) ? null : (object)date;
        }

        protected static DateTime Date(DateTime? kept)
        {
            return kept.HasValue ? kept.Value.ToLocalTime() : default(DateTime);
        }

        private DatabaseRow Row(ServerDatabase database)
        {
            return DB.Config().ExecuteReader("SELECT * FROM server_databases WHERE login = ? AND kind = ? AND server = ? AND name = ?",
                Login, kind, database.ServerUnit.Name, database.Name).FirstOrDefault();
        }
    }
}

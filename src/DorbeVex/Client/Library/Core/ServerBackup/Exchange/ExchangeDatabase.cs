using System;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Common;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Core.ServerBackup.Exchange
{
    /// <summary>
    /// A mailbox database of the Exchange server.
    /// </summary>
    public class ExchangeDatabase : ServerDatabase
    {
        public ExchangeDatabase(ServerUnit serverUnit, string name)
            : base(serverUnit, name)
        {
        }

        /// <summary>
        /// When the Exchange server says the database's last full backup was taken.
        /// </summary>
        public DateTime FullBackupDateFromServer { get; set; }

        public DateTime IncrementalBackupDateFromServer { get; set; }

        /// <summary>
        /// Exchange drops committed logs itself, so incremental backups cannot be made.
        /// </summary>
        public bool CircularLoggingEnabled { get; set; }

        /// <summary>
        /// The latest backup stays on this machine after it is uploaded.
        /// </summary>
        public bool KeepLatestBackupLocal { get; set; }
    }

    /// <summary>
    /// The login's Exchange databases, and the administrator's credentials the Exchange server is
    /// reached with.
    /// </summary>
    public class ExchangeRepository : ServerDatabaseRepository
    {
        public ExchangeRepository(string login, WindowsCredentials credentials)
            : base(login, "Exchange")
        {
            Credentials = credentials;
        }

        public WindowsCredentials Credentials { get; private set; }

        public void SaveLastFullBackupDate(ExchangeDatabase database, DateTime date)
        {
            database.FullBackupDateKnown = date;
            Update(database, "last_full = ?", Date(date));
        }

        public override void Save(ServerDatabase database)
        {
            base.Save(database);
            var exchangeDatabase = database as ExchangeDatabase;
            if (exchangeDatabase != null)
                Update(database, "keep_local = ?", exchangeDatabase.KeepLatestBackupLocal);
        }

        protected override void Loaded(ServerDatabase database, DatabaseRow row)
        {
            var exchangeDatabase = database as ExchangeDatabase;
            if (exchangeDatabase != null)
                exchangeDatabase.KeepLatestBackupLocal = row.As<bool>("keep_local");
        }
    }
}

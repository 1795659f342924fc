/*
 * Lists the Exchange server's mailbox databases and merges each one with what the login saved for
 * it in the repository. Every call to Server() builds a new ExchangeServer from the repository's
 * administrator credentials. GetKnownDatabases reads the server's list once and keeps it for the
 * life of the manager, while Find asks the server again on each call. Disposing the manager
 * disposes the shadow copy backup it was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ShadowCopy;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common;
using Microsoft.Exchange;

namespace DorbeVex.Client.Library.Core.ServerBackup.Exchange
{
    /// <summary>
    /// The mailbox databases of this machine's Exchange server, as the login backs them up.
    /// </summary>
    public class ExchangeManager : IDisposable
    {
        /// <summary>
        /// Null until GetKnownDatabases first runs. After that the same list is returned, so
        /// databases added to or dropped from the server later are not seen through this field.
        /// </summary>
        private IList<ExchangeDatabase> databases;

        public ExchangeManager(IVssBackup vss, ExchangeRepository repository)
        {
            Vss = vss;
            Repository = repository;
        }

        public IVssBackup Vss { get; private set; }

        public ExchangeRepository Repository { get; private set; }

        public string WriterName
        {
            get { return Vss.WriterName; }
        }

        /// <summary>
        /// The databases the login chose, online or not.
        /// </summary>
        public IList<ExchangeDatabase> LoadDatabasesForBackup()
        {
            return GetKnownDatabases().Where(d => d.SelectedForBackup).ToList();
        }

        /// <summary>
        /// Every database of the server, read once.
        /// </summary>
        public IList<ExchangeDatabase> GetKnownDatabases()
        {
            // The ?? assignment caches the list on the first call. If reading throws, the field
            // stays null and the next call tries again.
            return databases ?? (databases = Server().GetMailboxDatabases().Select(ToDatabase).ToList());
        }

        /// <summary>
        /// The server's own record of the database.
        /// </summary>
        public MailboxDatabase Find(ExchangeDatabase database)
        {
            // Matches by Guid against a fresh list rather than the cached one. FirstOrDefault
            // gives the type's default value when no database has that Guid.
            return Server().GetMailboxDatabases().FirstOrDefault(d => d.Guid == database.DatabaseID);
        }

        public ExchangeServer Server()
        {
            try
            {
                return new ExchangeServer(ApplicationSettings.ExchangeDataFolder, Repository.Credentials.DomainAndLogin, Repository.Credentials.Password);
            }
            catch (UnauthorizedAccessException e)
            {
                // Only an access refusal is turned into a CredentialException, with the original
                // kept as the inner exception. Any other failure passes through unchanged.
                throw new CredentialException(e.Message, e);
            }
        }

        public void Dispose()
        {
            Vss.Dispose();
        }

        private ExchangeDatabase ToDatabase(MailboxDatabase mailboxDatabase)
        {
            // Only the Dismounted status counts as offline. Size adds up the lengths of every file
            // the database lists, and FileInfo.Length throws for a file that is missing.
            var database = new ExchangeDatabase(new ServerUnit(mailboxDatabase.Server), mailboxDatabase.Name)
            {
                DatabaseID = mailboxDatabase.Guid,
                DatabaseFile = mailboxDatabase.EdbFilePath,
                Offline = mailboxDatabase.Status == DatabaseStatus.Dismounted,
                CircularLoggingEnabled = mailboxDatabase.CircularLoggingEnabled,
                FullBackupDateFromServer = mailboxDatabase.LastFullBackup,
                IncrementalBackupDateFromServer = mailboxDatabase.LastIncrementalBackup,
                Size = mailboxDatabase.Files().Sum(f => new FileInfo(f).Length)
            };
            // When the .edb file is missing, the current time is used, so such a database reads as
            // modified now.
            database.ModificationTime = File.Exists(mailboxDatabase.EdbFilePath) ? File.GetLastWriteTime(mailboxDatabase.EdbFilePath) : DateTime.Now;
            // Runs after the server's values are set, so Repository.Load fills in what the login
            // saved for this database.
            Repository.Load(database);
            return database;
        }
    }
}

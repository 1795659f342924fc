using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ShadowCopy;
using DorbeVex.Client.Library.Exceptions;

namespace DorbeVex.Client.Library.Core.ServerBackup.Exchange
{
    /// <summary>
    /// One backup of a mailbox database: its files are copied from a shadow copy into a folder of
    /// the database's temp folder, which stays pending until the upload succeeds. A full backup
    /// takes the database file and every log, in a folder of its own under the database's; an
    /// incremental one takes the logs written since the last backup, in a folder inside the last
    /// full backup's. The files go to the cloud under the same folders.
    /// </summary>
    public class ExchangeBackupManager : IDisposable
    {
        public const string FOLDER_NAME_SUFIX = BackupFolderNames.FullSuffix;
        private const string LocalCopyFolder = "LocalCopy";
        private readonly IBackupSession session;
        private readonly ExchangeDatabase database;
        private readonly ExchangeManager manager;

        public ExchangeBackupManager(IBackupSession session, ExchangeDatabase database, ExchangeManager manager, bool isFullBackup)
        {
            this.session = session;
            this.database = database;
            this.manager = manager;
            IsFullBackup = isFullBackup;
            CloudFolderPath = string.Empty;
        }

        public event EventHandler<PrepareBackupEventArgs> OnPrepareBackupStarted;

        public event EventHandler<BackupProgressEventArgs> OnPreparingBackupProgress;

        public bool IsFullBackup { get; set; }

        public IVssBackup Vss
        {
            get { return manager.Vss; }
        }

        /// <summary>
        /// The folder of this backup, relative to the database's temp folder; the files go to the
        /// cloud under it.
        /// </summary>
        public string CloudFolderPath { get; private set; }

        public bool AnyFileWasUploadedToTempLocation { get; private set; }

        public bool IsDbInFaultedState()
        {
            var mailboxDatabase = manager.Find(database);
            return mailboxDatabase != null && mailboxDatabase.Status == Microsoft.Exchange.DatabaseStatus.Failed;
        }

        public string GetPendingBackupFolder()
        {
            return manager.Repository.LoadPendingBackupFolder(database);
        }

        public void SavePendingFolder(string path)
        {
            manager.Repository.SavePendingBackupFolder(database, path);
        }

        public void ClearPendingBackupFolder()
        {
            SavePendingFolder(string.Empty);
        }

        /// <summary>
        /// Drops a backup that was not wholly uploaded: its files in the cloud and on this machine.
        /// </summary>
        public void PurgePendingBackupFolder(string path)
        {
            session.Account.BackupServer.DeleteVersions(path, session.BackupTerminationToken);
            var folder = GetTempFolderPath(path, database);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ClearPendingBackupFolder();
        }

        /// <summary>
        /// Copies the backup's files into its folder; the files with the paths they have in the
        /// cloud.
        /// </summary>
        public IEnumerable<ExchangeBackupsetFile> GetBackupsetFiles()
        {
            var mailboxDatabase = manager.Find(database);
            if (mailboxDatabase == null)
                throw new ServerException("Database " + database.Name + " is not on the server.", null);
            var lastFull = manager.Repository.LoadLastFullBackupFolder(database);
            IsFullBackup = IsFullBackup || string.IsNullOrEmpty(lastFull);
            CloudFolderPath = IsFullBackup
                ? BackupFolderNames.Relative(database.Name, BackupFolderNames.New(true))
                : Path.Combine(lastFull, BackupFolderNames.New(false));
            var since = database.IncrementalBackupDateKnown > database.FullBackupDateKnown ? database.IncrementalBackupDateKnown : database.FullBackupDateKnown;
            var sources = IsFullBackup
                ? mailboxDatabase.Files()
                : mailboxDatabase.LogFiles().Where(f => File.GetLastWriteTime(f) >= since);
            var folder = GetTempFolderPath(CloudFolderPath, database);
            Directory.CreateDirectory(folder);
            SavePendingFolder(CloudFolderPath);

            var files = new List<ExchangeBackupsetFile>();
            foreach (var source in sources)
            {
                if (session.IsUserCanceled)
                    throw new BackupCanceledException();
                var target = Path.Combine(folder, Path.GetFileName(source));
                Raise(OnPrepareBackupStarted, new PrepareBackupEventArgs(target, new FileInfo(source).Length));
                long reported = 0;
                Vss.CopyFile(source, target, copied =>
                {
                    Raise(OnPreparingBackupProgress, new BackupProgressEventArgs(copied - reported));
                    reported = copied;
                });
                AnyFileWasUploadedToTempLocation = true;
                files.Add(new ExchangeBackupsetFile(target, Path.Combine(CloudFolderPath, Path.GetFileName(source)), Vss));
            }
            return files;
        }

        /// <summary>
        /// Ends the shadow copy; Exchange notes the backup on the database.
        /// </summary>
        public void FinalizeVssBackup()
        {
            Vss.BackupComplete();
            manager.Server().SetBackupCompleted(database.Name, IsFullBackup, DateTime.Now);
        }

        /// <summary>
        /// The upload succeeded: the backup is no longer pending, and its date is kept.
        /// </summary>
        public void SetBackupSucceeded()
        {
            if (IsFullBackup)
            {
                database.FullBackupDateKnown = DateTime.Now;
                SaveLastFullBackupFolder(CloudFolderPath);
            }
            else
            {
                database.IncrementalBackupDateKnown = DateTime.Now;
            }
            manager.Repository.Save(database);
            ClearPendingBackupFolder();
        }

        public void SaveLastBackupDate()
        {
            manager.Repository.SaveLastBackupDate(database, DateTime.Now);
        }

        public void SaveLastFullBackupFolder(string path)
        {
            manager.Repository.SaveLastFullBackupFolder(database, path);
        }

        /// <summary>
        /// Reads the dates of the last backups that Exchange noted on the database.
        /// </summary>
        public void SetActualDatabaseDates()
        {
            var mailboxDatabase = manager.Find(database);
            if (mailboxDatabase == null)
                return;
            database.FullBackupDateFromServer = mailboxDatabase.LastFullBackup;
            database.IncrementalBackupDateFromServer = mailboxDatabase.LastIncrementalBackup;
        }

        /// <summary>
        /// Keeps the date of the last full or incremental backup the database has now.
        /// </summary>
        public void SaveActualDatabaseBackupDate(bool isFull)
        {
            if (isFull)
                manager.Repository.SaveLastFullBackupDate(database, database.FullBackupDateKnown);
            else
                manager.Repository.Save(database);
        }

        /// <summary>
        /// The folder on this machine of a path relative to the database's temp folder.
        /// </summary>
        public static string GetTempFolderPath(string path, ServerDatabase database)
        {
            return Path.Combine(database.TempBackupFolder, path.TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Where the latest backups of the database are kept on this machine.
        /// </summary>
        public static string GetLocalCopyFolderPath(string name, ExchangeDatabase database)
        {
            return Path.Combine(database.TempBackupFolder, LocalCopyFolder, name);
        }

        /// <summary>
        /// Where the files of a backup folder in the temp folder are kept on this machine: the
        /// same folders under the local copy folder.
        /// </summary>
        public static string GetLocalCopyFolderPath(string folder)
        {
            var runs = new Stack<string>();
            var databaseFolder = folder.TrimEnd(Path.DirectorySeparatorChar);
            while (BackupFolderNames.IsRun(Path.GetFileName(databaseFolder)))
            {
                runs.Push(Path.GetFileName(databaseFolder));
                databaseFolder = Path.GetDirectoryName(databaseFolder);
            }
            var parts = new List<string> { Path.GetDirectoryName(databaseFolder), LocalCopyFolder, Path.GetFileName(databaseFolder) };
            parts.AddRange(runs);
            return Path.Combine(parts.ToArray());
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}

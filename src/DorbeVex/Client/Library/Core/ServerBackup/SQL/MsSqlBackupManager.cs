using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.ServerBackup.SQL
{
    /// <summary>
    /// One backup of a SQL Server database: SQL Server writes it into a folder of the database's
    /// temp folder, which stays pending until the upload succeeds. In the cloud the backup lies
    /// under the instance and the database, in a folder named by the time it began.
    /// </summary>
    public class MsSqlBackupManager
    {
        private readonly IBackupSession session;
        private readonly Account account;
        private readonly MsSqlDatabase database;
        private readonly MsSqlRepository repository;
        private readonly MsSqlManager manager;
        private readonly bool full;
        private string cloudFolderPath;

        public MsSqlBackupManager(IBackupSession session, Account account, MsSqlDatabase database, MsSqlRepository repository, MsSqlManager manager, bool full)
        {
            this.session = session;
            this.account = account;
            this.database = database;
            this.repository = repository;
            this.manager = manager;
            this.full = full;
        }

        public event EventHandler<PrepareBackupEventArgs> OnPrepareBackupStarted;

        public event EventHandler<BackupProgressEventArgs> OnPreparingBackupProgress;

        public event EventHandler<PrepareBackupCompletedEventArgs> OnPreparingCompleted;

        public string GetPendingBackupFolder()
        {
            return repository.LoadPendingBackupFolder(database);
        }

        /// <summary>
        /// Drops a backup that was not wholly uploaded: its files in the cloud and on this machine.
        /// </summary>
        public void PurgePendingBackupFolder(string path)
        {
            account.BackupServer.DeleteFolder(path, session.BackupTerminationToken);
            var folder = TempFolder(path);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            repository.SavePendingBackupFolder(database, string.Empty);
        }

        /// <summary>
        /// Has SQL Server back the database up (a differential backup unless full); the files of
        /// the backup.
        /// </summary>
        public List<DataUnit> GetBackupsetFiles()
        {
            cloudFolderPath = BackupFolderNames.Relative(database.InstanceName, database.Name, BackupFolderNames.New());
            var folder = TempFolder(cloudFolderPath);
            repository.SavePendingBackupFolder(database, cloudFolderPath);
            Raise(OnPrepareBackupStarted, new PrepareBackupEventArgs(database.Name, database.Size));
            long reported = 0;
            var written = manager.Server.Backup(database.Name, folder, !full, bytes =>
            {
                Raise(OnPreparingBackupProgress, new BackupProgressEventArgs(bytes - reported));
                reported = bytes;
            });
            Raise(OnPreparingCompleted, new PrepareBackupCompletedEventArgs(database.Name, reported));
            return written.Select(f => (DataUnit)new MSSqlBackupsetFile(f, Path.Combine(cloudFolderPath, Path.GetFileName(f)))).ToList();
        }

        /// <summary>
        /// Keeps the time of this differential backup.
        /// </summary>
        public void UpdateLastBackupTime()
        {
            database.IncrementalBackupDateKnown = DateTime.Now;
            repository.Save(database);
        }

        /// <summary>
        /// The upload succeeded: the backup is no longer pending, and a full backup's date is
        /// kept.
        /// </summary>
        public void SetBackupSucceeded()
        {
            if (full)
            {
                database.FullBackupDateKnown = DateTime.Now;
                repository.Save(database);
            }
            repository.SavePendingBackupFolder(database, string.Empty);
            repository.SaveLastBackupDate(database, DateTime.Now);
        }

        /// <summary>
        /// Ends the backup: the files of a backup that is no longer pending are deleted from the
        /// temp folder.
        /// </summary>
        public void BackupCompleted()
        {
            if (cloudFolderPath != null && string.IsNullOrEmpty(GetPendingBackupFolder()) && Directory.Exists(TempFolder(cloudFolderPath)))
                Directory.Delete(TempFolder(cloudFolderPath), true);
        }

        private string TempFolder(string path)
        {
            return Path.Combine(database.TempBackupFolder, path.TrimStart(Path.DirectorySeparatorChar));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}

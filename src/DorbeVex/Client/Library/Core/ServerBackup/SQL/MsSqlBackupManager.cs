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
    /// One backup of a SQL Server database: SQL Server writes it into a file named after the run
    /// in the database's folder of the temp folder, which stays pending until the upload
    /// succeeds. The file goes to the cloud under the instance's and the database's folders.
    /// </summary>
    public class MsSqlBackupManager
    {
        private readonly IBackupSession session;
        private readonly Account account;
        private readonly MsSqlDatabase database;
        private readonly MsSqlRepository repository;
        private readonly MsSqlManager manager;
        private readonly bool full;
        private string cloudPath;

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
        /// Drops a backup that was not wholly uploaded: its file in the cloud and on this machine.
        /// </summary>
        public void PurgePendingBackupFolder(string path)
        {
            account.BackupServer.DeleteVersions(path, session.BackupTerminationToken);
            File.Delete(TempFile(path));
            repository.SavePendingBackupFolder(database, string.Empty);
        }

        /// <summary>
        /// Has SQL Server back the database up (a differential backup unless full); the backup
        /// file.
        /// </summary>
        public List<DataUnit> GetBackupsetFiles()
        {
            cloudPath = BackupFolderNames.Relative(database.InstanceName, database.Name, BackupFolderNames.New(full));
            var file = TempFile(cloudPath);
            repository.SavePendingBackupFolder(database, cloudPath);
            Raise(OnPrepareBackupStarted, new PrepareBackupEventArgs(database.Name, database.Size));
            long reported = 0;
            manager.Server.Backup(database.Name, file, !full, bytes =>
            {
                Raise(OnPreparingBackupProgress, new BackupProgressEventArgs(bytes - reported));
                reported = bytes;
            });
            Raise(OnPreparingCompleted, new PrepareBackupCompletedEventArgs(database.Name, reported));
            return new List<DataUnit> { new MSSqlBackupsetFile(file, cloudPath) };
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
        /// Ends the backup: the file of a backup that is no longer pending is deleted from the temp
        /// folder.
        /// </summary>
        public void BackupCompleted()
        {
            if (cloudPath != null && string.IsNullOrEmpty(GetPendingBackupFolder()))
                File.Delete(TempFile(cloudPath));
        }

        private string TempFile(string path)
        {
            return Path.Combine(database.TempBackupFolder, path);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}

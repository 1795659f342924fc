using System;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.ServerBackup.Core
{
    /// <summary>
    /// The server (or instance) a database belongs to.
    /// </summary>
    public class ServerUnit
    {
        public ServerUnit(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A database of a server this machine runs: what the server says of it, and how the login
    /// backs it up.
    /// </summary>
    public class ServerDatabase : ContainerDataUnit
    {
        public ServerDatabase(ServerUnit serverUnit, string name)
            : base(name)
        {
            ServerUnit = serverUnit;
        }

        public ServerUnit ServerUnit { get; private set; }

        public string InstanceName
        {
            get { return ServerUnit.Name; }
        }

        public string DatabaseID { get; set; }

        /// <summary>
        /// The database's main file.
        /// </summary>
        public string DatabaseFile { get; set; }

        public bool Offline { get; set; }

        public bool SelectedForBackup { get; set; }

        public ScheduleTypes ScheduleType { get; set; }

        /// <summary>
        /// The folder the database's backups are staged in before they are uploaded.
        /// </summary>
        public string TempBackupFolder { get; set; }

        /// <summary>
        /// When the last full backup the agent made of the database was taken.
        /// </summary>
        public DateTime FullBackupDateKnown { get; set; }

        public DateTime IncrementalBackupDateKnown { get; set; }

        /// <summary>
        /// Runs older than this many days are deleted from the cloud; 0 keeps them all.
        /// </summary>
        public long RetentionPolicyDays { get; set; }

        /// <summary>
        /// Only the latest run is kept in the cloud.
        /// </summary>
        public bool RetentionPolicyKeepLatest { get; set; }

        public bool CanRetent()
        {
            return RetentionPolicyKeepLatest || RetentionPolicyDays > 0;
        }

        /// <summary>
        /// A run that is not incremental, or one with no full backup to build on, makes a full
        /// backup.
        /// </summary>
        public bool IsFullBackup(BackupType backupType)
        {
            return !backupType.HasAll(BackupType.Incremental) || FullBackupDateKnown == default(DateTime);
        }

        /// <summary>
        /// Under the old scheduling a database backs itself up once a day: a run is due when the
        /// kind of backup it makes was not made today.
        /// </summary>
        public bool IsBackupRequired(BackupType backupType)
        {
            var last = IsFullBackup(backupType) ? FullBackupDateKnown : IncrementalBackupDateKnown;
            return last.Date != DateTime.Now.Date;
        }
    }

    /// <summary>
    /// A step of making a database's backup file started: the file and the bytes it will have.
    /// </summary>
    public class PrepareBackupEventArgs : EventArgs
    {
        public PrepareBackupEventArgs(string fileName, long size)
        {
            FileName = fileName;
            Size = size;
        }

        public string FileName { get; private set; }

        public long Size { get; private set; }
    }

    /// <summary>
    /// Bytes of the backup file written since the last report.
    /// </summary>
    public class BackupProgressEventArgs : EventArgs
    {
        public BackupProgressEventArgs(long progress)
        {
            Progress = progress;
        }

        public long Progress { get; private set; }
    }

    /// <summary>
    /// A backup file is ready: the file and the bytes of the database it holds.
    /// </summary>
    public class PrepareBackupCompletedEventArgs : EventArgs
    {
        public PrepareBackupCompletedEventArgs(string fileName, long processedSize)
        {
            FileName = fileName;
            ProcessedSize = processedSize;
        }

        public string FileName { get; private set; }

        public long ProcessedSize { get; private set; }
    }
}

using System;

namespace SOS.Contracts.CentralManagement.DataContracts
{
    public enum EventType
    {
        BackupStarted,
        ProgressPulse,
        BackupSuccessful,
        BackupFailed,
        BackupCanceled
    }

    /// <summary>
    /// Whether a computer reports its backups to Central Management, and how often.
    /// </summary>
    public class Settings
    {
        public bool DoSendEvents { get; set; }

        /// <summary>
        /// Seconds between progress pulses.
        /// </summary>
        public int PingInterval { get; set; }
    }

    /// <summary>
    /// One report of a backup run to Central Management.
    /// </summary>
    public class Event
    {
        public string AccountName { get; set; }

        public string SystemName { get; set; }

        public DateTime ClientDate { get; set; }

        public EventType EventType { get; set; }

        public EventBackupType EventBackupType { get; set; }

        public bool IsScheduled { get; set; }

        public string BackupId { get; set; }

        public string JobName { get; set; }

        public string BackupSummary { get; set; }

        public int Progress { get; set; }

        /// <summary>
        /// Seconds since the run started.
        /// </summary>
        public long BackupDuration { get; set; }

        public long UploadedFilesCount { get; set; }

        public long UploadedFilesSize { get; set; }

        public long ErrorFilesCount { get; set; }

        public long ErrorFilesSize { get; set; }

        public long UnchangedFilesCount { get; set; }

        public long UnchangedFilesSize { get; set; }

        public long ModifiedFilesCount { get; set; }

        public long ModifiedFilesSize { get; set; }

        public long TotalFilesCount { get; set; }

        public long TotalFilesSize { get; set; }

        public FileLevelErrorDetails[] FileLevelErrorsDetails { get; set; }

        public FileLevelErrorDetails[] FileLevelWarningDetails { get; set; }
    }

    /// <summary>
    /// One error (or warning) of a run and the files it hit.
    /// </summary>
    public class FileLevelErrorDetails
    {
        public string BackupId { get; set; }

        public int BackupScopeErrorId { get; set; }

        public string ErrorDescription { get; set; }

        public string[] TopItemsAffected { get; set; }

        public int TotalItemsAffected { get; set; }
    }
}

/*
 * Holds a snapshot of a running backup's counters, mostly paired count and size fields per
 * category, for the monitors that receive it through the NotifyBackupStateChanged and Ping
 * callbacks of IAgentMonitor. It has no behaviour: every member is an auto-property and the
 * numbers start at zero. No constructor fills Fails or FileStatuses, so they stay null until a
 * sender sets them. FileState describes one file, and its Status is free text rather than a
 * FileStatus value.
 */
using System;
using System.Collections.Generic;
using SOS.Contracts.Infiniscale.EmailRelay;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// The counters of a running backup as the statistics see them.
    /// </summary>
    public class BackupStateCounters
    {
        public long UploadedFilesCount { get; set; }

        public long UploadedFilesSize { get; set; }

        public long UploadedActualFilesSize { get; set; }

        public long UnchangedFilesCount { get; set; }

        public long UnchangedFilesSize { get; set; }

        public long FailedFilesCount { get; set; }

        public long FailedFilesSize { get; set; }

        public long TotalFilesCount { get; set; }

        public long TotalFilesSize { get; set; }

        public long LocallyProtectedFilesCount { get; set; }

        public long LocallyProtectedFilesSize { get; set; }

        public long BackupsetFilesCount { get; set; }

        public long BackupsetFilesSize { get; set; }

        public long ModifiedFilesCount { get; set; }

        public long ModifiedFilesSize { get; set; }

        public long CurrentProgress { get; set; }

        public long DatabasesUploaded { get; set; }

        public long DatabasesUploadedSize { get; set; }

        public long CurrentStepSizeToProcess { get; set; }

        public long FailedDatabaseCount { get; set; }

        public long FailedDataBaseSize { get; set; }

        public bool IsCanceled { get; set; }

        public string Error { get; set; }

        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Null unless the sender sets it, so readers check it before iterating.
        /// </summary>
        public List<FailTypeInfo> Fails { get; set; }

        public FileState[] FileStatuses { get; set; }

        /// <summary>
        /// Null until a file has been reported.
        /// </summary>
        public FileState LastUpdatedFile { get; set; }

        /// <summary>
        /// The same pair of fields as BackupSummary's ProgressPercent and IsProgressPercent.
        /// </summary>
        public int ProgressPercent { get; set; }

        public bool IsProgressPercent { get; set; }
    }

    /// <summary>
    /// One file in progress.
    /// </summary>
    public class FileState
    {
        public string Name { get; set; }

        public long Size { get; set; }

        public long Progress { get; set; }

        public string Status { get; set; }
    }
}

using System;
using System.Collections.Generic;
using DorbeVex.Client.Library.Core.FileFolderPolicy;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// The counters of a backup run, fed by the events of its bus.
    /// </summary>
    public interface IBackupStatistics : IDisposable
    {
        int ProgressPercent { get; }

        bool IsProgressPercent { get; }

        long UploadedFilesCount { get; }

        long UploadedFilesSize { get; }

        /// <summary>
        /// The bytes that were sent for the uploaded files.
        /// </summary>
        long UploadedFilesSizeTransfered { get; }

        long FailedFilesCount { get; }

        long FailedFilesSize { get; }

        long UnchangedFilesCount { get; }

        long UnchangedFilesSize { get; }

        long TotalFilesCount { get; }

        long TotalFilesSize { get; }

        long BackupsetFilesCount { get; set; }

        long BackupsetFilesSize { get; set; }

        long ModifiedFilesCount { get; }

        long ModifiedFilesSize { get; }

        /// <summary>
        /// The bytes of the files uploaded and of those that were unchanged.
        /// </summary>
        long UploadAndUnchangedSize { get; }

        bool IsBackupCanceled { get; }

        bool IsBackupFailed { get; }

        bool IsPolicyApplied { get; }

        Exception Exception { get; }

        DateTime DateCreated { get; }

        string BackupSummary { get; }

        /// <summary>
        /// The failures grouped by reason, each with its files, the largest groups first.
        /// </summary>
        Tuple<string, List<string>>[] GetFailedFileGroups(int top = int.MaxValue);

        Tuple<string, List<string>>[] GetWarningFileGroups(int top = int.MaxValue);

        IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetFailedFilesDetails();

        IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetWarningFilesDetails();

        void AddFail(string itemName, string reason);

        BackupStateCounters GetCurrentState();
    }

    public interface IOnlineBackupStatistics
    {
        BackupStateCounters GetCurrentState();

        long FilesUnderRetentionPolicyCount { get; }

        long FilesUnderRetentionPolicySize { get; }

        List<FileRetentionPolicyInfo> GetFilesToDelete();

        List<KeyValuePair<string, FileDeletedByRetentionPolicyLocation>> GetDeletedFiles();
    }

    public interface IDatabaseBackupStatistics
    {
        long FailedDatabaseCount { get; }

        long FailedDatabaseSize { get; }

        int UnavailableDatabasesCount { get; }
    }

    public interface IBaremetalBackupStatistics
    {
    }

    /// <summary>
    /// The items that failed for one reason.
    /// </summary>
    public class FailedItemsDetails
    {
        public FailedItemsDetails(int errorId)
        {
            BackupScopeErrorId = errorId;
            AffectedItems = new List<string>();
        }

        public int BackupScopeErrorId { get; private set; }

        public List<string> AffectedItems { get; private set; }
    }
}

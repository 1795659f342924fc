/*
 * Collects running counts, sizes and per-file progress for one backup run by listening to
 * event-bus notifications. The public constructor connects each event type to a handler.
 * File-level events move an entry through FilesInProgress: it is added on start, grows with byte
 * progress, and is removed on upload, processing or failure, at which point
 * FileProcessingCompleted gives subclasses a hook. Numeric counters are updated with Interlocked
 * so handlers may run on several threads. GetCurrentState and the group and detail getters read
 * snapshots of this shared state to build reports. Dispose asks the bus to drop this instance's
 * subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOS.Client.Core.EventBus;

using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.FileFolderPolicy;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.Common.Localization;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// The summary performed backup.
    /// </summary>
    public class OnlineBackupStatistics : IBackupStatistics, IOnlineBackupStatistics, IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Desired backup size
        /// </summary>
        private long backupsetFilesSize;

        /// <summary>
        /// Count of files that are protected locally
        /// </summary>
        protected long _locallyProtectedCount;

        /// <summary>
        /// Size of files that are protected locally
        /// </summary>
        protected long _locallyProtectedSize;

        /// <summary>
        /// The failed files size.
        /// </summary>
        private long failedFilesSize;

        /// <summary>
        /// The files in progress.
        /// </summary>
        protected readonly ConcurrentDictionary<string, FileState> FilesInProgress = new ConcurrentDictionary<string, FileState>();

        /// <summary>
        /// The failed files details.
        /// </summary>
        private readonly ConcurrentDictionary<string, FailedItemsDetails> failedFilesDetails = new ConcurrentDictionary<string, FailedItemsDetails>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Failed files details using error string as a key and error id as value
        /// </summary>
        private readonly ConcurrentDictionary<string, int> warningFilesDetailsMap = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// The files with errors.
        /// </summary>
        private readonly ConcurrentQueue<FileArgs> warningFilesDetails = new ConcurrentQueue<FileArgs>();

        /// <summary>
        /// Keyed by full file name; each FileToRemoveByRetentionPolicy notice replaces any earlier
        /// entry for that name, so only the latest notice per file is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileRetentionPolicyInfo> filesToDelete = new ConcurrentDictionary<string, FileRetentionPolicyInfo>();
        /// <summary>
        /// Keyed by full file name; because the handler uses TryAdd, only the first location
        /// reported for a name is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileDeletedByRetentionPolicyLocation> filesDeletedByRetentionPolicy = new ConcurrentDictionary<string, FileDeletedByRetentionPolicyLocation>();

        /// <summary>
        /// The _unchanged files count.
        /// </summary>
        protected long _unchangedFilesCount;

        /// <summary>
        /// The _unchanged files size.
        /// </summary>
        protected long _unchangedFilesSize;

        /// <summary>
        /// The _uploaded files count.
        /// </summary>
        protected long _uploadedFilesCount;

        /// <summary>
        /// The _uploaded files size.
        /// </summary>
        protected long _uploadedFilesSize;

        /// <summary>
        /// The desired backup files count
        /// </summary>
        private long backupsetFilesCount;
        #endregion Private Fields

        /// <summary>
        /// Captured once when the instance is built and reported unchanged as DateCreated.
        /// </summary>
        private readonly DateTime createdOn = SystemClock.Now;

        /// <summary>
        /// Shared sequence for error ids handed out by both AddFail and GetWarningFilesDetails;
        /// Interlocked.Increment makes the first id 1 and keeps ids distinct across failures and
        /// warnings.
        /// </summary>
        private int errorCounter;
        /// <summary>
        /// Most recent FileState touched by a handler; each handler clears it first, so it stays
        /// null when the event named a file that is not in progress.
        /// </summary>
        private FileState lastUpdatedFile;
        /// <summary>
        /// Set from the BackupCompleted event; any non-null value makes IsBackupFailed true and
        /// fills the Error text of snapshots.
        /// </summary>
        private Exception backupException;
        private long failedFilesCount;

        /// <summary>
        /// Only ever switched to true, by PolicyAppliedHandler.
        /// </summary>
        private bool isPolicyApplied;

        private long filesUnderRetentionPolicyCount;
        private long filesUnderRetentionPolicySize;
        private long modifiedFilesCount;

        private long modifiedFilesSize;

        /// <summary>
        /// Sums FileUploadedArgs.Uploaded, while _uploadedFilesSize sums FileUploadedArgs.Size;
        /// exposed as UploadedFilesSizeTransfered.
        /// </summary>
        private long uploadedActualFilesSize;

        /// <summary>
        /// Summary text from the BackupCompleted event; null until that event arrives.
        /// </summary>
        private string summary;

        /// <summary>
        /// Subscribes to nothing and leaves Bus null, so a subclass using only this constructor
        /// must call the handlers itself, and Dispose then does nothing.
        /// </summary>
        protected OnlineBackupStatistics(bool isCancelled = false)
        {
            IsBackupCanceled = isCancelled;
        }

        /// <summary>
        /// Bus is assigned before the null check, but a null bus throws, so no instance is ever
        /// returned with a null Bus from this constructor.
        /// </summary>
        public OnlineBackupStatistics(IEventBus eventBus, bool isCancelled = false)
            : this(isCancelled)
        {
            this.Bus = eventBus;

            if (eventBus == null)
            {
                throw new ArgumentNullException(nameof(eventBus));
            }

            // Each summary overwrites the backup set totals rather than adding to them, so the
            // latest summary wins.
            eventBus.Event<BackupSummaryEvent>().Subscribe(e =>
            {
                BackupsetFilesCount = e.FilesTotal.Count;
                BackupsetFilesSize = e.FilesTotal.Size;
            });
            eventBus.Event<FileStarted>().Subscribe(FileStartedHandler);
            eventBus.Event<BytesProgress>().Subscribe(BytesProgressHandler);
            eventBus.Event<FileUploaded>().Subscribe(FileUploadedHandler);
            eventBus.Event<FileFailed>().Subscribe(FileFailedHandler);
            eventBus.Event<FileWarning>().Subscribe(FileWarningHandler);
            // ProtectFileFailed shares the FileFailed handler, so both events count into the
            // failed totals and failure groups.
            eventBus.Event<ProtectFileFailed>().Subscribe(FileFailedHandler);
            eventBus.Event<FilesUnchanged>().Subscribe(FileUnchangedHandler);
            eventBus.Event<AgentStateChanged>().Subscribe(AgentStateHandler);
            eventBus.Event<BackupCompleted>().Subscribe(BackupCompletedHandler);
            eventBus.Event<PolicyApplied>().Subscribe(PolicyAppliedHandler);
            eventBus.Event<FileProcessed>().Subscribe(FileProcessedHandler);
            // FilesProcessed carries a batch of paths; every path found in progress is marked
            // uploaded and removed. lastUpdatedFile ends as the last matching entry in the batch,
            // or null if none matched.
            eventBus.Event<FilesProcessed>().Subscribe(
                (e, f) =>
                    {
                        lastUpdatedFile = null;
                        foreach (string filePath in e)
                        {
                            FileState fileState;
                            if (FilesInProgress.TryGetValue(filePath, out fileState))
                            {
                                fileState.Status = FileStatus.Uploaded.Description();
                                lastUpdatedFile = fileState;
                                RemoveCompletedFile(fileState);
                            }
                        }
                    });
            eventBus.Event<FilesUnderRetentionPolicy>().Subscribe(FileUnderRetentionPolicyHandler);
            eventBus.Event<FileToRemoveByRetentionPolicy>().Subscribe(FileToRemoveByRetentionPolicyHandler);
            eventBus.Event<FileDeletedByRetentionPolicy>().Subscribe(FileDeletedByRetentionPolicyHandler);
            eventBus.Event<FileProtectedLocally>().Subscribe(FileLocallyProtectedHandler);
        }

        public string BackupSummary => this.summary;

        private void SetBackupSummary(string summary)
        {
            this.summary = summary;
        }

        /// <summary>
        /// Ratio of finished bytes (uploaded, failed and unchanged) to the backup set size, rounded
        /// to two decimals, then scaled and rounded. Example: 1,234 of 5,000 bytes gives 0.2468,
        /// then 0.25, then 25. It returns 0 until a summary supplies a positive size, and it is not
        /// capped at 100.
        /// </summary>
        public virtual int ProgressPercent
        {
            get
            {
                return BackupsetFilesSize <= 0
                    ? 0
                    : (int)Math.Round(
                          Math.Round(
                              (float)(UploadedFilesSize + FailedFilesSize + UnchangedFilesSize) / BackupsetFilesSize,
                              2) * 100);
            }
        }

        public long UploadedFilesCount => this._uploadedFilesCount;

        public long UploadedFilesSize => this._uploadedFilesSize;

        public long UploadedFilesSizeTransfered => this.uploadedActualFilesSize;

        public long FailedFilesCount
        {
            get
            {
                return this.failedFilesCount;
            }
            protected set { failedFilesCount = value; }
        }

        public long FailedFilesSize => failedFilesSize;

        public long FilesUnderRetentionPolicyCount => filesUnderRetentionPolicyCount;

        public long FilesUnderRetentionPolicySize => filesUnderRetentionPolicySize;

        public long ModifiedFilesCount => modifiedFilesCount;

        public long ModifiedFilesSize => modifiedFilesSize;

        public long LocallyProtectedFilesCount => this._locallyProtectedCount;

        public long LocallyProtectedFilesSize => this._locallyProtectedSize;

        /// <summary>
        /// Counts failure groups keyed by reason, but any failed file creates at least one group.
        /// </summary>
        public bool HasErrors => this.failedFilesDetails.Count > 0;
        public bool HasWarnings => this.warningFilesDetails.Count > 0;

        public long UnchangedFilesCount
        {
            get
            {
                return this._unchangedFilesCount;
            }
            protected set
            {
                this._unchangedFilesCount = value;
            }
        }

        public long UnchangedFilesSize
        {
            get
            {
                return this._unchangedFilesSize;
            }
            protected set
            {
                this._unchangedFilesSize = value;
            }
        }

        /// <summary>
        /// Locally protected, retention-policy and modified files are not added here; modified
        /// files are already part of the uploaded count.
        /// </summary>
        public virtual long TotalFilesCount => UploadedFilesCount + FailedFilesCount + UnchangedFilesCount;

        public virtual long TotalFilesSize => UploadedFilesSize + this.failedFilesSize + UnchangedFilesSize;

        public long BackupsetFilesCount
        {
            get
            {
                return this.backupsetFilesCount;
            }
            set { this.backupsetFilesCount = value; }
        }

        public long BackupsetFilesSize
        {
            get
            {
                return this.backupsetFilesSize;
            }
            set { this.backupsetFilesSize = value; }
        }

        /// <summary>
        /// Unlike TotalFilesSize, failed bytes are left out.
        /// </summary>
        public long UploadAndUnchangedSize => UploadedFilesSize +
                                              UnchangedFilesSize;

        public bool IsBackupCanceled { get; protected set; }

        public bool IsPolicyApplied => this.isPolicyApplied;

        public bool IsBackupFailed => this.backupException != null;

        public Exception Exception => this.backupException;

        public DateTime DateCreated => this.createdOn;

        public IEventBus Bus { get; }

        /// <summary>
        /// Returns failure reasons with the most affected paths first, limited to top groups.
        /// </summary>
        public Tuple<string, List<string>>[] GetFailedFileGroups(int top = Int32.MaxValue)
        {
            return
                this.failedFilesDetails.OrderByDescending(e => e.Value.AffectedItems.Count).Take(top)
                 .Select(e => Tuple.Create(e.Key, e.Value.AffectedItems)).ToArray();
        }

        /// <summary>
        /// Rebuilt on every call from a snapshot of the warning queue. Each message has its path
        /// removed (case-sensitive) and is used as the group key. Example: "Cannot read C:\a.txt"
        /// and "Cannot read C:\b.txt" both become "Cannot read ", one group with two paths. The
        /// same path warned twice appears twice.
        /// </summary>
        public Tuple<string, List<string>>[] GetWarningFileGroups(int top = Int32.MaxValue)
        {
            var clearedErrorMap = new Dictionary<string, List<string>>();
            var files = this.warningFilesDetails.ToArray();
            foreach (var file in files)
            {
                var error = file.Message.Replace(file.Path, string.Empty);
                List<string> affectedFiles;
                if (!clearedErrorMap.TryGetValue(error, out affectedFiles))
                {
                    affectedFiles = new List<string>();
                    clearedErrorMap[error] = affectedFiles;
                }

                affectedFiles.Add(file.Path);
            }
            return clearedErrorMap.OrderByDescending(e => e.Value.Count).Take(top).Select(e => Tuple.Create(e.Key, e.Value)).ToArray();
        }

        public IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetFailedFilesDetails()
        {
            return
                this.failedFilesDetails.OrderByDescending(e => e.Value.AffectedItems.Count)
                    .ThenBy(e => e.Value.BackupScopeErrorId)
                    .ToArray();
        }

        /// <summary>
        /// Gives each warning group an error id that is remembered in warningFilesDetailsMap, so
        /// repeated calls return the same id for the same message. If another thread stores the key
        /// between TryGetValue and TryAdd, the id it stored is read back and the freshly
        /// incremented number is skipped.
        /// </summary>
        public IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetWarningFilesDetails()
        {
            var list = new List<KeyValuePair<string, FailedItemsDetails>>();
            foreach (var group in this.GetWarningFileGroups(Int32.MaxValue))
            {
                if (!this.warningFilesDetailsMap.TryGetValue(group.Item1, out var errorId))
                {
                    var newErrorId = Interlocked.Increment(ref this.errorCounter);
                    if (!this.warningFilesDetailsMap.TryAdd(group.Item1, newErrorId))
                    {
                        this.warningFilesDetailsMap.TryGetValue(group.Item1, out errorId);
                    }
                    else
                    {
                        errorId = newErrorId;
                    }
                }
                // A new FailedItemsDetails is built on every call, so the affected lists do not
                // accumulate across calls.
                var value = new FailedItemsDetails(errorId);
                group.Item2.ForEach(e => value.AffectedItems.Add(e));
                list.Add(new KeyValuePair<string, FailedItemsDetails>(group.Item1, value));
            }

            return list.OrderByDescending(e => e.Value.AffectedItems.Count);
        }

        /// <summary>
        /// The reason is the key and is matched ignoring case under the current culture. A new
        /// reason takes the next errorCounter id; in every case the item name is appended to that
        /// reason's list. Under contention, ConcurrentDictionary may run the add factory more than
        /// once, which can consume extra ids.
        /// </summary>
        public void AddFail(string itemName, string reason)
        {
            Func<FailedItemsDetails, FailedItemsDetails> func = e =>
                {
                    e.AffectedItems.Add(itemName);
                    return e;
                };

            this.failedFilesDetails.AddOrUpdate(
                reason,
                e => func(new FailedItemsDetails(Interlocked.Increment(ref this.errorCounter))),
                (e, f) => func(f));
        }

        /// <summary>
        /// Builds a point-in-time copy of the counters. CurrentProgress adds the bytes sent for
        /// in-progress files whose status is not the Processed description to the finished total.
        /// Example: 10,000 finished bytes plus in-progress files at 300 and 700 gives 11,000.
        /// </summary>
        public virtual BackupStateCounters GetCurrentState()
        {
            var state = new BackupStateCounters
            {
                UploadedFilesCount = UploadedFilesCount,
                UploadedFilesSize = UploadedFilesSize,
                UploadedActualFilesSize = UploadedFilesSizeTransfered,
                UnchangedFilesCount = UnchangedFilesCount,
                UnchangedFilesSize = UnchangedFilesSize,
                FailedFilesCount = FailedFilesCount,
                FailedFilesSize = FailedFilesSize,
                TotalFilesCount = TotalFilesCount,
                TotalFilesSize = TotalFilesSize,
                LocallyProtectedFilesCount = LocallyProtectedFilesCount,
                LocallyProtectedFilesSize = LocallyProtectedFilesSize,
                IsCanceled = IsBackupCanceled
            };
            // When there is no exception, the error text is an empty string rather than null.
            state.Error = Exception == null ? string.Empty : Exception.Message;
            state.DateCreated = DateCreated;

            state.BackupsetFilesCount = BackupsetFilesCount;
            state.BackupsetFilesSize = BackupsetFilesSize;

            // Always an empty list here.
            state.Fails = new List<SOS.Contracts.Infiniscale.EmailRelay.FailTypeInfo>();
            state.ModifiedFilesCount = ModifiedFilesCount;
            state.ModifiedFilesSize = ModifiedFilesSize;
            var filesInProgress = this.FilesInProgress.Values.ToArray();
            state.CurrentProgress = TotalFilesSize +
                                    filesInProgress.Where(e => e.Status != FileStatus.Processed.Description())
                                        .Sum(e => e.Progress);
            state.FileStatuses = filesInProgress;
            state.LastUpdatedFile = this.lastUpdatedFile;
            state.ProgressPercent = ProgressPercent;
            state.IsProgressPercent = IsProgressPercent;

            return state;
        }

        public List<FileRetentionPolicyInfo> GetFilesToDelete()
        {
            return this.filesToDelete.Values.ToList();
        }

        public List<KeyValuePair<string, FileDeletedByRetentionPolicyLocation>> GetDeletedFiles()
        {
            return this.filesDeletedByRetentionPolicy.ToList();
        }

        protected void AgentStateHandler(AgentState agentState)
        {
            // Any state other than Cancelling sets the flag back to false, including one set
            // through the constructor.
            IsBackupCanceled = agentState == AgentState.Cancelling;
        }

        /// <summary>
        /// A null error marks a successful backup; each BackupCompleted overwrites both the error
        /// and the summary.
        /// </summary>
        protected void BackupCompletedHandler(BackupCompletedArgs args)
        {
            this.backupException = args.Error;
            SetBackupSummary(args.Summary);
        }

        /// <summary>
        /// Receives batch totals, so a single event can add many files and bytes at once.
        /// </summary>
        protected virtual void FileUnchangedHandler(long count, long size)
        {
            Interlocked.Add(ref this._unchangedFilesCount, count);
            Interlocked.Add(ref this._unchangedFilesSize, size);
        }

        /// <summary>
        /// Only accumulates totals; no per-file data is kept for these files.
        /// </summary>
        protected virtual void FileUnderRetentionPolicyHandler(long count, long size)
        {
            Interlocked.Add(ref filesUnderRetentionPolicyCount, count);
            Interlocked.Add(ref filesUnderRetentionPolicySize, size);
        }

        /// <summary>
        /// The new info replaces any earlier entry for the same name.
        /// </summary>
        protected virtual void FileToRemoveByRetentionPolicyHandler(string fullName, int daysToDeletion, DateTime notificationSentOn, RetentionPolicyType policyType)
        {
            var newInfo = new FileRetentionPolicyInfo(fullName, daysToDeletion, notificationSentOn, policyType);
            filesToDelete.AddOrUpdate(fullName, newInfo, (e, f) => newInfo);
        }

        protected void FileDeletedByRetentionPolicyHandler(string fullName, FileDeletedByRetentionPolicyLocation location)
        {
            filesDeletedByRetentionPolicy.TryAdd(fullName, location);
        }

        /// <summary>
        /// Tracked apart from the uploaded, unchanged and failed totals, so it is not part of
        /// TotalFilesCount or ProgressPercent.
        /// </summary>
        protected void FileLocallyProtectedHandler(long count, long size)
        {
            Interlocked.Add(ref this._locallyProtectedCount, count);
            Interlocked.Add(ref this._locallyProtectedSize, size);
        }

        /// <summary>
        /// Counts every upload event, even for a path that was never started. Only IsNew equal to
        /// false counts as modified; null or true does not. A file still in progress gets its
        /// progress set to its full size, becomes lastUpdatedFile and is removed.
        /// </summary>
        protected virtual void FileUploadedHandler(FileUploadedArgs file)
        {
            Interlocked.Increment(ref this._uploadedFilesCount);
            Interlocked.Add(ref this._uploadedFilesSize, file.Size);
            Interlocked.Add(ref this.uploadedActualFilesSize, file.Uploaded);
            
            if (file.IsNew != null)
            {
                if (!(bool)file.IsNew)
                {
                    Interlocked.Increment(ref modifiedFilesCount);
                    Interlocked.Add(ref modifiedFilesSize, file.Size);
                }
            }

            
            this.lastUpdatedFile = null;
            FileState existingFile;
            if (this.FilesInProgress.TryGetValue(file.Path, out existingFile))
            {
                existingFile.Progress = existingFile.Size;
                existingFile.Status = FileStatus.Uploaded.Description();
                this.lastUpdatedFile = existingFile;
                RemoveCompletedFile(existingFile);
            }
        }

        
        /// <summary>
        /// Marks a file in progress as uploaded and removes it, without touching any uploaded
        /// counter.
        /// </summary>
        protected virtual void FileProcessedHandler(string fileName, long size)
        {
            this.lastUpdatedFile = null;
            FileState existingFile;
            if (this.FilesInProgress.TryGetValue(fileName, out existingFile))
            {                
                existingFile.Progress = existingFile.Size;
                existingFile.Status = FileStatus.Uploaded.Description();
                this.lastUpdatedFile = existingFile;
                RemoveCompletedFile(existingFile);
            }
        }

        /// <summary>
        /// Called once for each entry that RemoveCompletedFile actually removes; the base class
        /// does nothing.
        /// </summary>
        protected virtual void FileProcessingCompleted(FileState file)
        { 
        }

        /// <summary>
        /// A repeated start for the same name reuses the entry, resetting its progress to 0 and its
        /// size. The added or updated entry becomes lastUpdatedFile.
        /// </summary>
        protected void FileStartedHandler(string fileName, long size, FileStatus status)
        {
            this.lastUpdatedFile = null;
            this.lastUpdatedFile = this.FilesInProgress.AddOrUpdate(
                fileName,
                e => new FileState
                         {
                             Name = fileName,
                             Size = size,
                             Status = status.Description()
                         },
                (e, f) =>
                    {
                        f.Status = status.Description();
                        f.Progress = 0;
                        f.Size = size;
                        return f;
                    });
        }

        /// <summary>
        /// progress is added to the running value, so two events of 4,096 bytes give 8,192. Events
        /// for names not in progress are ignored.
        /// </summary>
        protected void BytesProgressHandler(string fileName, long progress)
        {
            this.lastUpdatedFile = null;
            FileState existingFile;
            if (this.FilesInProgress.TryGetValue(fileName, out existingFile))
            {
                existingFile.Progress += progress;
                this.lastUpdatedFile = existingFile;
            }
        }

        protected void PolicyAppliedHandler()
        {
            this.isPolicyApplied = true;
        }

        /// <summary>
        /// Adds the file's count and size even if it was never started. The reason key is the
        /// message with the path removed, ignoring case. Example: "Access denied: D:\x.doc" with
        /// path "d:\x.doc" gives "Access denied: ". A null or empty message groups under the empty
        /// string.
        /// </summary>
        private void FileFailedHandler(FileArgs e)
        {
            Interlocked.Increment(ref this.failedFilesCount);
            Interlocked.Add(ref this.failedFilesSize, e.Size);
            var error = string.IsNullOrEmpty(e.Message) ? string.Empty : e.Message.Replace(e.Path, string.Empty, StringComparison.OrdinalIgnoreCase);
            this.AddFail(e.Path, error);
            this.lastUpdatedFile = null;
            FileState existingFile;
            if (this.FilesInProgress.TryGetValue(e.Path, out existingFile))
            {
                existingFile.Status = FileStatus.Failed.Description();
                this.lastUpdatedFile = existingFile;
                RemoveCompletedFile(existingFile);
            }
        }

        /// <summary>
        /// Removes by Name and rebinds file to the removed entry. Only the caller whose TryRemove
        /// succeeds fires the hook, so several completion events for one start trigger it once.
        /// </summary>
        private void RemoveCompletedFile(FileState file)
        {
            if (this.FilesInProgress.TryRemove(file.Name, out file))
            {
                FileProcessingCompleted(file);
            }
        }

        /// <summary>
        /// Set only by subclasses and copied into each snapshot.
        /// </summary>
        public bool IsProgressPercent { get; protected set; }

        /// <summary>
        /// Does nothing when Bus is null, which happens under the protected constructor.
        /// </summary>
        public void Dispose()
        {
            this.Bus?.Unsubscribe(this);
        }

        /// <summary>
        /// Warnings change no counter; they only feed HasWarnings and the warning groups.
        /// </summary>
        private void FileWarningHandler(FileArgs e)
        {
            this.warningFilesDetails.Enqueue(e);
        }
    }
}

/*
 * Collects live counters for a database backup from events on the event bus and reports them as
 * one snapshot. The constructor subscribes every handler, and each handler updates its own
 * counters, mostly through Interlocked. Each database begins with DatabaseBackupStarted, which
 * records its size and resets the progress counters. Later upload, failure and unavailability
 * events credit that recorded size rather than a size carried by the event. GetCurrentState
 * combines these fields with the base class counters, and progress is the uploaded bytes plus the
 * progress of files still in flight.
 */
using SOS.Client.Core.EventBus;
using SOS.Contracts.Infiniscale.EmailRelay;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using System;
using System.Linq;
using System.Threading;
using DorbeVex.SAgent.Contracts;
using System.Collections.Generic;

namespace DorbeVex.SAgent
{
    public class DatabaseBackupStatistics : OnlineBackupStatistics, IDatabaseBackupStatistics {
        
        /// <summary>
        /// Number of databases reported uploaded. Raised by DatabaseUploadedHandler and read only
        /// by GetCurrentState.
        /// </summary>
        private long _uploadedDatabasesCount;
        private long _uploadedDatabasesSize;
        private long _failedDatabasesCount;
        private long _failedDatabasesSize;
        private long _currentProgress;
        /// <summary>
        /// Size of the current step, taken from whichever arrived last: DatabaseUploadStarted or
        /// BytesToProcess.
        /// </summary>
        private long _currentStepSizeToProcess;
        private long _uploadedSize;
        /// <summary>
        /// Size of the database most recently started. Upload, failure and unavailable handlers add
        /// this value instead of a size from their own event, so it has to be set before those
        /// events arrive.
        /// </summary>
        private long _databaseSize;
        private long _preparedBytes;
        private int _unavailableDatabases;

        public DatabaseBackupStatistics(IEventBus eventBus, bool isCancelled = false)
            : base(isCancelled)
        {

            if (eventBus == null)
            {
                throw new ArgumentNullException("eventBus");
            }
            //init handlers for databases
            eventBus.Event<PreparingBytesProgress>().Subscribe((e, f) =>
                                                                      { Interlocked.Add(ref _preparedBytes, f); });
            eventBus.Event<BackupSummaryEvent>().Subscribe(HandleBackupSummaryEvent);

            eventBus.Event<BytesProgress>().Subscribe(BytesProgressHandler);
            eventBus.Event<FileStarted>().Subscribe(FileStartedHandler);
            eventBus.Event<FileUploaded>().Subscribe(FileUploadedHandler);
            // A second FileUploaded subscriber, alongside FileUploadedHandler, adds the uploaded
            // file's size to the running progress of the current database.
            eventBus.Event<FileUploaded>().Subscribe((e) =>
            {
                Interlocked.Add(ref _currentProgress, e.Size); });
            eventBus.Event<FileProcessed>().Subscribe(FileProcessedHandler);
            eventBus.Event<DatabaseUploaded>().Subscribe(DatabaseUploadedHandler);
            eventBus.Event<FilesUnchanged>().Subscribe(FileUnchangedHandler);
            eventBus.Event<AgentStateChanged>().Subscribe(AgentStateHandler);
            eventBus.Event<BackupCompleted>().Subscribe(BackupCompletedHandler);
            eventBus.Event<PolicyApplied>().Subscribe(PolicyAppliedHandler);
            eventBus.Event<DatabaseFailed>().Subscribe((name, ex) => 
                                                      {
                                                       Interlocked.Increment(ref _failedDatabasesCount);
                                                       // The failed size is the size recorded when the
                                                       // database started, not a value from the failure
                                                       // event itself.
                                                       Interlocked.Add(ref _failedDatabasesSize, _databaseSize);
                                                          AddFail(name, ex);});
            eventBus.Event<DatabaseCancelled>().Subscribe(DatabaseCancelledHandler);
            eventBus.Event<DatabaseUnavailable>().Subscribe((name) =>
                                                         {
                                                             AddFail(name, string.Format(Resources.MSExchangeBackupPerformer_CheckOfflineDatabases__0__Database_is_unavailable, name));
                                                             // Each unavailable database adds one to the count,
                                                             // which TotalFilesCount and the reported failed
                                                             // database count both include.
                                                             SetUnavailable(UnavailableDatabasesCount + 1);
                                                             _uploadedDatabasesSize += _databaseSize;
                                                         });
            eventBus.Event<BytesToProcess>().Subscribe(BackupStepStartedHandler);
            eventBus.Event<DatabaseUploadStarted>().Subscribe(DatabaseUploadStartedHandler);
            eventBus.Event<DatabaseBackupStarted>().Subscribe(DatabaseBackupStartedHandler);
            eventBus.Event<UploadedFileFailed>().Subscribe((sizeFile) =>
                {
                    // Takes a file that failed after upload back out of the uploaded count and
                    // size. A negative size is clamped to zero: 100 uploaded bytes minus a
                    // 150-byte file gives -50, which becomes 0.
                    Interlocked.Decrement(ref _uploadedFilesCount);
                    Interlocked.Add(ref _uploadedFilesSize, -sizeFile);
                    if(_uploadedFilesSize<0)
                        _uploadedFilesSize = 0;
                });


        }

        public long FailedDatabaseCount { get { return _failedDatabasesCount; } }

        public long FailedDatabaseSize { get { return _failedDatabasesSize; } }

        public override long TotalFilesCount
        {
            get
            {
                // Failed and unavailable databases count toward the total, so the total covers
                // attempted items and not only files that succeeded.
                return base.TotalFilesCount + FailedDatabaseCount + UnavailableDatabasesCount;
            }
        }

        public override long TotalFilesSize
        {
            get
            {
                // Only failed databases add size here; unavailable databases raise the count but
                // add no bytes.
                return base.TotalFilesSize + FailedDatabaseSize;
            }
        }

        public int UnavailableDatabasesCount { get { return _unavailableDatabases; } }

        void SetUnavailable(int unavailable) { _unavailableDatabases = unavailable; }

        #region Event handlers

        /// <summary>
        /// Starts a new database. It records the size that later handlers credit, drops the
        /// per-file entries left from the previous one, and resets progress to zero.
        /// </summary>
        protected void DatabaseBackupStartedHandler(string dbname, long dbSize)
        {
            _databaseSize = dbSize;
            FilesInProgress.Clear();
            Interlocked.Exchange(ref _currentProgress, 0L);
        }

        protected override void FileProcessingCompleted(FileState file)
        {
            base.FileProcessingCompleted(file);
        }

        protected void DatabaseUploadStartedHandler(string dbName, long dbSize)
        {
            FilesInProgress.Clear();
            _currentProgress = 0;
            // Replaces any step size set by BytesToProcess, so progress is measured against the
            // whole database from here on.
            _currentStepSizeToProcess = dbSize;
        }


        protected void BackupStepStartedHandler(long size) //task size
        {
            _currentStepSizeToProcess = size;
            FilesInProgress.Clear();
        }

        protected void DatabaseCancelledHandler(string fileName)
        {
            FailedFilesCount++;
        }

        protected void DatabaseUploadedHandler(string name, long size, long uploaded)
        {
            Interlocked.Increment(ref _uploadedDatabasesCount);
            // Credits the recorded database size, ignoring the size and uploaded arguments of the
            // event.
            Interlocked.Add(ref _uploadedDatabasesSize, _databaseSize);
        }

       

        #endregion

        /// <summary>
        /// Builds a snapshot from this class's fields, the base class counters, and the files
        /// currently in progress.
        /// </summary>
        public override BackupStateCounters GetCurrentState()
        {
            var state = new BackupStateCounters
            {
                UploadedFilesCount = UploadedFilesCount,
                DatabasesUploaded = _uploadedDatabasesCount,
                DatabasesUploadedSize = _uploadedDatabasesSize,
                UploadedActualFilesSize = UploadedFilesSizeTransfered,
                CurrentStepSizeToProcess = _currentStepSizeToProcess,
                UnchangedFilesCount = UnchangedFilesCount,
                UnchangedFilesSize = UnchangedFilesSize,
                FailedDataBaseSize = _failedDatabasesSize,
                FailedDatabaseCount = _failedDatabasesCount + UnavailableDatabasesCount,
                FailedFilesCount = _failedDatabasesCount,
                FailedFilesSize = FailedFilesSize,
                TotalFilesCount = TotalFilesCount,
                TotalFilesSize = TotalFilesSize,
                IsCanceled = IsBackupCanceled,
                
            };
            // Error is an empty string when no exception was recorded, so readers never get null.
            state.Error = Exception==null?string.Empty:Exception.Message;
            state.DateCreated = DateCreated;
            state.BackupsetFilesCount = BackupsetFilesCount;
            state.BackupsetFilesSize = BackupsetFilesSize;

            //statistics for current file
            state.Fails = new List<FailTypeInfo>();
            // One array copy is used for both the progress sum and FileStatuses, so the two come
            // from the same set of entries.
            var unMutFilesInProgress = FilesInProgress.Values.ToArray();
            // Example: 300 bytes already uploaded plus two files in flight at 50 and 20 bytes
            // gives a progress of 370.
            state.CurrentProgress = _currentProgress + unMutFilesInProgress.Sum(f => f.Progress);
            state.FileStatuses = unMutFilesInProgress;
            return state;
        }

        #region backup summary handler

        /// <summary>
        /// Copies the totals and unchanged figures from the summary into the base backup-set
        /// counters, replacing any earlier values.
        /// </summary>
        private void HandleBackupSummaryEvent(BackupSummary summary)
        {
            BackupsetFilesCount = summary.FilesTotal.Count;
            BackupsetFilesSize = summary.FilesTotal.Size;
            UnchangedFilesCount = summary.FilesUnchanged.Count;
            UnchangedFilesSize = summary.FilesUnchanged.Size;
        }

        #endregion
    }
}

/*
 * Decides which files of a backup must be sent, and then sends them. Exclude compares each unit
 * with its stored fingerprint and hashes only units whose modify date changed or that have no
 * record. The public Protect first asks the server to confirm fingerprints by hash, in batches. It
 * then builds packages for what is left and uploads them on a bounded set of parallel tasks.
 * Uploads that get stuck are handed to a background waiter, so callers must call
 * WaitForPendingUploads afterwards. That call drains the waiter and retries packages that were
 * cancelled or failed. Files found locked while packaging are gathered in lockedUnits and reported
 * by HandleLockedDataUnits.
 */
#region Imports

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using SOS.Client.Core;
using SOS.Client.Core.DB.Repositories;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Exceptions;
using SOS.Client.Core.Helpers;
using SOS.Client.Core.Secure;
using SOS.Client.Core.Threading;
using SOS.Client.Core.Web;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Operations;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.FileFolderPolicy;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common;
using DorbeVex.Common.Exceptions;
using DorbeVex.SAgent.Contracts;
using Path = Alphaleonis.Win32.Filesystem.Path;

#endregion

namespace DorbeVex.SAgent.Transfer {

    /// <summary>
    /// One instance keeps upload state across Protect calls: the stuck-task queue, the waiter task,
    /// the retry list, locked units and the invalid-key flag. WaitForPendingUploads resets the
    /// queue and waiter for the next round.
    /// </summary>
    public class Cloud :Logged {

        #region fields

        private readonly ICache                cache;
        private readonly ICancelation          cancelation;
        private readonly ICloudPackageBuilder  packageBuilder;
        private readonly IBackupServer         server;
        private readonly IBackupSession        session;
        private readonly IProtectRepository    protectRepository;
        /// <summary>
        /// Key taken from the session's account. Protect reads its secret before any upload so that
        /// an InvalidEncryptionKeyHashException stops the run early, and every package's Upload
        /// receives it.
        /// </summary>
        private readonly IEncKey               password;
        /// <summary>
        /// Packages to upload again, filled by WaitForStuckTasks on the waiter task.
        /// WaitForPendingUploads drains it only after that task has been waited on.
        /// </summary>
        private readonly List<ICloudPackage>   packagesToProtect      = new List<ICloudPackage>();
        /// <summary>
        /// Taken in OnInvalidEncHash so that the invalid-key error is logged and raised only once,
        /// even when several upload tasks fail together.
        /// </summary>
        private readonly object                invalidEncHashLock     = new object();
        /// <summary>
        /// Keeps the "server too busy or unavailable" error event to at most one per instance.
        /// </summary>
        private          bool                  connectionErrorNotified;
        /// <summary>
        /// Background waiter started by TrackUploadStuckTask the first time an upload is handed
        /// off. It stays null when no upload got stuck.
        /// </summary>
        private          Task                  protectPackagesTask;
        /// <summary>
        /// Holds at most 20 handed-off uploads. When it is full, Protect cancels the stuck task and
        /// retries its package instead. After CompleteAdding it cannot take new items, so
        /// WaitForPendingUploads replaces it.
        /// </summary>
        private          BlockingCollection<UploadPackageTaskData>    activeUploadPackageTasks = new BlockingCollection<UploadPackageTaskData>(20);
        /// <summary>
        /// Set once by OnInvalidEncHash. It stops Protect from starting its first tasks, and it
        /// makes UploadFingerprintInPackageSafe return at once with nothing to retry.
        /// </summary>
        private volatile bool                  invalidFileEncryptionHash;
        /// <summary>
        /// Number of fingerprints sent in each ProtectByHash request made through FilterProcessed.
        /// </summary>
        private readonly int                   confirmBatchSize                = ApplicationSettings.GetConfirmBatchSize();
        /// <summary>
        /// Serializes TrackUploadStuckTask so that only one waiter task is ever started per round.
        /// </summary>
        private readonly object                trackUploadStuckTasksLock       = new object();
        /// <summary>
        /// Minutes converted to milliseconds. For example, a setting of 5 gives 5 × 60 × 1000 =
        /// 300000 ms for each wait round in WaitForStuckTasks.
        /// </summary>
        private readonly int                   tasksWaitTimeout                = Config.Instance.MaxFailOverWaitForInactiveServerMin * 60* 1000;

        /// <summary>
        /// Units whose baseline or delta creation failed with a locked-file IOException in
        /// GetPackages. ClearLockledDataUnits replaces the bag rather than emptying it.
        /// </summary>
        private ConcurrentBag<DataUnit> lockedUnits = new ConcurrentBag<DataUnit>();

        /// <summary>
        /// Built with a one-minute interval. It wraps the "calculating checksums" info event raised
        /// by both hashing paths.
        /// </summary>
        private readonly ExecutionThrottler    notifyThrottler = new ExecutionThrottler(TimeSpan.FromMinutes(1));

        #endregion

        #region Constructor

        /// <summary>
        /// Four arguments are required. Cancelation falls back to session.UserCancelation. The key
        /// and protect repository are read from the session once, here.
        /// </summary>
        public Cloud([NotNull] IBackupSession session,
                     [NotNull] IBackupServer server,
                     [NotNull] ICache cache,
                     [NotNull] ICloudPackageBuilder packageBuilder,
                     [CanBeNull]ICancelation cancelation = null) {
            Guard.AgainstNull(session,       nameof(session));
            Guard.AgainstNull(server,        nameof(server));
            Guard.AgainstNull(cache,         nameof(cache));
            Guard.AgainstNull(packageBuilder,nameof(packageBuilder));
            this.session        = session;
            this.server         = server;
            this.cache          = cache;
            this.cancelation    = cancelation ?? session.UserCancelation;
            this.packageBuilder = packageBuilder;
            this.password       = session.Account.GetEncKey();
            this.protectRepository = this.session.ProtectRepository;
        }

        #endregion

        #region public

        /// <summary>
        /// Get DataUnits that were marked as Locked and could not be opened.
        /// </summary>
        public DataUnit[] GetLockedDataUnits() {
            // Distinct collapses repeats that the bag may hold, because GetPackages checks
            // Contains and Add separately while running on several upload tasks.
            return this.lockedUnits.Distinct().ToArray();
        }

        /// <summary>
        /// Clears data for locked data units collected so far.
        /// </summary>
        public void ClearLockledDataUnits() {
            // Swapping in a new bag means a caller that already holds the old one keeps its
            // contents.
            this.lockedUnits = new ConcurrentBag<DataUnit>();
        }

        /// <summary>
        /// Takes a snapshot and then clears, so units locked while this runs wait for the next
        /// call. Each reported unit raises FileFailed with the locked-file message and is then
        /// skipped in the cache.
        /// </summary>
        public void HandleLockedDataUnits() {
            var units = GetLockedDataUnits();
            ClearLockledDataUnits();

            if (!units.Any()) {
                return;
            }

            foreach (var unit in units) {
                this.session.Bus.Event<FileFailed>().Raise(Args.FileFailed(unit, Resources.The_File_Is_Locked));
                Skip(unit);
            }
        }

        /// <summary>
        /// Hands the unit to cache.Keep together with force. How force changes Keep is decided by
        /// the cache.
        /// </summary>
        public void Skip(DataUnit unit, bool force = false) {
            Guard.AgainstNull(unit, nameof(unit));
            this.cache.Keep(unit, force);
        }

        /// <summary>
        /// Uses the instance's own session, gives no fingerprint callback and reports unchanged
        /// totals. With no callback, CalculateFingerprint marks every unit that needs hashing as
        /// changed.
        /// </summary>
        public IReadOnlyCollection<DataUnit> Exclude(IReadOnlyCollection<DataUnit> units) {
            return Exclude(this.session, units, null, true);
        }

        public ExecutionThrottler NotifyThrottler => this.notifyThrottler;

        /// <summary>
        /// Returns the units that must be backed up. The others are recorded as unchanged, and some
        /// also as under the retention policy. Work runs in order: compare dates, hash the
        /// remaining units, write confirmed fingerprints, reset retention for modified files, then
        /// raise summary events.
        /// </summary>
        public IReadOnlyCollection<DataUnit> Exclude(
            [NotNull] IBackupSession           ses,
            [ItemNotNull][NotNull]
            IReadOnlyCollection<DataUnit>      units,
            [CanBeNull] Func<IBackupSession, DataUnit, Cloud, Fingerprint> calculateFingerprint = null,
            bool                               addUnchanged = true) {
            Guard.AgainstNull(ses, nameof(ses));
            Guard.AgainstNull(units, nameof(units));
            var useCache = ApplicationSettings.UseCacheOnCloudExclude;
            using (var op = this.Operation(units.Count, "Exclude", ReportLogModes.TimingAndDuration)) {
                var retVal = new List<DataUnit>();
                var remains = new List<FingerprintWork>();

                var unchanged = 0L;
                var unchangedSize = 0L;
                var excludedUnderRetentionPolicy = 0L;
                var excludedSizeUnderRetentionPolicy = 0L;
                var fingerprints = new ConcurrentBag<Fingerprint>();
                var filesWithModifiedProtectStatuses = new List<string>();
                var unchangedNames = new List<string>();

                using (this.Operation("Get files fingerprints" + (useCache ? " / cache comparison" : String.Empty), units.Count)) {
                    // The reader is closed before hashing starts. Fingerprints found during
                    // hashing go through a separate writer opened afterwards.
                    using (var fingerprintReader = this.protectRepository.OpenFingerprintReader()) {
                        foreach (var unit in units) {
                            // On cancellation the partial list is returned without hashing,
                            // writing fingerprints or raising summary events.
                            if (this.cancelation.IsCanceled()) {
                                return retVal;
                            }
                            // BackupNotIf units are always returned. The callback still runs for
                            // its side effects, and its result is ignored.
                            if (unit.BackupOption.Has(BackupOption.BackupNotIf)) {
                                if (calculateFingerprint != null) {
                                    calculateFingerprint(ses, unit, this);
                                }
                                retVal.Add(unit);
                                continue;
                            }
                            // useCache picks ReadWithCache over Read. A null result means the file
                            // has no stored record, which also sets IsNew.
                            var storedFingerprint = useCache ? fingerprintReader.ReadWithCache(unit) : fingerprintReader.Read(unit);
                            unit.IsNew = (storedFingerprint == null);
                            var skipFileSuccess = true;
                            var removeUnchangedEnabled = ses.Account.Settings.FileFolderRemoveUnchangedEnabled;
                            var removeUnchangedAfterDays = ses.Account.Settings.RemoveUnchangedFilesAfterDays;
                            // The retention check comes first. With RemoveUnchangedFilesAfterDays
                            // = 30, a file last modified 45 days ago is counted under the
                            // retention policy. Because skipFileSuccess stays true, it is also
                            // counted as unchanged below.
                            if (NeedToApplyFileRetentionFilter(ses.BackupOption) && NeedToRemoveUnchangedFile(unit, removeUnchangedEnabled, removeUnchangedAfterDays)) {
                                unit.IsUnderRetentionPolicy = true;
                                ++excludedUnderRetentionPolicy;
                                excludedSizeUnderRetentionPolicy += unit.Size;
                            } else if (storedFingerprint == null || storedFingerprint.ModifyDateUtc == default(DateTime)) {
                                remains.Add(new FingerprintWork(unit, null));
                                skipFileSuccess = false;
                            } else if (storedFingerprint.ModifyDateUtc != unit.ModificationTimeUtc()) {
                                remains.Add(new FingerprintWork(unit, storedFingerprint));
                                filesWithModifiedProtectStatuses.Add(storedFingerprint.Path);
                                skipFileSuccess = false;
                            }

                            // Still true for retention-policy units and for units whose stored
                            // date matches, so both are skipped and counted as unchanged without
                            // hashing.
                            if (skipFileSuccess) {
                                AddUnchangedUnit(unit);
                            }
                        }
                    }
                }

                if (remains.Any()) {
                    // A limit of exactly 1 runs sequentially. Any other value goes through the
                    // scheduler built with that limit.
                    if (ApplicationSettings.HashesThreadLimit == 1) {
                        CalculateFingerprintsSingleThreaded(ses, calculateFingerprint, remains, fingerprints);
                    } else {
                        CalculateFingerprintsMultiThreaded(ses, calculateFingerprint, remains, fingerprints);
                    }

                    // After hashing, true sends the unit to backup. False, or a result never set
                    // (null), counts it as unchanged.
                    foreach (var work in remains) {
                        if (work.GetResult().GetValueOrDefault()) {
                            retVal.Add(work.GetDataUnit());
                        } else {
                            AddUnchangedUnit(work.GetDataUnit());
                        }
                    }
                }

                // Only fingerprints from touched-but-identical files land here. Writing them with
                // the new modify date lets the next Exclude match these files by date alone.
                if (fingerprints.Any()) {
                    using (op.Operation("Write fingerprints", fingerprints.Count)) {
                        using (var fingerprintWriter = this.protectRepository.OpenFingerprintWriter()) {
                            fingerprintWriter.Write(fingerprints.ToArray());
                        }
                    }
                }
                // Files whose modify date changed have their remove-unchanged retention state
                // reset, whether or not their hash turned out equal.
                if (filesWithModifiedProtectStatuses.Any()) {
                    using (op.Operation("Reset remove unchanged policy", filesWithModifiedProtectStatuses.Count)) {
                        FileFolderRetentionPolicy.ResetRemoveUnchangedPolicy(filesWithModifiedProtectStatuses);
                    }
                }

                // FilesUnchanged depends on addUnchanged, but FilesProcessed with names and total
                // size is raised whenever any unit was unchanged.
                if (unchanged > 0) {
                    if (addUnchanged) {
                        ses.Bus.Event<FilesUnchanged>().Raise(unchanged, unchangedSize);
                    }
                    // The names of the unchanged units, with their total size.
                    ses.Bus.Event<FilesProcessed>().Raise(unchangedNames, unchangedSize);
                }
                if (excludedUnderRetentionPolicy > 0) {
                    ses.Bus.Event<FilesUnderRetentionPolicy>().Raise(excludedUnderRetentionPolicy, excludedSizeUnderRetentionPolicy);
                }
                return retVal;

            // Only the calling thread runs this local function, after hashing has finished, so the
            // captured counters need no locking. It also skips the unit in the cache and raises a
            // FileUnchanged event for it.
            void AddUnchangedUnit(DataUnit unit) {
                ++unchanged;
                unchangedSize += unit.Size;
                unchangedNames.Add(unit.Path());
                Skip(unit);
                ses.Bus.Event<FileUnchanged>().Raise(unit.ProtectPath(), unit.Size, unit.ModificationTime);
            }
            }
        }

        /// <summary>
        /// Computes each work item in list order on the caller's thread.
        /// </summary>
        private void CalculateFingerprintsSingleThreaded(IBackupSession                             session,
                                                         Func<IBackupSession, DataUnit, Cloud, Fingerprint> calculateFingerprint,
                                                         List<FingerprintWork>                              works,
                                                         ConcurrentBag<Fingerprint>                         fingerprints) {
            using (this.Operation(works.Count, "CalcFingerprints single thread ")) {
                this.notifyThrottler.Execute(() =>
                    session.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_CalcFingerprints_Calculating_checksums_EventMsg), false);
                foreach (var work in works) {
                    CalculateFingerprint(session, calculateFingerprint, fingerprints, work);
                }
            }
        }

        /// <summary>
        /// Starts one task per work item on a scheduler built with HashesThreadLimit. Tasks get
        /// CancellationToken.None, so all of them run. WaitAll blocks until every one ends, and an
        /// exception from any of them comes out of WaitAll as an AggregateException. Results go
        /// into the ConcurrentBag and each work item's own result slot.
        /// </summary>
        private void CalculateFingerprintsMultiThreaded(IBackupSession                             session,
                                                        Func<IBackupSession, DataUnit, Cloud, Fingerprint> calculateFingerprint,
                                                        List<FingerprintWork>                              works,
                                                        ConcurrentBag<Fingerprint>                         fingerprints) {
            using (var operation = this.Operation(works.Count, "CalcFingerprints multi thread ")) {
                this.notifyThrottler.Execute(() =>
                    session.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_CalcFingerprints_Calculating_checksums_EventMsg), false);
                var hashesThreadLimit = ApplicationSettings.HashesThreadLimit;
                operation.Debug("Multi-threaded integrity check initiated. Threads used:{0}", hashesThreadLimit);
                var taskScheduler = new LimitedConcurrencyLevelTaskScheduler(hashesThreadLimit);
                var listOfTasks = new List<Task>();
                foreach (var work in works) {
                    listOfTasks.Add(Task.Factory.StartNew(
                                                          () => {
                                                              CalculateFingerprint(session, calculateFingerprint, fingerprints, work);
                                                          },
                                                          CancellationToken.None,
                                                          TaskCreationOptions.LongRunning,
                                                          taskScheduler));
                }

                Task.WaitAll(listOfTasks.ToArray(), CancellationToken.None);
            }
        }

        /// <summary>
        /// A result of true means upload. That is the outcome when there is no callback, no stored
        /// fingerprint, or a different hash. The compared hash is du.Fingerprint.Hash rather than
        /// the callback's returned value. For example, stored hash H with date D1, and now the same
        /// hash H with date D2, yields a record of the stored size, H and D2, and a result of
        /// false.
        /// </summary>
        private void CalculateFingerprint(IBackupSession                             ses,
                                          Func<IBackupSession, DataUnit, Cloud, Fingerprint> calculateFingerprint,
                                          ConcurrentBag<Fingerprint>                         fingerprints,
                                          FingerprintWork                                    work) {
            using (this.Operation("CalcFingerprint", ReportLogModes.Timing)) {
                var du = work.GetDataUnit();
                var storedFingerprint = work.GetFingerprint();
                var fingerprint = calculateFingerprint != null ? calculateFingerprint(ses, du, this) : null;
                if (fingerprint == null || storedFingerprint == null || du.Fingerprint.Hash != storedFingerprint.Hash) {
                    work.SetResult(true);
                    return;
                }
                var fp = new Fingerprint(du, storedFingerprint.FileSize, storedFingerprint.Hash, du.ModificationTimeUtc());
                fingerprints.Add(fp);
                work.SetResult(false);
            }
        }

        /// <summary>
        /// FilterProcessed first drops fingerprints the server confirms by hash. Among the rest,
        /// repeats of a hash are held back and everything else is packaged as delta or baseline and
        /// uploaded. Held-back repeats are then checked with the server again, since the first copy
        /// may now be stored. Only those still unconfirmed are reported as failed duplicates.
        /// </summary>
        public bool Protect(IReadOnlyCollection<Fingerprint> fingerprints, bool uploadOnlyUnique = true) {
            using (var op = this.Operation("Protect fingerprints", ReportLogModes.TimingAndDuration)) {
                Guard.AgainstNull(fingerprints,"fingerprints");
                var processed             = this.FilterProcessed(fingerprints);
                var fingerprintsHashCache = new HashSet<string>();
                // This keeps every fingerprint whose non-empty hash was already seen earlier in
                // the batch. HashSet.Add returns false on a repeat. For hashes A, B, A, only the
                // second A is held back.
                IReadOnlyCollection<Fingerprint> duplicateFingerprints = !uploadOnlyUnique
                                                ? new Fingerprint[0]
                                                : processed.Where(
                                                                  f =>
                                                                  !f.Hash.IsNullOrEmpty() &&
                                                                  !fingerprintsHashCache.Add(f.Hash))
                                                           .ToArray();
                var fingerprintsToSend    = processed.Except(duplicateFingerprints).ToList();
                op.Info("Fingerprints to protect: {0}, {1}",
                        fingerprintsToSend.Count,
                        uploadOnlyUnique ? "unique only" : String.Empty);
                // Uploads are tracked as stuck tasks, so some may still be running after this
                // returns. It can also throw AccountSpaceExceededException.
                var allUploaded           = this.Protect(this.GetPackages(fingerprintsToSend, false), true);
                if (duplicateFingerprints.Count > 0) {
                    op.Info("Notifying that {0} files failed to be protected because they are duplicates",
                            duplicateFingerprints.Count);
                    foreach (var duplicate in this.FilterProcessed(duplicateFingerprints)) {
                        var fileInfo = new FileArgs(duplicate.Path, duplicate.FileSize, duplicate.ModifyDateUtc.ToLocalTime(),
                                                    Resources.Cloud_Protect_Failed_to_protect_as_duplicate);
                        this.session.Bus.Event<FileFailed>().Raise(fileInfo);
                    }
                }
                return allUploaded;
            }
        }

        /// <summary>
        /// The finally block runs even when Protect throws, for example on exceeded account space.
        /// If waiting or locked-file handling throws there, that exception replaces the one from
        /// Protect.
        /// </summary>
        public bool ProtectAndWaitForPendingUploads(
            IReadOnlyCollection<Fingerprint> fingerprints,
            bool uploadOnlyUnique = true,
            bool handleLockedFiles = true) {
            try {
                return this.Protect(fingerprints, uploadOnlyUnique);
            } finally {
                this.WaitForPendingUploads();
                if (handleLockedFiles) {
                    this.HandleLockedDataUnits();
                }
            }
        }

        /// <summary>
        /// Wait for pending uploads to complete or for inactivity to time out
        /// </summary>
        public void WaitForPendingUploads() {
            // CompleteAdding lets the waiter's blocking TryTake return false once the queue is
            // empty, which ends WaitForStuckTasks. After that the wait returns.
            using (var op = this.Operation("Waiting for pending uploads", ReportLogModes.TimingAndDuration)) {
                if (this.protectPackagesTask != null) {
                    this.activeUploadPackageTasks.CompleteAdding();
                    try {
                        using (this.Operation("Wait for protect tasks", ReportLogModes.TimingAndDuration)) {
                            this.protectPackagesTask.Wait();
                        }
                    } catch (AggregateException e) {
                        // A cancelled waiter is only logged. The early return skips the retry
                        // below and leaves packagesToProtect for a later call. Any other fault is
                        // rethrown after the reset in finally.
                        var wasCanceled = e.HasInnerException<TaskCanceledException>();
                        op.Error(e);
                        // Task dependent on this can be successful if files were already uploaded if any.
                        // Just rethrow in all other cases.
                        if (!wasCanceled) {
                            throw;
                        }
                        return;
                    } finally {
                        // Blocking collection cannot be reused the next time as it's in completed state 
                        this.activeUploadPackageTasks = new BlockingCollection<UploadPackageTaskData>(20);
                        this.protectPackagesTask.Dispose();
                        this.protectPackagesTask = null;
                    }
                } 
                // Packages from cancelled or failed stuck uploads are retried once. Passing false
                // means nothing is handed off again, so this call waits for every upload itself.
                var retried = this.packagesToProtect.ToArray();
                this.packagesToProtect.Clear();
                // The result is ignored, and AccountSpaceExceededException can still escape. With
                // an empty list this only reads the key secret and returns.
                this.Protect(retried, false);
            }
        }

        /// <summary>
        /// A null day count, or a disabled setting, never removes a file. Otherwise a file must be
        /// strictly older than the limit: 30 days and 1 hour qualifies under a 30-day limit.
        /// </summary>
        bool NeedToRemoveUnchangedFile(DataUnit unit, bool removeUnchangedEnabled, int? removeUnchangedAfterDays) {
            if (removeUnchangedEnabled && removeUnchangedAfterDays != null) {
                // old file without changes
                return DateTime.UtcNow - unit.ModificationTimeUtc() > TimeSpan.FromDays(removeUnchangedAfterDays.Value);
            }
            return false;
        }

        /// <summary>
        /// Applies only when RetainOriginal is set, DoNotSendFileToRdss is not set, and the build
        /// is not PMU.
        /// </summary>
        bool NeedToApplyFileRetentionFilter(BackupOption backupOption) {
            return backupOption.Has(BackupOption.RetainOriginal) && !backupOption.Has(BackupOption.DoNotSendFileToRdss) && !BuildSettings.IsPmu;
        }

        #endregion

        #region private

        /// <summary>
        /// Recalculates protection status of provided fingerprints.
        /// </summary>
        /// <param name="fingerprints">Enumerable fingerprints to process.</param>
        /// <returns>Unprocessed fingerprints</returns>
        private IReadOnlyCollection<Fingerprint> FilterProcessed(IReadOnlyCollection<Fingerprint> fingerprints) {
            var list = new List<Fingerprint>();
            var currentBatch = new List<Fingerprint>();
            foreach (var fingerprint in fingerprints) {
                currentBatch.Add(fingerprint);
                if (currentBatch.Count == this.confirmBatchSize) {
                    if (this.cancelation.IsCanceled()) {
                        return list;
                    }
                    var batchResult = this.ConfirmBatch(currentBatch);
                    list.AddRange(batchResult);
                    currentBatch = new List<Fingerprint>();
                }
            }
            if (this.cancelation.IsCanceled()) {
                return list;
            }
            if (currentBatch.Count > 0) {
                var batchResult = this.ConfirmBatch(currentBatch);
                list.AddRange(batchResult);
            }
            return list;
        }

        /// <summary>
        /// Recalculates protection status of provided fingerprints (only fingerprints with hashes will be processed).
        /// NB: Fingerprints without hashes must be protected before calling this method.
        /// </summary>
        /// <param name="fingerprints">Enumerable fingerprints to process.</param>
        /// <returns>Unprocessed fingerprints</returns>
        private IReadOnlyCollection<Fingerprint> ConfirmBatch(IReadOnlyCollection<Fingerprint> fingerprints) {
            var remaining = new List<Fingerprint>();
            if (fingerprints.All(
                                 f => String.IsNullOrEmpty(f.Hash))) {
                return fingerprints;
            }
            var batchInfo = new List<ProtectByHashFileInfo>();
            var infoToFingerprintIndex = new Dictionary<int, Fingerprint>();

            foreach (var fingerprint in fingerprints) {
                var fileInfo = this.CreateProtectFileInfo(fingerprint);
                fileInfo.Index = batchInfo.Count;
                batchInfo.Add(fileInfo);
                infoToFingerprintIndex[fileInfo.Index] = fingerprint;
            }
            IReadOnlyCollection<ProtectByHashFileInfoResult> results;
            try {
                // Cancellation propagates. Any other server failure is logged and returns the
                // whole batch as unconfirmed, so those files move on to upload.
                results = this.server.ProtectByHash(batchInfo, this.session.BackupTerminationToken);
            } catch(OperationCanceledException) {                
                throw;
            } catch (Exception e) {
                this.Log.Error(e, "Failed to confirm fingerprint batch");
                return fingerprints.ToList();
            }

            var uploadedSize = 0L;
            var unchangedCount = 0L;
            var unchangedSize = 0L;
            var confirmed = new List<Fingerprint>();
            Fingerprint lastConfirmed = null;
            foreach (var info in results) {
                Fingerprint fingerprint;
                // Matched indexes are removed. An unknown or repeated index is logged and skipped,
                // and indexes the server never answered remain to be added to the result at the
                // end.
                if (!infoToFingerprintIndex.TryGetValue(info.Index, out fingerprint)) {
                    this.Log.Warn("Failed to find fingerprint by index in batch: {0}", info.Index);
                    continue;
                }
                infoToFingerprintIndex.Remove(info.Index);

                if (Context.I.LogManager.LogSettings.LogProtectBatchByHash) {
                    this.Log.Debug("PBH\t{0}\t{1}", info.Status, fingerprint.Path);
                }

                // Unspecified and SaControllerFailed send the file on to upload. Uploaded and
                // Protected both confirm it: the first counts toward uploaded size, the second
                // toward unchanged. Any other status drops the fingerprint from both lists.
                switch (info.Status) {
                    case ProtectByHashFileStatus.Unspecified:
                        remaining.Add(fingerprint);
                        this.Log.Error("{0}", info.ErrorMessage);
                        break;
                    case ProtectByHashFileStatus.SaControllerFailed:
                        remaining.Add(fingerprint);
                        break;
                    case ProtectByHashFileStatus.Uploaded:
                        confirmed.Add(fingerprint);
                        uploadedSize += fingerprint.FileSize;
                        this.TrackBaselineData(fingerprint, info);
                        this.session.Bus.Event<FileUploaded>().Raise(new FileUploadedArgs(fingerprint.Owner.Path(),
                                                                                       fingerprint.FileSize,
                                                                                       fingerprint.ModifyDateUtc.ToLocalTime(),
                                                                                       0,
                                                                                       fingerprint.IsNew));
                        lastConfirmed = fingerprint;
                        break;
                    case ProtectByHashFileStatus.Protected:
                        confirmed.Add(fingerprint);
                        unchangedCount++;
                        unchangedSize += fingerprint.FileSize;
                        this.TrackBaselineData(fingerprint, info);
                        this.session.Bus.Event<FileUnchanged>().Raise(fingerprint.Owner.Path(),
                                                                      fingerprint.FileSize,
                                                                      fingerprint.ModifyDateUtc.ToLocalTime());
                        lastConfirmed = fingerprint;
                        break;
                }
            }
            // FilesProcessed covers both confirmed kinds. FilesUnchanged counts only Protected
            // results.
            var totalSize = uploadedSize + unchangedSize;
            if (totalSize > 0) {
                var processedFilesNames = confirmed.Select(f => f.Path).ToList();
                this.session.Bus.Event<FilesProcessed>().Raise(processedFilesNames, totalSize);
            }
            if (unchangedCount > 0) {
                this.session.Bus.Event<FilesUnchanged>().Raise(unchangedCount, unchangedSize);
            }

            // Only the last confirmed file in the batch raises FileStatusChanged, so each batch
            // raises at most one.
            if (lastConfirmed != null) {
                this.session.Bus.Event<FileStatusChanged>().Raise(lastConfirmed.Path, FileStatus.Protected);
            }
            if (confirmed.Count > 0) {
                // Confirmed fingerprints are stored through the protect repository in one write
                // for the batch.
                this.protectRepository.Write(confirmed);
            }
            if (infoToFingerprintIndex.Count > 0) {
                remaining.AddRange(infoToFingerprintIndex.Values);
            }
            return remaining;
        }

        /// <summary>
        /// Maps the owner to the server's baseline only when the result carries both an id and a
        /// non-empty hash.
        /// </summary>
        private void TrackBaselineData(Fingerprint fingerprint, ProtectByHashFileInfoResult info) {
            if (info.BaselineId.HasValue && !String.IsNullOrEmpty(info.BaselineHash)) {
                this.cache.Map(fingerprint.Owner, info.BaselineHash, info.BaselineId.Value);
            }
        }

        /// <summary>
        /// Creates protect file info
        /// </summary>
        private ProtectByHashFileInfo CreateProtectFileInfo(Fingerprint fingerprint) {
            var path = fingerprint.Path;
            return new ProtectByHashFileInfo {
                                                 ClientFileHash          = fingerprint.Hash,
                                                 ClientFileMofifyDateUtc = fingerprint.ModifyDateUtc,
                                                 ClientFileSize          = fingerprint.FileSize,
                                                 ClientFileName          = Path.GetFileName(path),
                                                 ClientFolderPath        = Path.GetDirectoryName(path),
                                                 BackupType              = session.BackupType.ToRDSSBackupType()
                                             };
        }

        /// <summary>
        /// Protect passed packages.
        /// </summary>
        /// <param name="packages">Packages to protect.</param>
        /// <param name="trackStuckTasks">Whether stuck uploads are handed over to be waited for later.</param>
        /// <returns>Is everything uploaded or not.</returns>
        /// <exception cref="AccountSpaceExceededException">Thrown when user does not have enough space left on account.</exception>
        private bool Protect(IEnumerable<ICloudPackage> packages, bool trackStuckTasks) {
            long exceededSize;
            using (var op = this.Operation("Protect packages", ReportLogModes.TimingAndDuration)) {
                try {
                    // An invalid key hash aborts before uploading. Any other failure to read the
                    // secret is only logged.
                    this.password.GetSecret(CancellationToken.None);
                } catch (InvalidEncryptionKeyHashException) {
                    throw;
                } catch (Exception e) {
                    op.Warn(e);
                }

                var allUploaded = true;
                // Every time main thread provides a task to execute they remove it from ring buffer

                var threadsCount = this.session.Account.ThreadsCount;
                // GetRing enumerates the lazy GetPackages sequence in full, so all packaging
                // happens here, before the first upload task starts.
                var ring         = this.GetRing(packages, out exceededSize);
                var list         = new List<UploadPackageTaskData>();
                // Initial fill, skipped once the invalid-key flag is set.
                while (ring.Count > 0 && list.Count < threadsCount && !this.invalidFileEncryptionHash) {
                    var pkg = ring.Dequeue();
                    // Each task gets its own source linked to backup termination, so it can be
                    // cancelled alone when it is stuck.
                    var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.session.BackupTerminationToken);
                    // Starts set and is passed to Upload. It is reset when the task is handed to
                    // the waiter and set again by WaitForStuckTasks.
                    var pausedEvent = new ManualResetEventSlim(true);
                    UploadPackageTaskData data = new UploadPackageTaskData(
                        Task.Factory.StartNew(() => {
                                                  // Copies the ambient operation onto the pool thread
                                                  // that runs the upload.
                                                  Operation.Current = op;
                                                  return this.UploadFingerprintInPackageSafe(pkg,
                                                                                             cancelTokenSource.Token,
                                                                                             pausedEvent);
                                              },
                                              cancelTokenSource.Token,
                                              TaskCreationOptions.None,
                                              TaskScheduler.Default),
                        pkg,
                        cancelTokenSource,
                        pausedEvent);

                    list.Add(data);
                }
                Queue<ICloudPackage> earlierFailedPackages = new Queue<ICloudPackage>();
                try {
                    while (list.Count > 0) {
                        // Returns -1 after 30 s so the stuck check below still runs. A cancelled
                        // BackupTerminationToken throws OperationCanceledException, which is
                        // caught at the end.
                        var finishedIndex = Task.WaitAny(list.Select(t => t.GetUploadTask()).ToArray(),
                                                         30000,
                                                         this.session.BackupTerminationToken);
                        if (finishedIndex >= 0) {
                            var finishedTask = list[finishedIndex].GetUploadTask();
                            // Only a task that ran to completion yields retry packages. Checking
                            // first keeps Result from throwing, and packages of faulted or
                            // cancelled tasks are not retried here.
                            if (!finishedTask.IsFaulted && !finishedTask.IsCanceled) {
                                var failedPackages = finishedTask.Result;
                                while (failedPackages.Count > 0) {
                                    earlierFailedPackages.Enqueue(failedPackages.Dequeue());
                                }
                            }
                            list[finishedIndex].Dispose();
                            list.RemoveAt(finishedIndex);
                        }

                        // Additionally notify remaining tasks and their units that these tasks are stuck.
                        var stuckTasks = new List<UploadPackageTaskData>();
                        foreach (var stuckTask in list) {
                            // With trackStuckTasks false, a stuck task stays in the list and is
                            // waited on like any other.
                            if (!(stuckTask.GetCloudPackage().IsStuck && trackStuckTasks)) {
                                continue;
                            }
                            // While fewer than 20 are queued, the task is paused, handed to the
                            // waiter and removed here, which frees its slot. When the queue is
                            // full, it is cancelled and its package goes to the front of the
                            // retries.
                            if (this.activeUploadPackageTasks.TryAdd(stuckTask)) {
                                op.Info("Task is stuck. Added task for upload later");
                                stuckTask.GetPauseEvent().Reset();
                                this.TrackUploadStuckTask();

                            } else {
                                op.Info("Task is stuck. Already all adding tasks for upload later :{0}", this.activeUploadPackageTasks.Count);

                                stuckTask.cancellationSource.Cancel();
                                earlierFailedPackages.Enqueue(stuckTask.GetCloudPackage());
                            }
                            stuckTasks.Add(stuckTask);
                        }

                        // remove all stuck tasks from the list
                        list.RemoveAll(t => stuckTasks.Contains(t));

                        // Refill prefers earlier failures over new packages. After user
                        // cancellation nothing new starts, and the loop ends once running tasks
                        // finish, leaving queued packages unsent with allUploaded still true.
                        while (this.cancelation.IsCanceled() == false && list.Count < threadsCount && (ring.Count > 0 || earlierFailedPackages.Count > 0)) {
                            ICloudPackage pkg;
                            if (earlierFailedPackages.Count > 0) {
                                pkg = earlierFailedPackages.Dequeue();
                            } else {
                                pkg = ring.Dequeue();
                            }
                            var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.session.BackupTerminationToken);
                            var pausedEvent       = new ManualResetEventSlim(true);
                            UploadPackageTaskData data = new UploadPackageTaskData(
                                Task.Factory.StartNew(() => {
                                                          Operation.Current = op;
                                                          return this.UploadFingerprintInPackageSafe(pkg,
                                                                                                     cancelTokenSource.Token,
                                                                                                     pausedEvent);
                                                      },
                                                      cancelTokenSource.Token,
                                                      TaskCreationOptions.None,
                                                      TaskScheduler.Default),
                                pkg,
                                cancelTokenSource,
                                pausedEvent);

                            list.Add(data);
                        }
                    }
                } catch (AggregateException e) {
                    if (e.InnerExceptions == null) {
                        op.Error(e);
                    } else {
                        foreach (var exception in e.Flatten().InnerExceptions) {
                            var tce   = exception as TaskCanceledException;
                            allUploaded = false;
                            if (exception != null && tce == null) {
                                op.Error(exception);
                                this.session.Bus.Event<Error>().Raise(exception.FriendlyMessage());
                            }
                            if (tce != null && !this.connectionErrorNotified && !session.IsUserCanceled) {
                                op.Error(tce);
                                this.session.Bus.Event<Error>().Raise(Resources.Cloud_UploadPackages_Backup_can_t_continue_due_to_server_is_too_busy_or_unavailable_EventMdg);
                                this.connectionErrorNotified = true;
                            }
                        }
                    }
                } catch (OperationCanceledException) {
                    op.Warn("Protect task was canceled");
                }
                // Packages that fit have already been uploaded by this point. The space error is
                // raised only after them.
                if (exceededSize > 0) {
                    throw AccountSpaceExceededException.New(this.session.Account.AccountSize,
                                                            this.session.Statistics.UploadAndUnchangedSize,
                                                            exceededSize);
                }
                return allUploaded;
            }
        }

        /// <summary>
        /// accountSize is never increased, so each package is tested alone. For example, 10 MB and
        /// 20 MB packages are checked as Exceeds(10 MB) and Exceeds(20 MB). Rejected packages raise
        /// FileFailed for every file they hold.
        /// </summary>
        private Queue<ICloudPackage> GetRing(IEnumerable<ICloudPackage> packages, out long exceededSize) {
            var accountSize = 0L;
            exceededSize    = 0L;
            var ring        = new Queue<ICloudPackage>();
            foreach (var pkg in packages) {
                if (this.session.Exceeds(accountSize + pkg.Size)) {
                    this.Log.Error("Abort protecting process as soon as upload size exceeded");
                    exceededSize = exceededSize + pkg.Size;
                    var exceptionMsg = string.Format(Resources.Cloud_UploadPackages_You_have_exceeded_your_account_storage_space___0__ExceptionMsg, this.session.Account.AccountSize.ToSizeString());
                    foreach (var dataUnit in pkg.Files) {
                        var fingerprint = dataUnit.Fingerprint;
                        var fi = new FileArgs(fingerprint.Path, fingerprint.FileSize,fingerprint.ModifyDateUtc.ToLocalTime(),
                                                      exceptionMsg);
                        this.session.Bus.Event<FileFailed>().Raise(fi);
                    }
                } else {
                    ring.Enqueue(pkg);
                }
            }
            return ring;
        }

        /// <summary>
        /// Returns the packages to retry. The result is empty after success or when the key is
        /// already invalid. It is the same package when cancelled before upload. It is fresh
        /// baseline packages after a partial or network failure. An invalid key sets the flag and
        /// faults the task, and other exceptions also fault it.
        /// </summary>
        private Queue<ICloudPackage> UploadFingerprintInPackageSafe(ICloudPackage pkg, CancellationToken cancelToken, ManualResetEventSlim pausedEvent) {
            LocalizationManager.SetAppCultureToCurrentThread();
                var failedPackages = new Queue<ICloudPackage>();

                if (this.invalidFileEncryptionHash) {
                    return failedPackages;
                }
                // The package waits in the queue only so that the cancellation return hands it
                // back for retry.
                failedPackages.Enqueue(pkg);

                if (this.cancelation.IsCanceled()) {
                    return failedPackages;
                }

                var failedPkg = failedPackages.Dequeue();
                    try {
                        failedPkg.Upload(this.password, cancelToken, pausedEvent);
                    } catch (InvalidEncryptionKeyHashException e) {
                        this.OnInvalidEncHash(e);
                        throw;
                    } catch (NotProperlyUploadedException e) {
                        Log.Error("NotProperlyUploadedException, failed packages.count {0}", e.FailedUnits.Count);
                        Log.Warn(e);
                        // Only the failed fingerprints are rebuilt, as full baselines rather than
                        // deltas. GetPackages sorts this list in place.
                        var packages = this.GetPackages(e.FailedFingerprints, true);
                        foreach (var package in packages) {
                            failedPackages.Enqueue(package);
                        }
                    } catch (WebCommunicationException e) {
                        this.Log.Warn(e);
                        // A network error retries every file in the package as a baseline.
                        var packages = this.GetPackages(pkg.Files.Select(u => u.Fingerprint).ToList(), true);
                        foreach (var package in packages) {
                            failedPackages.Enqueue(package);
                        }
                    }
                return failedPackages;
        }

        /// <summary>
        /// The flag is checked again under the lock, so only the first of several simultaneous
        /// failures logs and raises the error. Being volatile, the flag is seen by other threads
        /// without taking the lock.
        /// </summary>
        private void OnInvalidEncHash(InvalidEncryptionKeyHashException e) {
            lock (this.invalidEncHashLock) {
                // Sometimes all packages are close to failure and we have
                // simultaneous notifications of failed enc key
                if (!this.invalidFileEncryptionHash) {
                    this.invalidFileEncryptionHash = true;
                    this.Log.Error(e);
                    this.session.Bus.Event<Error>().Raise(e.Message);
                }
            }
        }

        /// <summary>
        /// Lazy iterator: sorts the list in place by size, smallest first (300, 10, 50 becomes 10,
        /// 50, 300), and builds a baseline or delta for each file. A locked non-temporary file is
        /// recorded and skipped. Any other IOException is swallowed and the owner itself is
        /// packaged. NextPackage returns null until a package is ready, and LastPackage yields the
        /// rest. Cancellation stops without yielding LastPackage.
        /// </summary>
        private IEnumerable<ICloudPackage> GetPackages(List<Fingerprint> fingerprints, bool createBaseline) {
            fingerprints.Sort((f1, f2) => f1.FileSize.CompareTo(f2.FileSize));
            foreach (var fingerprint in fingerprints) {
                DataUnit dataToUpload = null;
                try {
                    dataToUpload = createBaseline
                                       ? this.cache.CreateBaseline(fingerprint.Owner)
                                       : this.cache.CreateDeltaOrBaseline(fingerprint.Owner);
                } catch (IOException ex) {
                    if (ex.FileIsLocked() && !(fingerprint.Owner is ITemporary)) {
                        if (!this.lockedUnits.Contains(fingerprint.Owner)) {
                            this.lockedUnits.Add(fingerprint.Owner);
                        }
                        continue;
                    }
                }
                this.packageBuilder.Add(dataToUpload ?? fingerprint.Owner);
                if (this.cancelation.IsCanceled()) {
                    yield break;
                }
                var package = this.packageBuilder.NextPackage();
                if (package == null)
                {
                    continue;
                }
                yield return package;
            }
            var lastPackage = this.packageBuilder.LastPackage();
            if (lastPackage != null) {
                yield return lastPackage;
            }
        }

        /// <summary>
        /// The lock with the null check starts at most one waiter per round. It starts with
        /// BackupTerminationToken, so if backup has already terminated, the task is cancelled and
        /// WaitForPendingUploads treats that as cancellation.
        /// </summary>
        private void TrackUploadStuckTask() {
            lock (this.trackUploadStuckTasksLock) {
                if (this.protectPackagesTask == null) {
                    var parentOp = Operation.Current;
                    this.protectPackagesTask = Task.Factory.StartNew(() => {
                        Operation.Current = parentOp;
                        this.WaitForStuckTasks();
                    }, this.session.BackupTerminationToken);
                }
            }
        }

        /// <summary>
        /// Waits for stuck upload tasks; packages of canceled or failed uploads are kept to be protected again.
        /// </summary>
        private void WaitForStuckTasks() {
            using (var op = this.Operation("Wait for stuck tasks", ReportLogModes.TimingAndDuration)) {
                while (this.activeUploadPackageTasks.TryTake(out var task, -1, CancellationToken.None)) {
                    task.GetPauseEvent().Set();
                    var completed = false;
                    var consecutiveFails = 0;
                    do {
                        op.Debug("Wait for tasks with Size: {0}", task.GetCloudPackage().Size);
                        // A cancelled BackupTerminationToken makes this wait throw. The waiter
                        // then stops, and WaitForPendingUploads sees the error. A faulted or
                        // cancelled task only ends the wait.
                        Task.WaitAny(new Task[] { task.GetUploadTask() }, this.tasksWaitTimeout, session.BackupTerminationToken);

                        op.Debug("Wait for tasks queue - finished waiting");

                        if (task.GetUploadTask().IsCompleted) {
                            op.Debug("Task is completed!");
                            // A faulted or cancelled task gives no retry queue.
                            if (!task.GetUploadTask().IsFaulted && !task.GetUploadTask().IsCanceled) {
                                var failedPackages = task.GetUploadTask().Result;
                                this.packagesToProtect.AddRange(failedPackages.ToArray());
                            }
                            completed = true;
                            break;
                        }

                        if (task.GetCloudPackage().IsStuck) {
                            consecutiveFails++;
                        } else {
                            consecutiveFails = 0;
                        }
                        // after 2 consecutive fails - cancel task.
                    } while (consecutiveFails <= 1);
                    if (!completed) {
                        op.Info("Canceling stuck task");
                        task.cancellationSource.Cancel();
                    }
                    
                    // If token is canceled, task will be actually aborted at it's own time.
                    if (task.cancellationSource.IsCancellationRequested) {
                        this.packagesToProtect.Add(task.GetCloudPackage());
                    }
                    task.Dispose();
                }
            }
        }

        #endregion

        #region nested types

        /// <summary>
        /// Pairs a unit with its stored fingerprint, which is null when there is none, and a
        /// result. The result stays null until CalculateFingerprint sets it, and true means upload.
        /// Each item is written by one hashing task and read after all of them have finished.
        /// </summary>
        private sealed class FingerprintWork {
            private readonly DataUnit    dataUnit;
            private readonly Fingerprint fingerprint;
            private          bool?       result;

            public FingerprintWork(DataUnit dataUnit, Fingerprint fingerprint) {
                this.dataUnit    = dataUnit;
                this.fingerprint = fingerprint;
            }

            public DataUnit GetDataUnit() {
                return this.dataUnit;
            }

            public Fingerprint GetFingerprint() {
                return this.fingerprint;
            }

            public bool? GetResult() {
                return this.result;
            }

            private void StoreResult(bool? value) {
                this.result = value;
            }

            public void SetResult(bool value) {
                this.StoreResult(value);
            }
        }

        #endregion
    }
}

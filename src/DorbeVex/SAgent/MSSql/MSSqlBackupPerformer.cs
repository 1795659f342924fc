/*
 * Backs up the SQL Server databases selected for the account, one database at a time, and reports
 * each step as events on the session bus. GetItemsToBackup must run first, because it creates the
 * shared _vssBackup and fills _allDatabases, and later steps read both. For each database,
 * PrepareFolder builds an MsSqlBackupManager and produces the backup-set files.
 * ProcessBackupsetFiles then fingerprints and protects those files in the cloud, and
 * FinalizeDatabaseBackup either marks the backup as succeeded or reports the files as failed.
 * Selected databases that were not backed up are reported as unavailable by CheckOfflineDatabases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ServiceModel;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.Domain;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.AccountPlanService;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ServerBackup.SQL;
using DorbeVex.Client.Library.Core.ShadowCopy;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.Common.Exceptions;
using DorbeVex.Common.Localization;
using CommonResources = DorbeVex.Common.Resources;
using DorbeVex.SAgent.BackupPerforming;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core.Domain.Exceptions;
using DorbeVex.SAgent.GlobalEvents;
using DorbeVex.SAgent.GlobalEvents.Items;
using DorbeVex.SAgent.Transfer;
using SOS.Client.Core.Domain.Utils;

namespace DorbeVex.SAgent.MSSql
{
    public class MSSqlBackupPerformer : BackupPerformerBase<ServerDatabase>
    {
        /// <summary>
        /// Every database the manager knows, including offline and unselected ones; used to clear
        /// Exception, to find unavailable databases and to count FilesTotal.
        /// </summary>
        private IList<ServerDatabase> _allDatabases;
        /// <summary>
        /// Manager for the database being processed; created in PrepareFolder, and used and then
        /// set to null in FinalizeDatabaseBackup, so each database gets its own manager.
        /// </summary>
        private MsSqlBackupManager _backupManager;
        /// <summary>
        /// Name stored by the OnPrepareBackupStarted handler so that later progress events can name
        /// the file being prepared.
        /// </summary>
        private string _preparingFileName;
        /// <summary>
        /// Processed size from the last PrepareBackupCompleted event; sent with DatabaseUploaded
        /// when the backup succeeds.
        /// </summary>
        private long _currentDatabaseServerSize;
        /// <summary>
        /// Sizes of the uploads since the list was last replaced in PrepareFolder; if a backup
        /// fails, CleanupFailedBackup raises UploadedFileFailed once for each size.
        /// </summary>
        private List<long> _uploadedSizes = new List<long>();
        /// <summary>
        /// Created in GetItemsToBackup and handed to every later MsSqlManager built by
        /// PrepareBackupManager.
        /// </summary>
        private IVssBackup _vssBackup;

        public MSSqlBackupPerformer(IBackupSession session)
            : base(session)
        {
            // The handler reads the field each time it runs, so after PrepareFolder replaces the
            // list, new sizes go into the new list.
            Session.Bus.Event<FileUploaded>().Subscribe(e => _uploadedSizes.Add(e.Size));
        }

        /// <summary>
        /// Returns false so no file totals are computed up front; BuildInitialBackupSummary fills
        /// FilesTotal from the database lists instead.
        /// </summary>
        protected override bool NeedsCalculateTotalFilesCountAndSize
        {
            get { return false; }
        }

        protected override void NothingToBackupAction()
        {
            Session.Bus.Event<Warn>().Raise(Resources.MSSqlBackupPerformer_RunBackup_There_are_no_databases_set_up_for_backup_or_server_is_unavailable_EventMsg);
            Session.IsReportRequired = true;
            // An empty list makes every selected known database count as unavailable, so each one
            // gets its own failure event.
            CheckOfflineDatabases(new List<ServerDatabase>());
        }

        protected override IList<ServerDatabase> GetItemsToBackup()
        {
            IList<ServerDatabase> result;

            // The manager is disposed once the list is loaded, but _vssBackup outlives it and is
            // reused for each database.
            var repository = new MsSqlRepository(Session.Account.Login);
            _vssBackup = new VssBackup(true, OperationTypeWriterId.MsSqlWiterId);
            using (var manager = new MsSqlManager(_vssBackup, repository, null))
            {
                    // Offline databases are left out of the backup, but they stay in
                    // _allDatabases, so CheckOfflineDatabases reports them if they are selected.
                    result = manager.LoadDatabasesForBackup().Where(e=> !e.Offline).ToList();
                _allDatabases = manager.GetKnownDatabases();
            }

            return result;
        }

        protected override List<DataUnit> PrepareFolder(ServerDatabase database)
        {
            Log.Debug("Preparing backup for database '{0}'", database.Name);
            // A database already on OnceOnly scheduling keeps it; any other database takes the
            // session's schedule type.
            database.ScheduleType = database.ScheduleType == ScheduleTypes.OnceOnly ? ScheduleTypes.OnceOnly : Session.ScheduleType;
            // BackupType is tested as a flag, so any value with the Incremental bit set takes this
            // path.
            if ((Session.BackupType & BackupType.Incremental) == BackupType.Incremental)
            {
                if (database.ScheduleType == ScheduleTypes.Legacy)
                {
                    Session.Bus.Event<Warn>().Raise(Resources.OldServerBackupSchedulingFound);
                }
                else if (database.FullBackupDateKnown.ToUniversalTime().Date == DateTime.UtcNow.Date)
                {
                    Session.Bus.Event<Info>().Raise(Resources.SkipIncrementalDueToFullBackupToday);
                    return null;
                }
            }

            // Clearing Exception here keeps an error recorded for an earlier database out of this
            // database's cleanup messages.
            if (_allDatabases.Contains(database))
                Exception = null;

            _backupManager = null;
            // A fresh list keeps the upload sizes of the previous database from being reported as
            // failed for this one.
            _uploadedSizes = new List<long>();

            try
            {
                // Only Legacy databases decide for themselves whether this backup type is due; any
                // error there marks the report as required and is rethrown.
                if (database.ScheduleType == ScheduleTypes.Legacy)
                {
                    if (!database.IsBackupRequired(Session.BackupType))
                    {
                        return null;
                    }
                }
                
            }
            catch (Exception e)
            {
                Log.Error(e);
                Session.IsReportRequired = true;
                throw;
            }

            // From this point a report is required whatever the outcome.
            Session.IsReportRequired = true;

            // OnceOnly always gives a full backup; otherwise the database decides from the
            // session's backup type.
            var isFull = database.ScheduleType == ScheduleTypes.OnceOnly || database.IsFullBackup(Session.BackupType);
            _backupManager = PrepareBackupManager(_vssBackup, database, isFull);
            try
            {
                var info = string.Format(Resources.MSSqlBackupPerformer_RunBackup_Starting__0__backup_of__1___2__database_EventMsg,
                    isFull ? Resources.MSSqlBackupPerformer_RunBackup_a_full : Resources.MSSqlBackupPerformer_RunBackup_an_Differential, database.ServerUnit.Name, database.Name);

                Session.Bus.Event<DatabaseBackupStarted>().Raise(database.Name, database.Size);
                Session.Bus.Event<Info>().Raise(info);

                // A failed cloud cleanup, or a cancel by the user, aborts the whole database
                // before any files are produced.
                if (!PurgePendingFolder(_backupManager, database.ServerUnit.Name, database.Name) || Session.IsUserCanceled)
                {
                    throw new AbortBackupException();
                }

                // Opens the share connection for the temporary folder before the backup set is
                // gathered.
                Session.NetworkManager.OpenConnectionsForNetShareFolders(new[] { database.TempBackupFolder });

                var result = _backupManager.GetBackupsetFiles();

                // Only a non-full backup records its last backup time at this point.
                if (!isFull)
                {
                    _backupManager.UpdateLastBackupTime();
                }

                // This only reports an empty set; on an empty set, the First call on the next line
                // then throws, and the catch below handles that exception.
                LogNoFilesError(result, database);

                // Share connections are opened only for the first file's path.
                Session.NetworkManager.OpenConnectionsForNetShareFolders(new[] { result.First().Path() });

                LogFileStatuses(result);

                // Every file is logged, but only the files that exist are returned; retention is
                // applied before the upload starts.
                result = result.Where(e => e.Exists()).ToList();
                RetentionPolicyManager.ApplyRetentionPolicy(database, Session);
                return result;
            }
            catch (Exception exc)
            {
                // Retry only when an incremental backup fails with SQL Server's "too early to
                // apply" LSN error; the chain of earlier backups cannot take this one, so the
                // database is switched to OnceOnly scheduling and prepared again as a full backup.
                if (!isFull && exc.InnerException != null && 
                    new System.Text.RegularExpressions.Regex(@"The log in this backup set terminates at LSN \d+, which is too early to apply to the database. A more recent log backup that includes LSN.*? can be restored.").IsMatch(exc.InnerException.Message)
                    ) // we can not perform restore if point user PIT from inside previous log file 
                {
                    Session.Bus.Event<Error>().Raise(string.Format(Resources.MSSqlBackupPerformer_Cant_Perform_Differential_Backup, database.Name));
                    // OnceOnly forces isFull on the retry, so the LSN branch cannot match again
                    // and the recursion ends after one extra call.
                    database.ScheduleType = ScheduleTypes.OnceOnly;
                    return PrepareFolder(database);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// The reported file name is DatabaseFile when it is set, and the database name otherwise;
        /// one failure produces file, database and general error events.
        /// </summary>
        protected override void OnItemProcessingError(ServerDatabase database, Exception e)
        {
            var args = new FileArgs(
                !string.IsNullOrEmpty(database.DatabaseFile) ? database.DatabaseFile : database.Name,
                database.Size, database.ModificationTime, e.Message);
            Session.Bus.Event<FileFailed>().Raise(args);
            Session.Bus.Event<DatabaseFailed>().Raise(database.Name, e.Message);
            Session.Bus.Event<Error>().Raise(e.FriendlyMessage());
        }

        /// <summary>
        /// Files are handled in order, and each is protected before the next one starts, so a
        /// failure stops the loop at that file.
        /// </summary>
        protected override bool ProcessBackupsetFiles(ServerDatabase database, List<DataUnit> files, Cloud cloud, IBackupSession session = null, IBackupsetFilter filter = null)
        {
            Session.Bus.Event<Info>().Raise(Resources.MSSqlBackupPerformer_RunBackup_Uploading___EventMsg);
            var fileFailed = false;
            var protectConfirmed = files.Count > 0;
            foreach (var file in files.Cast<BackupsetFile>())
            {
                // A cancel returns false at once, without the summary warning below.
                if (Session.IsUserCanceled)
                    return false;

                // These handlers are added for each file and removed once it is processed, so only
                // a ProtectFileFailed or FileFailed raised while a file is processed sets
                // fileFailed.
                Action<FileArgs> setFileFailed = e => fileFailed = true;
                Session.Bus.Event<ProtectFileFailed>()
                    .Subscribe(setFileFailed);
                Session.Bus.Event<FileFailed>()
                    .Subscribe(setFileFailed);

                try
                {
                    file.Fingerprint = Session.FingerprintCalculator.Compute(file);

                    // protectConfirmed stays true only while the protect of every file is
                    // confirmed; an empty set is never confirmed.
                    protectConfirmed &= cloud.ProtectAndWaitForPendingUploads(new List<Fingerprint>() { file.Fingerprint }, true, true);
                }
                catch (Exception ex)
                {
                    // Any error while fingerprinting or protecting ends the whole set with a
                    // warning; the finally block still removes this file's handlers.
                    Log.Error(ex);
                    var message = string.Format(Resources.MSSqlBackupPerformer_Upload_Couldn_t_upload_all__0__data__1_EventMsg,
                        this.Session.BackupType.Description(),
                        ex.FriendlyMessage());
                    Session.Bus.Event<Warn>().Raise(message);
                    return false;
                }
                finally
                {
                    Session.Bus.Event<ProtectFileFailed>().Unsubscribe(setFileFailed);
                    Session.Bus.Event<FileFailed>().Unsubscribe(setFileFailed);
                }
            }

            // The warning is raised once after the loop, however many files failed.
            if (fileFailed)
            {
                var message = string.Format(CommonResources.SkipSingleUploadError, this.Session.BackupType.GetEnumDescription());
                Session.Bus.Event<Warn>().Raise(message);
            }

            // Success needs no cancel, no failure event and a confirmed protect for every file.
            return !Session.IsUserCanceled && !fileFailed && protectConfirmed;
        }


        /// <summary>
        /// Returns true when there is no pending folder or the purge succeeds. A communication
        /// error while the internet is down waits and retries without limit; any other error
        /// returns false with a warning.
        /// </summary>
        private bool PurgePendingFolder(MsSqlBackupManager backupManager, string server, string dbName)
        {
            Session.Bus.Event<Info>().Raise(string.Format(Resources.MSSqlBackupPerformer_PurgePendingFolder_Running_cloud_cleanup_for__0___1_EventMsg, server, dbName));
            var pendingFolder = backupManager.GetPendingBackupFolder();
            if (string.IsNullOrEmpty(pendingFolder))
            {
                Log.Debug("Pending folder for found");
                return true;
            }
            bool result;

            while (true)
            {
                try
                {
                    backupManager.PurgePendingBackupFolder(pendingFolder);
                    result = true;
                    break;
                }
                catch (CommunicationException e)
                {
                    // With the internet up, the communication error is not a lost connection, so
                    // waiting would not help and the purge is not retried.
                    if (InternetService.IsUp)
                    {
                        Log.Error(e, "Couldn't complete purge pending backup", pendingFolder);

                        var message = string.Format(Resources.MSSqlBackupPerformer_PurgePendingFolder_Couldn_t_complete_cleanup_for__0_1_2_EventMsg, server, dbName, e.Message);
                        Session.Bus.Event<Warn>().Raise(message);

                        result = false;
                        break;
                    }
                    else
                    {
                        // Blocks through InternetService.Wait with the session's termination
                        // token, then the loop tries the purge again.
                        InternetService.Wait(Session.BackupTerminationToken);
                        Log.Debug("Due to communication error trying again");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Couldn't complete purge pending backup", pendingFolder);

                    var message = string.Format(Resources.MSSqlBackupPerformer_PurgePendingFolder_Couldn_t_complete_cleanup_for__0_1_2_EventMsg, server, dbName, e.Message);
                    Session.Bus.Event<Warn>().Raise(message);

                    result = false;
                    break; 
                }
            } 

            return result;
        }

        /// <summary>
        /// The network service is logged out after every database, whatever the outcome.
        /// </summary>
        protected override void FinalizeItemBackup(bool uploaded, IEnumerable<DataUnit> files, ServerDatabase database, long failedDuringCurrentDbBackup)
        {
            FinalizeDatabaseBackup(uploaded, files, database, failedDuringCurrentDbBackup);
            Session.NetworkManager.LogoutNetworkService();
        }

        /// <summary>
        /// Three outcomes: not uploaded with files gives a cleanup; uploaded with zero failed bytes
        /// gives success; anything else, including not uploaded with null files, gives an error
        /// event.
        /// </summary>
        private void FinalizeDatabaseBackup(bool uploaded, IEnumerable<DataUnit> files, ServerDatabase database, long failedSizeDuringCurrentBackup)
        {
            if (!uploaded && files != null)
            {
                CleanupFailedBackup(database, files);
            }
            else if (uploaded && failedSizeDuringCurrentBackup == 0)
            {
                _backupManager.SetBackupSucceeded();
                    
                Session.Bus.Event<DatabaseUploaded>().Raise(database.Name, database.Size, _currentDatabaseServerSize);
                RetentionPolicyManager.ApplyRetentionPolicy(database, Session);
            }
            else
            {
                var message = string.Format(Resources.MSSqlBackupPerformer_FinalizeDatabaseBackup_Couldn_t_backup_all_data_for__0__1__EventMsg, database.ServerUnit.Name, database.Name);

                Session.Bus.Event<Error>().Raise(message);
            }

            // Runs in every branch, so _backupManager must still be set from PrepareFolder when
            // this method is called.
            _backupManager.BackupCompleted();
            _backupManager = null;
        }

        private void CleanupFailedBackup(ServerDatabase database, IEnumerable<DataUnit> files)
        {
            // This prefix labels the FileFailed events; it is replaced by the exception message
            // before DatabaseFailed is raised.
            var errorMessage = string.Format("[{0}\\{1}] Database backup failed: ", database.ServerUnit.Name, database.Name);

            // Each size recorded since PrepareFolder is raised again as failed, so the uploaded
            // bytes of this database count as a failure.
            foreach (var failedSize in _uploadedSizes)
            {
                Session.Bus.Event<UploadedFileFailed>().Raise(failedSize);
            }

            foreach (var file in files.Cast<MSSqlBackupsetFile>())
            {
                Session.Bus.Event<FileFailed>().Raise(
                                    new FileArgs(file.Path(), file.Size, file.ModificationTime, errorMessage));
            }

            if (Exception != null)
            {
                Log.Error(Exception);
            }

            var exceptionMessage = Exception != null ? Exception.Message : string.Empty;

            // After a cancel by the user, neither DatabaseFailed nor the error event is raised;
            // only the file events above remain.
            if (!Session.IsUserCanceled)
            {
                errorMessage = exceptionMessage;
                Session.Bus.Event<DatabaseFailed>().Raise(
                    database.Name,
                    string.Format(Resources.MSSqlBackupPerformer_CleanupFailedBackup__0__Database_backup_failed___1_EventMsg, BackupOptionDescription.Get(Session.BackupOption),
                    errorMessage));
            }

            if (!Session.IsUserCanceled && !string.IsNullOrEmpty(exceptionMessage))
            {
                Session.Bus.Event<Error>().Raise(exceptionMessage);
            }
        }

        protected override void PostBackupAction(IList<ServerDatabase> databases)
        {
            CheckOfflineDatabases(databases);
        }

        /// <summary>
        /// Databases are matched by "Instance\Name" strings; for example, if SQL01\Sales and
        /// SQL01\HR are selected but only SQL01\Sales is in the list, then SQL01\HR is reported.
        /// </summary>
        private void CheckOfflineDatabases(IList<ServerDatabase> databases)
        {
            var knownDatabases = _allDatabases.Where(e => e.SelectedForBackup).Select(e => e.InstanceName + "\\" + e.Name).ToArray();
            var databasesForBackup = databases.Select(e => e.InstanceName + "\\" + e.Name).ToArray();

            var unavailableDatabases = knownDatabases.Except(databasesForBackup).ToArray();
            if (unavailableDatabases.Any())
            {
                var dbNames = string.Join(", ", unavailableDatabases);

                Session.Bus.Event<Error>().Raise(string.Format(Resources.MSSqlBackupPerformer_CheckOfflineDatabases_Following_databases_are_not_available___0_EventMsg, dbNames));

                foreach (var dbName in unavailableDatabases)
                {
                    // A start event with size 0 comes before the failure event, so each
                    // unavailable database still shows up as an item in the report.
                    Session.Bus.Event<DatabaseBackupStarted>().Raise(dbName, 0);
                    Session.Bus.Event<DatabaseFailed>().Raise(dbName, string.Format(Resources.MSSqlBackupPerformer_CheckOfflineDatabases__0__Database_is_unavailable_EventMsg, BackupOptionDescription.Get(Session.BackupOption)));
                }
            }
        }

        /// <summary>
        /// Count covers every selected known database, offline ones included, while Size sums only
        /// the databases in the list; an error marks the report as required and is rethrown.
        /// </summary>
        protected override BackupSummary BuildInitialBackupSummary(IList<ServerDatabase> databases)
        {
            try
            {
                return new BackupSummary()
                {
                    AccountName = Session.Account.Login,
                    BackupType = Session.BackupType,
                    BackupTypeDescription = BackupOptionDescription.Get(Session.BackupOption),
                    StartTime = Session.StartTime,
                    EndTime = Session.EndTime,
                    FilesTotal = new CountSize
                        {
                            Count = _allDatabases.Count(e => e.SelectedForBackup),
                            Size = databases.Sum(e => e.Size)
                        }
                    };
            }
            catch (Exception )
            {
                Session.IsReportRequired = true;
                throw;
            }
        }

        private void LogFileStatuses(IEnumerable<DataUnit> result)
        {
            foreach (var file in result)
            {
                Log.Info("File to backup '{0}'", file.Path());
            }
        }

        /// <summary>
        /// Only raises an error event and writes a log entry; the caller carries on either way.
        /// </summary>
        private void LogNoFilesError(IEnumerable<DataUnit> result, ServerDatabase database)
        {
            if (!result.Any())
            {
                var error = string.Format(Resources.MSSqlBackupPerformer_LogNoFiles_Error_occured_when_preparing_for_backup_database__0___1_EventMsg, database.ServerUnit.Name, database.Name);
                Session.Bus.Event<Error>().Raise(error);
                Log.Error("Error occurred while gathering database log. Backup type = {0}, server = {1}, database = {2}", Session.BackupType, database.ServerUnit.Name, database.Name);
            }
        }

        /// <summary>
        /// Each database gets its own repository and MsSqlManager, but all of them share the one
        /// VSS backup object.
        /// </summary>
        private MsSqlBackupManager PrepareBackupManager(IVssBackup vssBackup, ServerDatabase database, bool full)
        {
            var repository = new MsSqlRepository(Session.Account.Login);
            var result = new MsSqlBackupManager(Session, Session.Account, database as MsSqlDatabase, repository, new MsSqlManager(vssBackup, repository, null), full);
            // Stores the file name for the progress events, then announces the file as Preparing.
            result.OnPrepareBackupStarted += (o, e) =>
                                                {
                                                    _preparingFileName = e.FileName;
                                                    Session.Bus.Event<FileStarted>().Raise(e.FileName, e.Size, FileStatus.Preparing);
                                                    Session.Bus.Event<FileStatusChanged>().Raise(e.FileName, FileStatus.Preparing);
                                                    var info = string.Format(Resources.MSSqlBackupPerformer_PrepareBackupStarted_Creating_temporary_backup_file_of__0__database_EventMsg, e.FileName);
                                                    Session.Bus.Event<Info>().Raise(info);
                                                };
            result.OnPreparingBackupProgress += PreparingBackupQueryProgress;
            result.OnPreparingCompleted += PrepareBackupCompleted;

            return result;
        }

        /// <summary>
        /// Progress is tied to the name stored by the start handler, so it always refers to the
        /// file that was started last.
        /// </summary>
        private void PreparingBackupQueryProgress(object o, BackupProgressEventArgs e)
        {
            Session.Bus.Event<PreparingBytesProgress>().Raise(_preparingFileName, e.Progress);
        }

        /// <summary>
        /// Keeps the processed size for the DatabaseUploaded event that FinalizeDatabaseBackup
        /// raises after a successful upload.
        /// </summary>
        private void PrepareBackupCompleted(object sender, PrepareBackupCompletedEventArgs e)
        {
            _currentDatabaseServerSize = e.ProcessedSize;

                Session.Bus.Event<FileStatusChanged>().Raise(e.FileName, FileStatus.Prepared);
                Session.Bus.Event<Info>().Raise(
                    Resources.MSSqlBackupPerformer_PrepareBackupCompleted_File_prepared_successfully_EventMsg);

        }
    }
}

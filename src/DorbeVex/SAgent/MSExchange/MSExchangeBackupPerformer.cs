/*
 * Backs up Exchange databases to the cloud, one database per item of the base backup loop.
 * GetItemsToBackup loads the online databases through a VSS-backed ExchangeManager, measures any
 * pending folders left by an interrupted run, and raises the overall summary. For each database,
 * PrepareFolder first resumes a pending upload if there is one, purges the leftovers, and then
 * asks a fresh ExchangeBackupManager for the backupset files. ProcessBackupsetFiles fingerprints
 * and uploads those files in groups, and FinalizeItemBackup moves or deletes the temp folders and
 * records dates depending on the outcome. The fields exchangeBackupManager, isExchangeBackupFull
 * and fullBackupPerformed are reset in PrepareFolder and read in FinalizeItemBackup, so the two
 * must run in that order for the same database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using SOS.Client.Core.Domain;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.ShadowCopy;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.SAgent.Transfer;
using SOS.SharedEverywhere;
using DorbeVex.SAgent.Caching;
using DorbeVex.SAgent.Tools;
using System.IO;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ServerBackup.Exchange;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.BackupPerforming;
using DorbeVex.SAgent.FileFolder;
using FileArgs = DorbeVex.Client.Library.Events.FileFolder.FileArgs;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Exceptions;
using DorbeVex.Client.Library.Core.Delete;
using DorbeVex.Client.Library.Core.Enumerators;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common.Events;
using DorbeVex.Common.Exceptions;
using DorbeVex.Common.Localization;
using DorbeVex.SAgent.Exceptions;
using DorbeVex.Client.Library.Core.BackupsetFilter;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.Web;

namespace DorbeVex.SAgent.MSExchange
{
    /// <summary>
    /// Specializes the generic backup loop for ExchangeDatabase items. The per-database state lives
    /// in fields, so one instance handles databases one after another and not concurrently.
    /// </summary>
    public class MSExchangeBackupPerformer : BackupPerformerBase<ExchangeDatabase>
    {
        public MSExchangeBackupPerformer(IBackupSession session) : base(session)
        {
            // Kept for CreateCloud, which builds a new Cloud against this server on every call.
            backupServer = session.BackupServer;
        }

        /// <summary>
        /// Treats two paths as equal when their file-name parts match, ignoring case and
        /// directories, so "C:\a\X.edb" equals "\\srv\b\x.EDB". GetHashCode hashes the same
        /// case-insensitive file name, which keeps it consistent with Equals when used by Except in
        /// GetLocalFilesForReupload.
        /// </summary>
        public class FileNameComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return Path.GetFileName(x).Equals(Path.GetFileName(y), StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Path.GetFileName(obj));
            }
        }

        /// <summary>
        /// Every database the Exchange manager knows, offline ones included. It is set in
        /// GetItemsToBackup and stays null until then, and CalcDatabaseSummary and
        /// GetDatabaseNameById depend on it.
        /// </summary>
        private readonly IBackupServer backupServer;
        private IList<ExchangeDatabase> exchangeServerDatabases;
        /// <summary>
        /// One manager per database. PrepareFolder disposes the previous manager before creating
        /// the next, and PostBackupAction disposes the last one.
        /// </summary>
        private ExchangeBackupManager exchangeBackupManager;
        /// <summary>
        /// Last file name reported by RedirectEvents. SendPreparingProgress attaches it to progress
        /// events because progress arguments carry no name.
        /// </summary>
        private string progressCurrentItem;
        /// <summary>
        /// Passed to FileEnumerator.NextFiles as the per-group file count, byte size and read-retry
        /// limits for the upload loop.
        /// </summary>
        private readonly int FILES_PER_GROUP = 2000;
        private readonly long MAX_GROUP_SIZE = IntExtensions.GB(10);
        private readonly int NEXT_FILES_READ_RETRY_COUNT = 5;
        /// <summary>
        /// Count and byte size of the files still waiting in each database's pending folder, keyed
        /// by database name. A database appears only if it had a pending folder and its size loaded
        /// without error.
        /// </summary>
        private Dictionary<string, CountSize> databaseNameDBSizeMap;
        /// <summary>
        /// Full-or-incremental choice for the current database. It can change after a re-upload,
        /// and FinalizeDatabaseBackup uses it to decide which folders to delete.
        /// </summary>
        private bool isExchangeBackupFull;
        private bool fullBackupPerformed;

        protected override IList<ExchangeDatabase> GetItemsToBackup()
        {
            // This is set before any validation, so it is already true even when the credential
            // check below throws.
            DorbeVex.Client.Library.Global.Account.AllowUploadOverAccountSize = true;

            // Both the Exchange user and the password must be present. Otherwise the report is
            // forced and the run stops before any database is loaded.
            if (string.IsNullOrEmpty(Session.Account.ExchangeUser) || string.IsNullOrEmpty(Session.Account.ExchangePassword))
            {
                Session.IsReportRequired = true;

                throw new Exception(Resources.MSExchangeBackupPerformer_RunBackup_Please_provide_credentials_for_Exchange_Management_Console_);
            }

            IList<ExchangeDatabase> itemsForLoad;
            WindowsCredentials credentials = new WindowsCredentials(Session.Account.ExchangeUser, Session.Account.ExchangePassword);
            ExchangeRepository exchangeRepository = new ExchangeRepository(Session.Account.Login, credentials);
            // The manager and its VSS instance exist only for the writer check and the database
            // lists. The using block disposes them before any upload starts.
            using (ExchangeManager manager = new ExchangeManager(new VssBackup(true, OperationTypeWriterId.ExchangeWriterId), exchangeRepository))
            {
                // An unstable Exchange writer aborts the whole run with the writer name in the
                // message. No database is attempted.
                if (!manager.Vss.WriterIsStable())
                {
                    Session.IsReportRequired = true;

                    throw new ServerException(string.Format(Resources.MSExchangeBackupPerformer_RunBackup_Writer_is_in_faulty_state__Please_restart__0__service_or_reboot_the_computer_, manager.WriterName), null);
                }

                try
                {
                    //we want to backup online databases only, offline will handled separately
                    itemsForLoad = manager.LoadDatabasesForBackup().Where(e => !e.Offline).Cast<ExchangeDatabase>().ToList();
                    // The full known list is kept separately from the online subset. Selected
                    // databases that are offline therefore show up as unavailable in
                    // CalcDatabaseSummary.
                    exchangeServerDatabases = manager.GetKnownDatabases().Cast<ExchangeDatabase>().ToList();
                }
                catch (CredentialException e)
                {
                    Log.Error(e, e.Message);
                    Session.IsReportRequired = true;
                    throw new SOSException(Resources.MSExchangeBackupPerformer_RunBackup_Please_check_provided_credentials_for_Exchange_Management_Console);
                }
            }

            // An empty list is not fatal. A warning is raised and the run continues, so the
            // summary is still raised, with a total of pending sizes only.
            if (itemsForLoad.Count == 0)
            {
                Session.Bus.Event<Warn>().Raise(Resources.MSExchangeBackupPerformer_RunBackup_There_are_no_databases_set_up_for_backup_or_server_is_unavailable_);
                Session.IsReportRequired = true;
            }

            // This must run before RecalcItemsForLoad, because pending sizes are added into the
            // summary total and PrepareFolder later reads this map.
            databaseNameDBSizeMap = LoadPendingDatabasesSizes(itemsForLoad);

            //this should be called after all databases content loaded in itemsForLoad
            RecalcItemsForLoad(itemsForLoad, databaseNameDBSizeMap, exchangeServerDatabases);

            return itemsForLoad;
        }

        /// <summary>
        /// The summary is raised from RecalcItemsForLoad in GetItemsToBackup instead of here.
        /// </summary>
        protected override BackupSummary BuildInitialBackupSummary(IList<ExchangeDatabase> itemsToBackup)
        {
            return null;
        }

        protected override List<DataUnit> PrepareFolder(ExchangeDatabase database)
        {
            Log.Debug("Performing MSExchange backup of {0}", database.Name);

            // A database marked OnceOnly keeps that schedule. Any other database takes the
            // session's schedule; for example, Legacy on the database and Weekly on the session
            // becomes Weekly.
            database.ScheduleType = database.ScheduleType == ScheduleTypes.OnceOnly ? ScheduleTypes.OnceOnly : Session.ScheduleType;

            // An incremental run is skipped when the known full backup falls on the same UTC day.
            // For example, a full backup at 02:00 UTC and an incremental run at 14:00 UTC the same
            // day returns null. Legacy schedules only get a warning here.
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

            // These are reset for each database so that a cancellation token, error or re-upload
            // flag left by the previous database does not carry over.
            Session.ResetCancellationToken();
            Exception = null;
            fullBackupPerformed = false;

            if (Session.IsUserCanceled)
            {
                return null;
            }

            // Only Legacy schedules ask the database whether a backup is due. Other schedules are
            // decided above.
            if (database.ScheduleType == ScheduleTypes.Legacy)
            {
                if (!database.IsBackupRequired(Session.BackupType))
                {
                    return null;
                }
            }

            // Without a temp folder nothing can be staged. The database is reported as a failed
            // file and skipped, without throwing.
            if (string.IsNullOrEmpty(database.TempBackupFolder))
            {
                ProcessDatabaseWithUnsetTempFolder(database);

                return null;
            }

            // From here on each path, including the early returns, produces a report.
            Session.IsReportRequired = true;

            // OnceOnly always forces a full backup. Otherwise the database decides from the
            // session's backup type.
            isExchangeBackupFull = ((database.ScheduleType == ScheduleTypes.OnceOnly) || database.IsFullBackup(Session.BackupType));

            Log.Debug("Full Backup flag is {0}", isExchangeBackupFull);

            // The previous database's manager is released before a new one is created for this
            // database with the chosen full flag.
            DisposeExchangeBackupManager();
            exchangeBackupManager = CreateExchangeBackupManager(new VssBackup(true, OperationTypeWriterId.ExchangeWriterId), database, isExchangeBackupFull);

            if (exchangeBackupManager.IsDbInFaultedState())
            {
                throw new Exception(string.Format(Resources.ExchangeBackupManager_Unable_To_Backup_Database__0__because_it_is_in_failed_state_, database.Name));
            }

            // A non-empty path means a previous run staged files in a pending folder and did not
            // finish uploading them.
            string pendingBackupFolder = exchangeBackupManager.GetPendingBackupFolder();
            bool hasPendingFiles = !string.IsNullOrEmpty(pendingBackupFolder);

            Session.Bus.Event<DatabaseBackupStarted>().Raise(database.Name, database.Size);

            Log.Debug("Reupload previous backup: {0}", hasPendingFiles);

            if (hasPendingFiles)
            {
                // pendingDBSize stays null when LoadPendingDatabasesSizes skipped this database.
                // In that case no BytesToProcess is raised, and the DatabaseUploaded event below
                // reports 0 through the ?? fallback.
                if (databaseNameDBSizeMap.TryGetValue(database.Name, out CountSize pendingDBSize))
                {
                    Session.Bus.Event<BytesToProcess>().Raise(pendingDBSize.Size);
                }

                bool reuploadofBackupFolder = false;
                bool pendingBackupInconsistent = false;

                try
                {
                    // True only when every remaining pending file uploaded. Only then are the
                    // cached files moved and the pending-folder metadata cleared.
                    reuploadofBackupFolder = UploadPendingFilesFromPreviousBackup(pendingBackupFolder, database, exchangeBackupManager);
                    if (reuploadofBackupFolder)
                    {
                        FinalizePendingDatabaseMeta(database, exchangeBackupManager, pendingBackupFolder);
                    }

                    // After a successful re-upload, the full/incremental choice is made again from
                    // the database itself. The OnceOnly override used above does not apply
                    // here.
                    exchangeBackupManager.IsFullBackup = isExchangeBackupFull = database.IsFullBackup(Session.BackupType);
                }
                catch (MSExchangeBackupInconsistentException)
                {
                    // Raised by UploadPendingFilesFromPreviousBackup when no files remain to
                    // re-upload. The pending set cannot be completed, so this run switches to a
                    // full backup.
                    Log.Info("Pending backup is inconsistent. A full backup will be performed");

                    isExchangeBackupFull = true;
                    exchangeBackupManager.IsFullBackup = true;

                    pendingBackupInconsistent = true;
                }
                catch (Exception e)
                {
                    Session.Statistics.AddFail(database.Name, string.Format(Resources.ExchangeBackupManager_CopyFilesToTemporaryLocation_Database__0__backup_couldn_t_be_performed_due_to___1_, database.Name, e.Message));

                    throw;
                }

                if (Session.IsUserCanceled)
                {
                    return null;
                }

                Session.NetworkManager.LogoutNetworkService();

                // Raised with an empty file name and Initial status once the re-upload phase is
                // over.
                Session.Bus.Event<FileStatusChanged>().Raise(string.Empty, FileStatus.Initial);

                // This flag is false after an inconsistent pending folder, as for a database with
                // no pending folder. FinalizeItemBackup uses it to decide whether to raise
                // DatabaseUploaded, so the event is not raised a second time after a successful
                // re-upload.
                fullBackupPerformed = !pendingBackupInconsistent;

                // There are three outcomes. A completed re-upload raises DatabaseUploaded with the
                // pending byte size. A failed but consistent re-upload fails the database and
                // skips the new backup. An inconsistent pending set warns and goes on to a full
                // backup.
                if (reuploadofBackupFolder)
                {
                    Session.Bus.Event<DatabaseUploaded>().Raise($"{database.ServerUnit.Name} {database.Name}",
                        database.Size, pendingDBSize?.Size ?? 0);
                }
                else
                {
                    if (!pendingBackupInconsistent)
                    {
                        Session.Bus.Event<DatabaseFailed>().Raise(database.Name, Resources.MSExchangeBackupPerformer_RunBackup_Error_occured_during_database_reupload);

                        return null;
                    }

                    Session.Bus.Event<Warn>().Raise(string.Format(Resources.MSExchangeBackupPerformer_UploadPendingFilesFromPreviousBackup_BackupInconsistent__0__1_EventMsg,
                        database.ServerUnit.Name, database.Name));
                }

                // Checked again because FinalizePendingDatabaseMeta can update the database's
                // known backup dates during the re-upload.
                if (database.ScheduleType == ScheduleTypes.Legacy)
                {
                    if (!database.IsBackupRequired(Session.BackupType))
                        return null;
                }
            }

            // Reset again because the re-upload may have called Session.StopUpload through the
            // failure handlers in ProcessBackupsetFiles.
            Session.ResetCancellationToken();

            string startingBackupMessage = string.Format(Resources.MSExchangeBackupPerformer_RunBackup_Starting__0__backup_of__1___2__database,
                isExchangeBackupFull
                    ? Resources.MSExchangeBackupPerformer_RunBackup_a_full
                    : Resources.MSExchangeBackupPerformer_RunBackup_an_Incremental, database.ServerUnit.Name, database.Name);

            Session.Bus.Event<Info>().Raise(startingBackupMessage);

            // Leftovers in the pending folder must be cleared before a new backup set is made. If
            // cleanup fails, this database is skipped for the run.
            if (!PurgePendingFolder(exchangeBackupManager, database.ServerUnit.Name, database.Name))
            {
                return null;
            }

            if (Session.IsUserCanceled)
            {
                return null;
            }

            // With circular logging on, the database is failed and skipped after the pending
            // re-upload, and the recorded full-backup date is reset.
            if (database.CircularLoggingEnabled)
            {
                LogCircularLoggingEnabled(database);

                return null;
            }

            IEnumerable<ExchangeBackupsetFile> backupsetFilesList = null;

            try
            {
                //Call To Exchange to get the data files
                backupsetFilesList = exchangeBackupManager.GetBackupsetFiles();

                // valid for full and inc
                LogNoFilesOnError(backupsetFilesList, database);
                // When the list is empty, LogNoFilesOnError raises its error first. First() then
                // throws InvalidOperationException, which the catch below records and rethrows.
                Session.NetworkManager.OpenConnectionsForNetShareFolders(new[] { backupsetFilesList.First().Path() });
                LogFilesToBeBackedUp(backupsetFilesList);
                // Only files that exist on disk at this point are uploaded. ToList evaluates
                // Exists once, instead of on each later enumeration.
                backupsetFilesList = backupsetFilesList.Where(e => e.Exists()).ToList();
            }
            catch (Exception e)
            {
                Session.Statistics.AddFail(database.Name, string.Format(Resources.ExchangeBackupManager_CopyFilesToTemporaryLocation_Database__0__backup_couldn_t_be_performed_due_to___1_, database.Name, e.Message));

                // A BackupCanceledException is recorded as a failure but not rethrown. Every other
                // exception propagates after the VSS backup is finalized.
                if (!(e is BackupCanceledException))
                {
                    throw;
                }
            }
            finally
            {
                exchangeBackupManager.FinalizeVssBackup();
            }

            if (Session.IsUserCanceled)
            {
                return null;
            }

            // Retention is applied before the new files are uploaded. FinalizeDatabaseBackup
            // applies it again after a successful upload.
            RetentionPolicyManager.ApplyRetentionPolicy(database, Session);

            Session.Bus.Event<Info>().Raise(Resources.MSExchangeBackupPerformer_RunBackup_Uploading___EventMsg);

            // ExchangeBackupsetFile items are DataUnits, so the list is handed to the base loop,
            // which passes it to ProcessBackupsetFiles.
            return backupsetFilesList.Cast<DataUnit>().ToList();
        }

        protected override void FinalizeItemBackup(bool uploaded, IEnumerable<DataUnit> files, ExchangeDatabase database, long failedDuringCurrentDbBackup)
        {
            // The base finalization runs first. The rest of this method then adds the Exchange
            // events and folder handling.
            base.FinalizeItemBackup(uploaded, files, database, failedDuringCurrentDbBackup);
            // DatabaseUploaded is raised here only when the re-upload path has not already raised
            // it for this database. The byte sizes are read from disk before
            // FinalizeDatabaseBackup, which can move or delete temp-folder files.
            if (!fullBackupPerformed && !Session.IsUserCanceled && uploaded)
            {
                Session.Bus.Event<DatabaseUploaded>().Raise(string.Format(Resources.MSExchangeBackupPerformer_RunBackup__0___1_EventMsg, database.ServerUnit.Name, database.Name),
                    database.Size, files.Sum(e => new FileInfo(e.Path()).Length));
            }

            FinalizeDatabaseBackup(uploaded, files, database, failedDuringCurrentDbBackup, exchangeBackupManager, isExchangeBackupFull);

            // The last backup date is saved whatever the outcome of FinalizeDatabaseBackup.
            exchangeBackupManager.SaveLastBackupDate();
        }

        protected override void OnItemProcessingError(ExchangeDatabase database, Exception e)
        {
            // The Session.BackupType value fills the {0} placeholder of the log message, not the
            // exception text.
            Log.Error(e, $"{nameof(MSExchangeBackupPerformer)}: {nameof(OnItemProcessingError)}. Exception message: {{0}}.", Session.BackupType);

            // The failure is keyed by the database file when known, falling back to the database
            // name.
            FileArgs fileArgs = new FileArgs(!string.IsNullOrEmpty(database.DatabaseFile) ? database.DatabaseFile : database.Name, database.Size, database.ModificationTime, e.Message);

            Session.Bus.Event<FileFailed>().Raise(fileArgs);
            Session.Bus.Event<Error>().Raise(e.FriendlyMessage());
        }

        protected override void PostBackupAction(IList<ExchangeDatabase> databases)
        {
            // Disposing here releases the manager left from the last database processed in the
            // run.
            DisposeExchangeBackupManager();
            CalcDatabaseSummary(databases);
        }

        protected override Cloud CreateCloud()
        {
            // A new package builder and Cloud with an empty cache are built on each call.
            // UploadPendingFilesFromPreviousBackup gets its own instance for the re-upload.
            ICloudPackageBuilder cloudPackageBuilder =
                new OnlineBackupPackageBuilder(new CloudPackageFactory(Session, backupServer), IntExtensions.MB(40), 100);

            return new Cloud(Session, backupServer, Cache.Empty, cloudPackageBuilder);
        }

        protected override bool ProcessBackupsetFiles(ExchangeDatabase database, List<DataUnit> backupsetUnits, Cloud cloud, IBackupSession session = null, IBackupsetFilter filter = null)
        {
            // The result is true only when nothing failed and the user did not cancel. Any failure
            // sets isPurgeRequired, which the caller treats as "not uploaded".
            bool isPurgeRequired = false;
            // A plain placeholder exception that the last failure overwrites. It is only read when
            // isPurgeRequired is true, which every failure path sets alongside it.
            Exception failReason = new Exception();

            // Any ProtectFileFailed or FileFailed event during the upload marks the batch for
            // purge and stops further uploading. These handlers are subscribed on every call and
            // removed when it ends.
            Action<FileArgs> onProtectFileFailed = e =>
            {
                isPurgeRequired = true;
                Session.StopUpload();
                failReason = new ServerTooBusyException("Request was interrupted on server");
            };
            // Both bus handlers close over the local flags. They are removed in the finally, so
            // later calls do not keep setting flags from an earlier call.
            Session.Bus.Event<ProtectFileFailed>().Subscribe(onProtectFileFailed);

            Action<FileArgs> onFileFailed = e =>
            {
                isPurgeRequired = true;
                Session.StopUpload();
                failReason = new ServerTooBusyException("Request was interrupted on server");
            };
            Session.Bus.Event<FileFailed>().Subscribe(onFileFailed);

            try
            {
                // The enumerator yields groups of up to the field limits and handles read errors
                // through FileErrorHandler. Each group is fingerprinted and then protected as one
                // batch.
                foreach (IReadOnlyCollection<DataUnit> fileGroup in new FileEnumerator(backupsetUnits,
                        new NullBackupFilter(), Session.Bus).NextFiles(FILES_PER_GROUP, MAX_GROUP_SIZE,
                        NEXT_FILES_READ_RETRY_COUNT, new FileErrorHandler(Session.Bus)))
                {
                    // An early return on cancellation skips the warning below but still runs the
                    // finally that unsubscribes the handlers.
                    if (Session.IsUserCanceled)
                    {
                        return false;
                    }

                    try
                    {
                        List<Fingerprint> fileGroupFingerprints = new List<Fingerprint>();

                        foreach (DataUnit file in fileGroup)
                        {
                            if (Session.IsUserCanceled)
                            {
                                return false;
                            }

                            // The fingerprint is stored on the unit and collected for the batch,
                            // so the Cloud sees the same value the unit carries.
                            fileGroupFingerprints.Add(file.Fingerprint = Session.FingerprintCalculator.Compute(file));
                        }

                        if (Session.IsUserCanceled)
                        {
                            return false;
                        }

                        // A false result from the protect-and-wait call is treated like a server
                        // interruption. Upload is stopped and a purge is flagged.
                        if (!cloud.ProtectAndWaitForPendingUploads(fileGroupFingerprints, true, true))
                        {
                            isPurgeRequired = true;
                            Session.StopUpload();
                            failReason = new ServerTooBusyException("Request was interrupted on server");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);

                        isPurgeRequired = true;
                        failReason = e;
                    }
                }
            }
            finally
            {
                Session.Bus.Event<ProtectFileFailed>().Unsubscribe(onProtectFileFailed);
                Session.Bus.Event<FileFailed>().Unsubscribe(onFileFailed);
            }

            // One warning is raised per call, whatever the number of failures, and it uses the
            // message of the last recorded failure.
            if (isPurgeRequired)
            {
                string warnMessage = string.Format(Resources.MSExchangeBackupPerformer_Upload_Couldn_t_upload_all__0__data___1_EventMsg, BackupType.Exchange.Description(), failReason.FriendlyMessage());
                Session.Bus.Event<Warn>().Raise(warnMessage);
            }

            return !Session.IsUserCanceled && !isPurgeRequired;
        }

        private void DisposeExchangeBackupManager()
        {
            // The field is nulled after Dispose, so a second call does nothing.
            if (exchangeBackupManager != null)
            {
                exchangeBackupManager.Dispose();
                exchangeBackupManager = null;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to purge or the purge succeeds, and false after
        /// raising a warning.
        /// </summary>
        private bool PurgePendingFolder(ExchangeBackupManager backupManager, string serverName, string databaseName)
        {
            Session.Bus.Event<Info>().Raise(string.Format(Resources.MSExchangeBackupPerformer_PurgePendingFolder_Running_cloud_cleanup_for__0___1_, serverName, databaseName));

            string path = backupManager.GetPendingBackupFolder();

            if (string.IsNullOrEmpty(path))
            {
                Log.Debug($"{nameof(MSExchangeBackupPerformer)}." + nameof(PurgePendingFolder) + ". Nothing to purge");

                return true;
            }

            Exception fail;

            // The loop retries only communication errors that happen while the Internet is down.
            // It waits until the connection returns or the backup is terminated, then tries again.
            // A communication error with the Internet up, or any other exception, ends the loop as
            // a failure.
            do
            {
                try
                {
                    backupManager.PurgePendingBackupFolder(path);

                    return true;
                }
                catch (CommunicationException communicationEx)
                {
                    if (InternetService.IsUp)
                    {
                        fail = communicationEx;
                        break;
                    }

                    // wait for Internet connection to come
                    InternetService.Wait(Session.BackupTerminationToken);

                    Log.Debug(nameof(PurgePendingFolder) + ". Network connection json errors...");
                    continue;
                }
                catch (Exception e)
                {
                    fail = e;
                    break;
                }
            } while (true);

            // Reached only through a break, so fail is always assigned here.
            Log.Error(fail, nameof(PurgePendingFolder) + ". Called with path {0}", path);

            string message = string.Format(Resources.MSExchangeBackupPerformer_PurgePendingFolder_Couldn_t_complete_cleanup_for__0__1__2_EventMsg,
                serverName, databaseName, fail.Message);

            Session.Bus.Event<Warn>().Raise(message);

            return false;
        }

        /// <summary>
        /// Picks one of three branches. No upload with a file list means incomplete data. An upload
        /// with zero failures means success. Everything else rolls back: for example, uploaded with
        /// 3 failed files, or not uploaded with a null file list.
        /// </summary>
        private void FinalizeDatabaseBackup(bool uploaded, IEnumerable<DataUnit> files, ExchangeDatabase database, long failedDuringCurrentDbBackup, ExchangeBackupManager backupManager, bool isExchageFull)
        {
            Log.Debug("Database: {0}, UploadPending: {1}", database.Name, uploaded);

            if (!uploaded && files != null)
            {
                //separate branch for reason: reporting here happened only if have some useful files to upload, in other way "uploaded" is false
                ProcessDataIncompleteness(database);
            }
            else if (uploaded && failedDuringCurrentDbBackup == 0)
            {
                ProcessBackupSucceed(database, backupManager, isExchageFull);

                // The manager is told of success only after the temp folder has been moved or
                // deleted.
                backupManager.SetBackupSucceeded();

                // apply retention policy
                RetentionPolicyManager.ApplyRetentionPolicy(database, Session);

                Session.NetworkManager.LogoutNetworkService();
            }
            else // incomplete data - roll back temp folder
            {
                // The rollback reuses ProcessBackupSucceed to move or delete the temp folder, then
                // clears the pending-folder record. Once anything reached the temp location, the
                // pending folder is kept for re-upload on the next run.
                if (!backupManager.AnyFileWasUploadedToTempLocation) //roll backup batch only if nothing was uploaded at all - to avoid accumulating trash
                {
                    Log.Debug("Rollback: {0}", database.Name);
                    ProcessBackupSucceed(database, backupManager, isExchageFull);

                    backupManager.ClearPendingBackupFolder();
                }

                string message = string.Format(Resources.MSExchangeBackupPerformer_FinalizeDatabaseBackup_Couldn_t_backup_all_data_for__0__1__database__Backup_will_be_performed_next_time_uploader_run_EventMsg,
                    database.ServerUnit.Name, database.Name);

                Session.Bus.Event<Error>().Raise(message);

                // Exception is the base performer's last recorded error. Without one, the reason
                // is empty.
                string reason = Exception != null ? Exception.Message : string.Empty;

                // A cancelled run still raises the Error event above but not DatabaseFailed.
                if (!Session.IsUserCanceled)
                {
                    Session.Bus.Event<DatabaseFailed>().Raise(database.Name,
                        string.Format(Resources.MSExchangeBackupPerformer_CleanupFailedBackup__0__Database_backup_failed___1_EventMsg, BackupOptionDescription.Get(Session.BackupOption), reason));
                }
            }

            Log.Debug("Finalized backup of {0}", database.Name);
        }

        /// <summary>
        /// Handles the staged temp folder after a backup. Without a local copy it deletes the
        /// folder and returns. With a local copy, a full backup first wipes the previous copy, then
        /// the staged files are moved into the copy folder and the database temp folder is deleted.
        /// </summary>
        private void ProcessBackupSucceed(ExchangeDatabase database, ExchangeBackupManager backupManager, bool isExchageFull)
        {
            Log.Debug("Successfull database backup {0}", database.Name);
            string cloudFolderPath = string.Empty;
            string source = string.Empty;

            try
            {
                source = ExchangeBackupManager.GetTempFolderPath(backupManager.CloudFolderPath, database);
                source = Session.NetworkManager.GetUncFromMappedPath(source);

                if (!database.KeepLatestBackupLocal)
                {
                    // An incremental set lives in a subfolder, so its parent is deleted. For
                    // example, "T:\Temp\A\B\" trims to "T:\Temp\A\B" and yields "T:\Temp\A".
                    if (!isExchageFull)
                    {
                        source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
                    }

                    DirectorySafe.Delete(source, true);

                    return;
                }

                cloudFolderPath = ExchangeBackupManager.GetLocalCopyFolderPath(database.Name, database);

                cloudFolderPath = Session.NetworkManager.GetUncFromMappedPath(cloudFolderPath);

                // A full backup replaces the whole local copy, so the existing copy folder is
                // removed before new files arrive.
                if (isExchageFull && Directory.Exists(cloudFolderPath))
                {
                    DirectorySafe.Delete(cloudFolderPath, true);
                }

                // The copy folder is derived again from the staged source path, so an incremental
                // set lands in its own subfolder.
                cloudFolderPath = ExchangeBackupManager.GetLocalCopyFolderPath(source);

                if (!Directory.Exists(cloudFolderPath))
                {
                    Directory.CreateDirectory(cloudFolderPath);
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(source);

                foreach (FileInfo fileInfo in directoryInfo.GetFiles())
                {
                    // File.Move throws IOException if the destination name already exists, and
                    // only DirectoryNotFoundException is caught below.
                    File.Move(fileInfo.FullName, Path.Combine(cloudFolderPath, fileInfo.Name));
                }

                DirectorySafe.Delete(
                    ExchangeBackupManager.GetTempFolderPath(database.Name, database),
                    true);
            }
            catch (DirectoryNotFoundException e)
            {
                // A missing directory is turned into a warning that names both folders.
                Log.Error(e);

                Session.Bus.Event<Warn>().Raise(string.Format(Resources.MSExchangeBackupPerformer_CleanupTemporaryBackupFolder_Couldn_t_create_Backup_Local_Copy_at___0___Check_permissions_please__You_can_move_files_manually_from__1_EventMsg,
                    cloudFolderPath, source));
            }
        }

        private void ProcessDataIncompleteness(ExchangeDatabase database)
        {
            string message = $"Couldn't backup all data for " +
                             $"{database.ServerUnit.Name} " +
                             $"{database.Name} database. " +
                             "Backup will be performed next time uploader run";

            // The whole database size is reported as failed upload bytes.
            Session.Bus.Event<UploadedFileFailed>().Raise(database.Size);

            // The later of the two server backup dates is used as the failed item's modification
            // time. For example, with a full backup at 03:00 and an incremental at 05:00, the time
            // is 05:00.
            DateTime modificationTime = database.FullBackupDateFromServer > database.IncrementalBackupDateFromServer
                ? database.FullBackupDateFromServer
                : database.IncrementalBackupDateFromServer;
            string path = $"{database.ServerUnit.Name} {database.Name}";

            Session.Bus.Event<FileFailed>().Raise(new FileArgs(path, database.Size, modificationTime, message));

            Log.Error(
                $"MSExchangeBackupPerformer. FinalizeDatabaseBackup. Couldn't backup all data " +
                $"for {database.ServerUnit.Name} " +
                $"{database.Name} database. {Exception}",
                message,
                path,
                Exception == null ? String.Empty : Exception.ToString());

            string reason = Exception != null
                    ? Exception.Message
                    : string.Empty;

            // A cancelled run reports the cancellation text instead of the error reason.
            message = Session.IsUserCanceled
                ? Resources.BackupCancelled
                : reason;

            Session.Bus.Event<DatabaseFailed>()
                .Raise(database.Name, string.Format(Resources.MSExchangeBackupPerformer_CleanupFailedBackup__0__Database_backup_failed___1_EventMsg,
                    BackupOptionDescription.Get(Session.BackupOption), message));

            // A separate Error event is raised only for a real, non-empty reason outside
            // cancellation.
            if (!Session.IsUserCanceled && !string.IsNullOrEmpty(reason))
            {
                Session.Bus.Event<Error>().Raise(reason);
            }
        }

        private void ProcessDatabaseWithUnsetTempFolder(ExchangeDatabase database)
        {
            // Raises both a general error and a file failure named "server database", so both
            // views show the problem.
            Session.Bus.Event<Error>().Raise(Resources.TempFolder_NotSetOrInvalid);
            Session.Bus.Event<FileFailed>()
                .Raise(new FileArgs($@"{database.ServerUnit.Name} {database.Name}",
                    database.Size, database.ModificationTime, Resources.TempFolder_NotSetOrInvalid));
        }

        /// <summary>
        /// Builds the opening summary. The count is every selected known database, offline ones
        /// included. The size is the online item sizes plus the pending sizes. For example, online
        /// databases of 50 GB and 30 GB with 5 GB pending and three selected databases give a count
        /// of 3 and a size of 85 GB.
        /// </summary>
        private void RecalcItemsForLoad(IList<ExchangeDatabase> itemsForLoad, Dictionary<string, CountSize> databaseNameDBSizeMap, IEnumerable<ServerDatabase> exchangeServerDatabases)
        {
            IEnumerable<ServerDatabase> selectedForBackup = exchangeServerDatabases.Where(e => e.SelectedForBackup);
            CountSize unchangedDatabases = new CountSize();

            // Only Legacy schedules report unchanged databases, meaning those whose
            // IsBackupRequired returns false. Otherwise FilesUnchanged stays an empty CountSize.
            if (Session.ScheduleType == ScheduleTypes.Legacy)
            {
                List<ExchangeDatabase> filteredDatabases = itemsForLoad.Where(e => !e.IsBackupRequired(Session.BackupType)).ToList();
                int filteredCount = filteredDatabases.Count;
                long filteredSize = filteredDatabases.Sum(e => e.Size);

                unchangedDatabases = new CountSize {Count = filteredCount, Size = filteredSize};
            }

            long totalSize = itemsForLoad.Sum(e => e.Size) + databaseNameDBSizeMap.Sum(e => e.Value.Size);
            long selectedDatabasesCount = selectedForBackup.Count();

            BackupSummary summary = GetDatabaseSummary(selectedDatabasesCount, totalSize);
            summary.FilesUnchanged = unchangedDatabases;

            Session.Bus.Event<BackupSummaryEvent>().Raise(summary);
        }

        private BackupSummary GetDatabaseSummary(long databasesCount, long databasesSize)
        {
            return new BackupSummary
            {
                AccountName = Session.Account.Login,
                BackupType = Session.BackupType,
                BackupTypeDescription = BackupOptionDescription.Get(Session.BackupOption),
                StartTime = Session.StartTime,
                EndTime = Session.EndTime,
                FilesTotal = new CountSize { Count = databasesCount, Size = databasesSize }
            };
        }

        /// <summary>
        /// Compares the selected known databases against those actually processed. For example, if
        /// A, B and C are selected and only A and C are processed, B is reported as unavailable.
        /// </summary>
        private void CalcDatabaseSummary(IEnumerable<ServerDatabase> databases)
        {
            IEnumerable<string> processedDatabaseIds = databases.Select(e => e.DatabaseID).ToArray();

            string[] unavailableDatabases = exchangeServerDatabases
                .Where(e => e.SelectedForBackup)
                .Select(e => e.DatabaseID)
                .Except(processedDatabaseIds)
                .Select(id => GetDatabaseNameById(id))
                .ToArray();

            if (EmptyChecks.HasElements(unavailableDatabases))
            {
                string databaseNames = string.Join(Environment.NewLine, unavailableDatabases);

                Session.Bus.Event<Error>().Raise(string.Format(Resources.MSExchangeBackupPerformer_CheckOfflineDatabases_Following_databases_are_not_available___0_, databaseNames));

                foreach (string databaseName in unavailableDatabases)
                {
                    // A zero-size start event precedes each unavailable event, so each listed
                    // database gets a start before its unavailable status.
                    Session.Bus.Event<DatabaseBackupStarted>().Raise(databaseName, 0L);
                    Session.Bus.Event<DatabaseUnavailable>().Raise(databaseName);
                }
            }
        }

        /// <summary>
        /// Returns null if no known database has this id. The ids passed in come from
        /// exchangeServerDatabases itself.
        /// </summary>
        private string GetDatabaseNameById(string databaseId)
        {
            return exchangeServerDatabases
                .Where(e => e.DatabaseID == databaseId)
                .Select(e => e.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs only when the run is not cancelled. CleanupCacheTemp reads the pending folder, so
        /// it must run before SavePendingFolder clears it.
        /// </summary>
        private void FinalizePendingDatabaseMeta(ExchangeDatabase database, ExchangeBackupManager backupManager, string path)
        {
            if (!Session.IsUserCanceled)
            {
                CleanupCacheTemp(database, backupManager);
                backupManager.SavePendingFolder(string.Empty);
                backupManager.SetActualDatabaseDates();

                database.FullBackupDateKnown = database.FullBackupDateFromServer;
                database.IncrementalBackupDateKnown = database.IncrementalBackupDateFromServer;

                // A folder name containing FOLDER_NAME_SUFIX marks a full backup set. Any other
                // name is treated as incremental.
                bool isFull = Path.GetFileName(path).Contains(ExchangeBackupManager.FOLDER_NAME_SUFIX);

                if (isFull)
                {
                    // A date is saved only when the server reported one, since default(DateTime)
                    // means no date is known for that kind.
                    if (database.FullBackupDateKnown != default(DateTime))
                    {
                        backupManager.SaveActualDatabaseBackupDate(isFull);
                    }
                }
                else
                {
                    if (database.IncrementalBackupDateKnown != default(DateTime))
                    {
                        backupManager.SaveActualDatabaseBackupDate(isFull);
                    }
                }
            }
        }

        private void LogCircularLoggingEnabled(ExchangeDatabase database)
        {
            string message = string.Format(Resources.MSExchangeBackupPerformer_LogCircularLoggingEnabled_Exchange_database__0___1___has_circular_logging_enabled__This_option_should_be_disabled_in_exchange_management_console_to_perform_incremental_backups_, database.ServerUnit.Name, database.Name);

            // The failure uses the current local time as the item's time, not a backup date.
            FileArgs fileArgs = new FileArgs($@"{database.ServerUnit.Name} {database.Name}", database.Size, DateTime.Now, message);

            Session.Bus.Event<FileFailed>().Raise(fileArgs);
            Session.Bus.Event<DatabaseFailed>().Raise(database.Name, message);
            Session.Bus.Event<Error>().Raise(message);

            Log.Error(message);

            // The last full backup date is set to DateTime.MinValue through a repository opened
            // with "LOCAL"/"SYSTEM" credentials, so the database no longer has a recorded full
            // backup date.
            WindowsCredentials credentials = new WindowsCredentials("LOCAL", "SYSTEM");
            ExchangeRepository repository = new ExchangeRepository(Session.Account.Login, credentials);

            repository.SaveLastFullBackupDate(database, DateTime.MinValue);
        }

        private void LogFilesToBeBackedUp(IEnumerable<ExchangeBackupsetFile> backupsetFiles)
        {
            foreach (ExchangeBackupsetFile backupsetFile in backupsetFiles)
            {
                Log.Info("Selected files: {0}", backupsetFile.Path());
            }
        }

        private void LogNoFilesOnError(IEnumerable<ExchangeBackupsetFile> backupsetFilesList, ExchangeDatabase database)
        {
            // Only an empty list is reported. The job itself is not failed here.
            if (!backupsetFilesList.Any())
            {
                string message = string.Format(Resources.MSExchangeBackupPerformer_LogNoFiles_Error_occured_when_preparing_for_backup_database__0___1_EventMsg, database.ServerUnit.Name, database.Name);
                Session.Bus.Event<Error>().Raise(message);
                Log.Error("Backup Type: {0}, Server: {1}, Database:{2}. Error occured when preparing for backup, but job finished with no error. See above log how to workaround this problem", Session.BackupType, database.ServerUnit.Name, database.Name);
            }
        }

        /// <summary>
        /// Builds the pending-size map used for BytesToProcess and the summary total. A database
        /// whose lookup or measuring throws is logged and left out of the map instead of failing
        /// the run.
        /// </summary>
        private Dictionary<string, CountSize> LoadPendingDatabasesSizes(IList<ExchangeDatabase> itemsForLoad)
        {
            Dictionary<string, CountSize> databaseNameToSizeMap = new Dictionary<string, CountSize>();
            // Without an Exchange user, "LOCAL" is used as the user name.
            WindowsCredentials credentials = new WindowsCredentials(Session.Account.ExchangeUser ?? "LOCAL", Session.Account.ExchangePassword);
            ExchangeRepository exchangeRepository = new ExchangeRepository(Session.Account.Login, credentials);

            // The network-service logon is made at most once here and always released after the
            // loop.
            if (!Session.NetworkManager.IsAsNetworkService())
                Session.NetworkManager.LogonNetworkService();

            foreach (ExchangeDatabase item in itemsForLoad)
            {
                try
                {
                    string path = exchangeRepository.LoadPendingBackupFolder(item);

                    if (!string.IsNullOrEmpty(path))
                    {
                        string sourcePath = ExchangeBackupManager.GetTempFolderPath(path.TrimStart(Path.DirectorySeparatorChar), item);

                        try
                        {
                            // UNC or non-local paths are mapped to UNC and connected before the
                            // files are listed.
                            if (sourcePath.IsUnc() || !PathUtils.IsLocal(sourcePath))
                            {
                                sourcePath = Session.NetworkManager.GetUncFromMappedPath(sourcePath);

                                Session.NetworkManager.OpenConnectionsForNetShareFolders(new[] { sourcePath });
                            }
                        }
                        catch (Win32Exception e)
                        {
                            // Access errors are recorded in the statistics before being rethrown.
                            // The outer catch then logs them and skips this database.
                            Session.Statistics.AddFail(item.Name, string.Format(Resources.ExchangeBackupManager_CopyFilesToTemporaryLocation_Database__0__backup_couldn_t_be_performed_due_to___1_, item.Name, e.Message));

                            throw;
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            Session.Statistics.AddFail(item.Name, string.Format(Resources.ExchangeBackupManager_CopyFilesToTemporaryLocation_Database__0__backup_couldn_t_be_performed_due_to___1_, item.Name, e.Message));

                            throw;
                        }

                        IEnumerable<string> files = GetLocalFilesForReupload(path, item);
                        // The count and byte total cover only the files not yet uploaded. For
                        // example, two remaining files of 1 GB and 3 GB give Count 2 and Size 4
                        // GB.
                        databaseNameToSizeMap.Add(item.Name, new CountSize {Count = files.Count(), Size = files.Select(e => new FileInfo(e).Length).Sum()});
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, $"{nameof(this.LoadPendingDatabasesSizes)}. Cannot load path for pending snapshot db [{{0}}]", item.Name);
                }
            }

            Session.NetworkManager.LogoutNetworkService();

            return databaseNameToSizeMap;
        }

        /// <summary>
        /// Re-uploads the files of an interrupted set and returns whether every group went up.
        /// Having nothing left to upload counts as an inconsistent set and throws
        /// MSExchangeBackupInconsistentException. The network-service logon is always released in
        /// the finally, including when that exception is thrown.
        /// </summary>
        private bool UploadPendingFilesFromPreviousBackup(string path, ExchangeDatabase database, ExchangeBackupManager backupManager)
        {
            Log.Info("Starting upload pending files");

            if (!Session.NetworkManager.IsAsNetworkService())
            {
                Session.NetworkManager.LogonNetworkService();
            }

            bool uploaded;

            try
            {
                IEnumerable<string> files = GetLocalFilesForReupload(path, database);

                Log.Debug("Pending files count: {0}", files.Count());

                if (files.Any())
                {
                    Session.Bus.Event<Info>().Raise(string.Format(Resources.MSExchangeBackupPerformer_UploadPendingFilesFromPreviousBackup_Resume_uploading_interrupted_previous_backup__0__1_EventMsg, database.ServerUnit.Name, database.Name));
                }
                else
                {
                    throw new MSExchangeBackupInconsistentException();
                }

                List<DataUnit> backupsetFilesList = new List<DataUnit>();
                foreach (string file in files)
                {
                    // Each unit keeps its temp-folder file as source and is given a destination of
                    // the same name inside the pending folder path.
                    string dest = Path.Combine(path, Path.GetFileName(file));
                    ExchangeBackupsetFile backupsetFile = new ExchangeBackupsetFile(file, dest, backupManager.Vss) { BackupOption = BackupOption.Exchange };
                    backupsetFilesList.Add(backupsetFile);
                }

                if (!EmptyChecks.HasItems(backupsetFilesList))
                {
                    Log.Error("Backup Type: {0}, Server: {1}, Database:{2}. Error occured when preparing for backup, but job finished with no error. See above log how to workaround this problem", Session.BackupType, database.ServerUnit.Name, database.Name);
                }

                Session.Bus.Event<Info>().Raise(Resources.MSExchangeBackupPerformer_RunBackup_Uploading___EventMsg);

                // A separate Cloud is used for this upload, and failures raised on the bus during
                // it flag the batch through ProcessBackupsetFiles.
                uploaded = ProcessBackupsetFiles(database, backupsetFilesList, CreateCloud());

                Log.Debug(uploaded ? "Finalized backup batch upload succeed" : "Finalized backup batch upload interrupted");

                if (uploaded)
                {
                    string folderName = Path.GetFileName(path);

                    // The last full folder is recorded only for a full set, and only when the
                    // upload finished without cancellation.
                    if (folderName != null && !Session.IsUserCanceled)
                    {
                        bool isFull = folderName.Contains(ExchangeBackupManager.FOLDER_NAME_SUFIX);

                        if (isFull)
                        {
                            backupManager.SaveLastFullBackupFolder(path);
                        }
                    }
                }
            }
            finally
            {
                Session.NetworkManager.LogoutNetworkService();
            }

            return uploaded;
        }

        /// <summary>
        /// Applies the same keep-local-copy handling as ProcessBackupSucceed, but to the pending
        /// folder of a completed re-upload. Without a local copy the pending temp folder is
        /// deleted. With one, its files are moved into the copy folder and the staging folder is
        /// removed.
        /// </summary>
        private void CleanupCacheTemp(ExchangeDatabase database, ExchangeBackupManager backupManager)
        {
            string pendingBackupFolder = backupManager.GetPendingBackupFolder().TrimStart(Path.DirectorySeparatorChar);
            string source = ExchangeBackupManager.GetTempFolderPath(pendingBackupFolder, database);

            if (!database.KeepLatestBackupLocal)
            {
                DirectorySafe.Delete(source, true);

                return;
            }

            string cloudFolderPath = ExchangeBackupManager.GetLocalCopyFolderPath(database.Name, database);
            cloudFolderPath = Session.NetworkManager.GetUncFromMappedPath(cloudFolderPath);
            string folderName = Path.GetFileName(source);
            bool isFull = folderName != null && folderName.Contains(ExchangeBackupManager.FOLDER_NAME_SUFIX);

            // A full pending set replaces the whole local copy, so the existing copy folder is
            // removed first.
            if (isFull && Directory.Exists(cloudFolderPath))
            {
                DirectorySafe.Delete(cloudFolderPath, true);
            }

            cloudFolderPath = ExchangeBackupManager.GetLocalCopyFolderPath(source);
            cloudFolderPath = Session.NetworkManager.GetUncFromMappedPath(cloudFolderPath);

            if (!Directory.Exists(cloudFolderPath))
            {
                Directory.CreateDirectory(cloudFolderPath);
            }

            // Building a DirectoryInfo does not touch the disk. The existence check below guards
            // the file listing.
            DirectoryInfo directoryInfo = new DirectoryInfo(source);

            if (Directory.Exists(source))
            {
                foreach (FileInfo fileInfo in directoryInfo.GetFiles())
                {
                    File.Move(fileInfo.FullName, Path.Combine(cloudFolderPath, fileInfo.Name));
                }
            }

            // For an incremental set the parent folder is deleted instead. For example,
            // "T:\Temp\A\B" becomes "T:\Temp\A".
            if (!Path.GetFileName(source).Contains(ExchangeBackupManager.FOLDER_NAME_SUFIX))
            {
                if (directoryInfo.Parent != null)
                {
                    source = directoryInfo.Parent.FullName;
                }
            }

            if (Directory.Exists(source))
            {
                DirectorySafe.Delete(source, true);
            }
        }

        private void RedirectEvents(object sender, PrepareBackupEventArgs e)
        {
            // The name is stored so that later progress events from SendPreparingProgress can
            // carry it.
            progressCurrentItem = e.FileName;

            Session.Bus.Event<FileStarted>().Raise(e.FileName, e.Size, FileStatus.Protecting);
            Session.Bus.Event<FileStatusChanged>().Raise(e.FileName, FileStatus.Protecting);
        }

        /// <summary>
        /// Opens a new repository and ExchangeManager with the session credentials, falling back to
        /// "LOCAL" as the user. The manager's preparation events are wired to the bus before it is
        /// returned.
        /// </summary>
        private ExchangeBackupManager CreateExchangeBackupManager(IVssBackup vssBackup, ServerDatabase database, bool isFull)
        {
            string login = Session.Account.Login;
            WindowsCredentials credentials = new WindowsCredentials(Session.Account.ExchangeUser ?? "LOCAL", Session.Account.ExchangePassword);
            ExchangeRepository exchangeRepository = new ExchangeRepository(login, credentials);
            ExchangeManager exchangeManager = new ExchangeManager(vssBackup, exchangeRepository);
            ExchangeBackupManager backupManager = new ExchangeBackupManager(Session, database as ExchangeDatabase, exchangeManager, isFull);

            backupManager.OnPrepareBackupStarted += RedirectEvents;
            backupManager.OnPreparingBackupProgress += SendPreparingProgress;

            return backupManager;
        }

        /// <summary>
        /// Returns the temp-folder files whose names are not already in the cloud set for this
        /// pending folder. For example, with a.log and b.log in the cloud and a.log, b.log and
        /// c.log in the folder, only c.log is returned. Already-uploaded units found in the cloud
        /// are then removed from the local protect repository.
        /// </summary>
        private string[] GetLocalFilesForReupload(string path, ServerDatabase serverDatabase)
        {
            Log.Debug("GetLocalFilesForReupload");

            List<DataUnit> pendingBackupSetFiles;
            string[] pendingFiles = GetReuploadBackupsetFiles(path, serverDatabase, out pendingBackupSetFiles).ToArray();

            if (Log.IsDebugEnabled)
            {
                Log.Debug("Reusable backupset files: {0}", string.Join(Environment.NewLine, pendingFiles));
            }

            string source = ExchangeBackupManager.GetTempFolderPath(path.TrimStart(Path.DirectorySeparatorChar), serverDatabase);
            source = Session.NetworkManager.GetUncFromMappedPath(source);

            if (source.IsUnc() || !PathUtils.IsLocal(source))
            {
                source = Session.NetworkManager.GetUncFromMappedPath(source);
                Session.NetworkManager.OpenConnectionsForNetShareFolders(new[] { source });
            }

            // When the temp folder is gone, every backupset unit found for this folder is removed
            // from the protect repository. The empty result makes the caller throw
            // MSExchangeBackupInconsistentException.
            if (!Directory.Exists(source))
            {
                Log.Debug($"{nameof(this.GetLocalFilesForReupload)}. Temp folder which doesn't exist [{{0}}]", source);

                new DeleteProcessor(Environment.MachineName, pendingBackupSetFiles.ToArray(),
                    new ProtectRepository(DB.ProtectSync()))
                        .Delete();

                return new string[0];
            }

            string[] allTempfolderFilesOnSingleDatabase = Directory.GetFiles(source);

            if (Log.IsDebugEnabled)
            {
                Log.Debug("All backupset files: {0}",
                    string.Join(Environment.NewLine, allTempfolderFilesOnSingleDatabase));
            }

            IEqualityComparer<string> comparer = new FileNameComparer();

            // pendingFiles holds bare names and the folder listing holds full paths. The name-only
            // comparer makes them comparable.
            string[] remainingToUpload = allTempfolderFilesOnSingleDatabase.Except(pendingFiles, comparer)
                .ToArray();

            if (Log.IsDebugEnabled)
            {
                Log.Debug(nameof(this.GetLocalFilesForReupload) + ". Remaining to upload: {0}",
                    string.Join(Environment.NewLine, remainingToUpload));
            }

            if (pendingBackupSetFiles != null)
            {
                List<DataUnit> filesToRemove = new List<DataUnit>();
                foreach (DataUnit pendingBackupSetFile in pendingBackupSetFiles)
                {
                    foreach (string pendingFile in pendingFiles)
                    {
                        // The match is a substring test on the unit's name, so a unit is collected
                        // once for each cloud file name containing it.
                        if (pendingFile.Contains(pendingBackupSetFile.Name))
                        {
                            filesToRemove.Add(pendingBackupSetFile);
                        }
                    }
                }

                if (Log.IsDebugEnabled)
                {
                    Log.Debug(nameof(GetLocalFilesForReupload) + ". Unnecessary backupset files. Removing from DB: {0}",
                        string.Join(Environment.NewLine, filesToRemove.Select(file => $"{file}")));
                }

                new DeleteProcessor(Environment.MachineName, filesToRemove.ToArray(),
                    new ProtectRepository(DB.ProtectSync()))
                        .Delete();
            }

            return remainingToUpload;
        }
        
        /// <summary>
        /// Looks up, in the recovery store, the cloud units for this machine, database and pending
        /// folder, and returns the file names already there. It returns an empty sequence as soon
        /// as the machine, database or folder unit is absent, and all name comparisons ignore case.
        /// </summary>
        private IEnumerable<string> GetReuploadBackupsetFiles(string path, ServerDatabase database, out List<DataUnit> units)
        {
            IEnumerable<string> retVal = Enumerable.Empty<string>();
            units = new List<DataUnit>();

            // Refreshes the recovery data with a 10-second timeout and 3 attempts before the store
            // is read.
            RecoveryService.TryRefresh(Session.Account, TimeSpan.FromSeconds(10), 3);
            string machineName = Environment.MachineName;
            DataUnit system =
                new RecoveryStore(null).GetSystems(null).FirstOrDefault(e => e.Name.Equals(machineName, StringComparison.OrdinalIgnoreCase));
            if (system == null)
            {
                Log.Warn($"{nameof(this.GetReuploadBackupsetFiles)}. {{0}} is not yet available in Volume store", machineName);

                return Enumerable.Empty<string>();
            }

            DataUnit databaseUnit = system.Children(true).FirstOrDefault(e => e.Name.Equals(database.Name, StringComparison.OrdinalIgnoreCase));
            if (databaseUnit == null)
            {
                return retVal;
            }

            // A full set sits directly under the database unit. An incremental set is nested one
            // level deeper, under its parent folder's unit.
            if (Path.GetFileName(path).Contains(ExchangeBackupManager.FOLDER_NAME_SUFIX))
            {
                DataUnit db = databaseUnit.Children(true).FirstOrDefault(e => e.Name.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));

                if (db == null)
                {
                    return retVal;
                }

                // For a full set, units receives only the children of the matching folder.
                units.AddRange(db.Children(false));

                retVal = db
                    .Children(false)
                    .Select(e => Path.GetFileName(e.Name));
            }
            else
            {
                // For an incremental path such as "\X\Inc1", the parent folder name is "X".
                string dbDiffParentFolderName = Directory.GetParent(path).Name;

                DataUnit parentDiff = databaseUnit.Children(true).FirstOrDefault(e => e.Name.Equals(dbDiffParentFolderName, StringComparison.OrdinalIgnoreCase));
                if (parentDiff == null)
                {
                    return retVal;
                }

                DataUnit diffFolder = parentDiff.Children(true).FirstOrDefault(e => e.Name.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));

                if (diffFolder == null)
                {
                    return retVal;
                }

                // For an incremental set, units receives the parent's children, not the diff
                // folder's own children. GetLocalFilesForReupload later filters them by name.
                units.AddRange(parentDiff.Children(false));

                retVal = diffFolder.Children(false)
                    .Select(e => Path.GetFileName(e.Name));
            }

            return retVal;
        }

        private void SendPreparingProgress(object sender, BackupProgressEventArgs e)
        {
            // Uses the file name stored by RedirectEvents, so progress is only labelled correctly
            // after a start event has been raised.
            Session.Bus.Event<PreparingBytesProgress>().Raise(progressCurrentItem, e.Progress);
        }
    }
}

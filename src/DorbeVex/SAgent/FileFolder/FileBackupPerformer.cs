/*
 * Runs one file-and-folder backup session end to end: it prepares the run, applies remote and
 * image-stream policy, loads the units to protect, and sends them through the file enumerator,
 * fingerprinting and upload batches into a cloud transfer object. Local units are handled first,
 * then UNC units grouped by network connection, then reparse points the enumerators found, then
 * locked files retried through VSS copies, and last the local policy and cache cleanup. Per-run
 * lists of locked and unauthorized units are shared across these stages and are reset in
 * PrepareBackup, which must run before anything else. Cancellation, from the user or a backup end
 * time, is polled between batches.
 */
namespace DorbeVex.SAgent.FileFolder
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;
    using ExternalLibrary;
    using JetBrains.Annotations;
    using SOS;
    using SOS.Client.Core;
    using SOS.Client.Core.DB;
    using SOS.Client.Core.DB.Repositories.Protect.Items;
    using SOS.Client.Core.Domain;
    using SOS.Client.Core.Exceptions;
    using SOS.Client.Core.Helpers;
    using SOS.Client.Core.Ransomware;
    using SOS.Client.Core.Secure;
    using SOS.Client.Core.Web;
    using SOS.Client.Core.Web.Impl;
    using SOS.Contracts.BackupServer.FMS.BackupDataService;
    using SOS.Contracts.Shared;
    using SOS.Operations;
    using SOS.Operations.EventBusExtensions;
    using SOS.SharedContext.Logging;
    using SOS.SharedEverywhere;
    using DorbeVex.Client.Library;
    using DorbeVex.Client.Library.Core;
    using DorbeVex.Client.Library.Core.Backup;
    using DorbeVex.Client.Library.Core.BackupsetFilter;
    using DorbeVex.Client.Library.Core.Enumerators;
    using DorbeVex.Client.Library.Core.Extensions;
    using DorbeVex.Client.Library.Core.FileSet;
    using DorbeVex.Client.Library.Core.Impersonation;
    using DorbeVex.Client.Library.Core.ImagestreamPolicy;
    using DorbeVex.Client.Library.Core.LocalBackup;
    using DorbeVex.Client.Library.Core.PolicyAppliers;
    using DorbeVex.Client.Library.Core.SmartScanner;
    using DorbeVex.Client.Library.Core.User;
    using DorbeVex.Client.Library.Events;
    using DorbeVex.Client.Library.Events.FileFolder;
    using DorbeVex.Client.Library.Events.Notifications;
    using DorbeVex.Client.Library.Model;
    using DorbeVex.Client.Library.Repositories;
    using DorbeVex.Common;
    using DorbeVex.Common.Events;
    using DorbeVex.SAgent.BackupPerforming;
    using DorbeVex.SAgent.Caching;
    using DorbeVex.SAgent.Contracts;
    using DorbeVex.SAgent.Transfer;
    using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;

    using Impl = DorbeVex.Client.Library.Core.LocalBackup.Impl;

    public class FileBackupPerformer : Logged, IBackupPerformer
	{
        /// <summary>
        /// Cancellation source handed to the cloud and checked across the run; it reports canceled
        /// once the end-time flag is set on the performer or the session reports a user cancel,
        /// whichever comes first.
        /// </summary>
        private sealed class BackupCancelation : ICancelation
		{
			private readonly FileBackupPerformer performer;

			private readonly IBackupSession session;

			public BackupCancelation(FileBackupPerformer performer, IBackupSession session)
			{
				this.performer = performer;
				this.session = session;
			}

			public bool IsCanceled()
			{
				return performer.endTimeReached || session.IsUserCanceled;
			}
		}

		private readonly IBackupsetRepository backupsetRepository = new BackupsetRepository();

		private readonly IImageStreamRepository imageStreamRepository = new ImageStreamRepository();

		private readonly ExternalLibraryManager externalLibraryManager;

		private readonly IBackupSession backupSession;

		/// <summary>
		/// Set by OnEndTimeReached, either in the constructor or on the timer thread; once set,
		/// every cancelation check in the run returns true.
		/// </summary>
		private bool endTimeReached;

		/// <summary>
		/// Locked units reported by the local backup uploader in ProtectLocally; RunBackupInternal
		/// retries those not already in lockedUnits through ProcessLockedUnitsLocally.
		/// </summary>
		private List<DataUnit> localLockedUnits = new List<DataUnit>();

		/// <summary>
		/// One-shot timer for the session end time; disposed and cleared in the final cleanup of
		/// RunBackupInternal.
		/// </summary>
		private Timer endTimeTimer;

		/// <summary>
		/// Units that failed with access denied, keyed by path so a path is recorded once; written
		/// from fingerprinting and from the file error handler, and logged at debug level when the
		/// run ends.
		/// </summary>
		private ConcurrentDictionary<string, DataUnit> unauthorizedUnits;

		/// <summary>
		/// Units whose fingerprinting failed because the file was locked; filled in ProcessBatch
		/// and retried with VSS copies after the main pass.
		/// </summary>
		private List<DataUnit> lockedUnits;

		private readonly BackupCancelation cancelation;

		private readonly ShadowProtectFileFilter shadowProtectFilter = new ShadowProtectFileFilter();

		private IRansomwareDetector ransomwareDetector;

		/// <summary>
		/// Set on the backup thread once the final summary is raised, and read by the
		/// ReportProgress background task so late totals are not added after the summary.
		/// </summary>
		private volatile bool summaryFinalized;

		/// <summary>
		/// Count, size and threshold arguments passed to the reparse point enumerator's NextFiles.
		/// </summary>
		private readonly int reparseBatchCount = 500;

		private readonly long reparseBatchSize = IntExtensions.GB(1);

		private readonly int reparseBatchThreshold = 5;

		/// <summary>
		/// Count, size and threshold arguments passed to the file enumerator's NextFiles.
		/// </summary>
		private readonly int fileBatchCount = 1000;

		/// <summary>
		/// Used both as the package builder's batch count in CreateCloud and as the count handed to
		/// IsTimeToBackup when deciding to upload.
		/// </summary>
		private readonly int uploadBatchCount = 1000;

		private readonly long fileBatchSize = IntExtensions.GB(1);

		private readonly int fileBatchThreshold = 5;

		private readonly ILocalBackupManager localBackupManager;

		/// <summary>
		/// Recorded when a remote policy was returned; GetScannerBackupset passes its negation into
		/// the scan settings load.
		/// </summary>
		private bool remotePolicyApplied;

		/// <summary>
		/// A default EndTime means the session has no end time and no timer is created.
		/// </summary>
		public FileBackupPerformer([NotNull] IBackupSession session, ExternalLibraryManager externalLib)
		{
			Guard.AgainstNull(session, "session");

			backupSession = session;
			externalLibraryManager = externalLib;
			if (session.EndTime != new DateTime())
			{
				TimeSpan timeSpan = session.EndTimeLeft(DateTime.Now);
				// If no time is left, the end-time flag is set right away so the first cancelation
				// check stops the run.
				if (timeSpan == new TimeSpan())
				{
					OnEndTimeReached();
				}
				else
				{
					// A period of zero makes the timer fire once, after the remaining time.
					endTimeTimer = new Timer(OnEndTimeTimer, null, timeSpan, TimeSpan.Zero);
				}
			}
			// Created after the end-time setup; the cancelation only reads the performer's flag
			// when it is checked, so the order has no effect on its result.
			cancelation = new BackupCancelation(this, session);
            this.localBackupManager = new Impl.LocalBackupManager(session.Account);
		}

		/// <summary>
		/// Logs any failure on the current operation and rethrows it unchanged to the caller.
		/// </summary>
		public void RunBackup()
		{
			try
			{
				RunBackupInternal();
			}
			catch (Exception ex)
			{
				Operation.Current?.Error(ex, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Drives the whole run; see the file overview for the order of stages, which later stages
		/// depend on.
		/// </summary>
		private void RunBackupInternal()
		{
			using (Operation operation = this.Operation(0L, "RunBackup"))
			{
				BackupOption backupOption;
				// PrepareBackup also initializes lockedUnits and unauthorizedUnits, which the rest
				// of the method and its finally block use.
				if (!PrepareBackup(out backupOption) || cancelation.IsCanceled())
				{
					return;
				}
				FileFolderRemotePolicyApplier fileFolderRemotePolicyApplier = new FileFolderRemotePolicyApplier(backupSession);
				ImageStreamScheduleApplier imageStreamScheduleApplier = new ImageStreamScheduleApplier(backupSession);
				IWindowsUserContext windowsContext = WindowsUserContext.GetMultipleImpersonationContext(backupSession.CurrentOSUser, backupSession.CallingProcessName);
				try
				{
					// Remote policy is only requested outside PMU builds and when the session does
					// not ignore policy; the user's SID and folders are read while impersonating
					// the OS user.
					if (!BuildSettings.IsPmu && !backupSession.IgnorePolicy)
					{
						OsUserInfo osUserInfo = new OsUserInfo();
						try
						{
							windowsContext.Logon();
							FillOsUserInfo(osUserInfo);
						}
						finally
						{
							windowsContext.Logout();
						}
						remotePolicyApplied = (fileFolderRemotePolicyApplier.RequestAndApplyRemotePolicy(osUserInfo) != null);
					}
					imageStreamScheduleApplier.ApplyPolicy(backupSession.ImageStreamSettings, backupSession.CurrentOSUser);
					// The cache is loaded here, but image-stream backups replace it with an empty
					// cache further down.
					ICache cache = Cache.Load(backupSession.Bus, SOS.Client.Core.DB.DB.Config(), backupSession.NetworkManager, backupSession.Account, backupSession.UserCancelation, backupSession.FingerprintCalculator);
					Transfer.Cloud cloud = CreateCloud(cache, backupSession);
					Fileset fileset = null;
					IEnumerable<DataUnit> loadedUnits;
					// Container-image backups load units from the image-stream repository; other
					// backups load the backupset and its fileset, whose exclusions the online
					// filter uses later.
					if (backupOption.Has(BackupOption.ContainerImage))
					{
						loadedUnits = imageStreamRepository.Load(backupSession.Account, backupSession.ImageStreamSettings, backupSession.Id);
					}
					else
					{
						loadedUnits = backupsetRepository.LoadUnits(backupSession.Account.Login, backupOption, out fileset).ToList();
					}
					List<DataUnit> allUnits = new List<DataUnit>(loadedUnits);
					List<DataUnit> uncUnits = new List<DataUnit>();
					// A unit counts as UNC if its own path is UNC or if the network manager maps
					// it to a UNC location; a unit in both sets is added twice to uncUnits.
					uncUnits.AddRange(allUnits.Where(e => PathUtils.IsUnc(e.Path())));
					uncUnits.AddRange(backupSession.NetworkManager.GetUncMappedUnits(allUnits));
					windowsContext.Logon();
					VssFilesCopy.CleanupOldVssCopies(backupSession.Account.Settings.FolderTemp);
					// Existence is checked under the impersonated user; local units that do not
					// exist are dropped here.
					List<DataUnit> localUnits = allUnits.Except(uncUnits).Where(e => e.Exists()).ToList();
					windowsContext.Logout();
					// Units that are neither UNC nor present locally are kept in the cache when
					// their path is not local, passing true to Keep.
					foreach (DataUnit unit in allUnits.Except(uncUnits).Except(localUnits))
					{
						if (!PathUtils.IsLocal(unit.Path()))
						{
							cache.Keep(unit, true);
						}
					}
					Action<IEnumerable<DataUnit>> postBackupAction = null;
					IBackupsetFilter filter = null;
					Func<IReadOnlyCollection<DataUnit>, IReadOnlyCollection<DataUnit>> processFolders;
					// Image-stream backups use an empty cache, so the cloud is rebuilt around it,
					// and the post-backup action applies the image-stream policy to all processed
					// folders.
					if (backupOption.Has(BackupOption.ContainerImage))
					{
						cache = Cache.Empty;
						cloud = CreateCloud(cache, backupSession);
						bool backupOstFiles = backupSession.Account.Settings.BackupOstFiles;
						// Each call builds a fresh filter from the first image-stream folder unit
						// in the set: its within-days limit when enabled, otherwise no limit, plus
						// the OST setting; the filter is stored in the captured variable that
						// ProcessReparsePoints later uses.
						processFolders = (e => {
							ImageStreamFolderUnit imageStreamFolderUnit = e.OfType<ImageStreamFolderUnit>().FirstOrDefault();
							filter = imageStreamFolderUnit != null ? new AdvancedFolderBackupFilter(imageStreamFolderUnit.UseBackupWithinDays ? new int?(imageStreamFolderUnit.BackupWithinDays) : null, backupOstFiles) : new AdvancedFolderBackupFilter(backupOstFiles);
							return ProcessFiles(backupSession, filter, e, cloud, true);
						});
						postBackupAction = ApplyImageStreamPolicy;
					}
					else
					{
						// The smart scanner only adds files for plain file backups that are not
						// protection scans, outside PMU builds; already selected local units are
						// excluded from its results.
						if (backupOption.Has(BackupOption.Files) && !backupOption.Has(BackupOption.ScanForProtection) && !BuildSettings.IsPmu)
						{
							try
							{
								windowsContext.Logon();
								List<DataUnit> scannedUnits = GetScannerBackupset(localUnits);
								localUnits.AddRange(scannedUnits);
							}
							finally
							{
								windowsContext.Logout();
							}
						}
						// Like the image-stream variant, this stores the filter it builds in the
						// captured variable, so reparse point processing uses the filter from the
						// last folder set processed.
						processFolders = (e => {
							filter = new OnlineBackupFilter(backupSession.Account.Settings, fileset?.GetExclusions());
							return ProcessFiles(backupSession, filter, e, cloud, true);
						});
					}
					// The rest of the backup runs impersonated; RunLockedUnitsProcessing logs out
					// around its work and logs back in afterwards.
					windowsContext.Logon();
					try
					{
						using (cache)
						{
							List<DataUnit> reparsePoints = new List<DataUnit>();
							// Local units go first and must go first: this call sets the filter
							// used below for reparse points; it returns null when canceled.
							IReadOnlyCollection<DataUnit> localReparsePoints = processFolders(localUnits);
							IReadOnlyCollection<DataUnit> uncReparsePoints = null;
							// UNC units are skipped entirely in PMU builds.
							if (!BuildSettings.IsPmu)
							{
								uncReparsePoints = ProcessUncUnits(cloud, uncUnits, processFolders);
							}
							if (localReparsePoints != null)
							{
								reparsePoints.AddRange(localReparsePoints);
							}
							if (uncReparsePoints != null)
							{
								reparsePoints.AddRange(uncReparsePoints);
							}
							// Reparse points found in local and UNC folders are backed up together
							// in a separate pass.
							if (reparsePoints.Count > 0)
							{
								ProcessReparsePoints(cloud, reparsePoints, filter, backupSession);
							}
							// The locked list is swapped for a fresh one before the retry, so
							// units that ProcessLockedUnits finds locked again land in the new
							// list instead of the array being retried.
							DataUnit[] primaryLockedUnits = lockedUnits.ToArray();
							lockedUnits = new List<DataUnit>();
							if (primaryLockedUnits.Any())
							{
								operation.Operation("LockedFileBackupRetryBatch", () => RunLockedUnitsProcessing(primaryLockedUnits, windowsContext, cloud, ProcessLockedUnits));
							}
							// Units the local backup reported locked are retried through the local
							// VSS path, except those already retried above.
							DataUnit[] secondaryLockedUnits = localLockedUnits.Where(e => !primaryLockedUnits.Contains(e)).ToArray();
							localLockedUnits = new List<DataUnit>();
							if (secondaryLockedUnits.Any())
							{
								operation.Operation("LockedFileBackupTryExternal", () => RunLockedUnitsProcessing(secondaryLockedUnits, windowsContext, cloud, ProcessLockedUnitsLocally));
							}
							// Pending uploads finish first so the cloud's own list of locked units
							// is complete before ProcessLockedFiles reads it.
							cloud.WaitForPendingUploads();
							operation.Operation("BackupsetProcessing", () => ProcessLockedFiles(cloud, windowsContext));

							// Only image-stream backups set this action; it receives both local
							// and UNC units.
							if (postBackupAction != null)
							{
								operation.Info("Queue image processing");
								postBackupAction(localUnits.Concat(uncUnits));
							}
						}
						// The final summary is raised and the flag set, so a progress task that
						// finishes later does not add its totals to the statistics.
						backupSession.Bus.Event<BackupSummaryEvent>().Raise(backupSession.GetSummary());
						summaryFinalized = true;
						// Local policy is applied only for file backups that were not canceled,
						// and runs before cache cleanup.
						if (!cancelation.IsCanceled() && backupOption.Has(BackupOption.Files))
						{
							FileFolderLocalPolicyApplier.ApplyPolicy(backupSession, imageStreamRepository, backupsetRepository, cache, cancelation);
						}
						if (!cancelation.IsCanceled())
						{
							backupSession.Bus.Event<Info>().Raise(Resources.ClearingCache);
							cache.Cleanup();
							backupSession.Bus.Event<Info>().Raise(Resources.CacheCleared);
						}
					}
					finally
					{
						// Network connections are dropped and the impersonation ended even when
						// the backup throws.
						backupSession.NetworkManager.DropAllNetworkConnections();
						windowsContext.Logout();
						if (endTimeTimer != null)
						{
							endTimeTimer.Dispose();
							endTimeTimer = null;
						}
						// Access-denied units are logged as one debug message, one path per line.
						if (unauthorizedUnits.Count > 0 && operation.IsDebugEnabled)
						{
							operation.Debug("UnauthorizedAccessExceptions for {0} files: {1}",
								unauthorizedUnits.Count,
								string.Join("\r\n", from e in unauthorizedUnits.Values
								select string.Format(Environment.NewLine + "  {0}", e.Path())));
						}
					}
				}
				finally
				{
					if (windowsContext != null)
					{
						windowsContext.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Leaves osUserInfo empty when the account already has a SID; when running as a real user
		/// it takes the current identity's SID and personal folders; as LocalSystem or
		/// NetworkService it copies them from the stored OS user record, logging any load error.
		/// </summary>
		private void FillOsUserInfo([NotNull] OsUserInfo osUserInfo)
		{
			if (!string.IsNullOrEmpty(backupSession.Account.SID))
			{
				return;
			}
			if (!WindowsUserContext.AmILocalSystem() && !WindowsUserContext.AmINetworkService())
			{
				osUserInfo.Sid = WindowsIdentity.GetCurrent().User?.Value;
				osUserInfo.PersonalFolders = FolderHelper.GetPersonalFolders();
				return;
			}
			try
			{
				OsUserInfo storedInfo = new OsUserRepository(SOS.Client.Core.DB.DB.Config()).Load();
				if (storedInfo != null)
				{
					osUserInfo.Sid = storedInfo.Sid;
					osUserInfo.PersonalFolders = storedInfo.PersonalFolders;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Retries the units the cloud reported as locked: for non-reupload image-stream sessions
		/// they are only reported as failed (when VSS is disabled for image streams, or when the
		/// unit is a shadow-protect temp file) and not retried; otherwise they go through
		/// ProcessLockedUnits and the method waits for the uploads.
		/// </summary>
		private void ProcessLockedFiles([NotNull] Transfer.Cloud cloud, [NotNull] IWindowsUserContext windowsContext)
		{
			// The cloud's list is read and then cleared, so each locked unit is handled once per
			// call.
			DataUnit[] lockedDataUnits = cloud.GetLockedDataUnits();
			cloud.ClearLockledDataUnits();
			if (!EmptyChecks.HasElements(lockedDataUnits))
			{
				return;
			}
			if (!(backupSession is ReuploadBackupSession) && backupSession.BackupType.HasAll(BackupType.ImageStream))
			{
				foreach (DataUnit unit in lockedDataUnits)
				{
					if (!ApplicationSettings.EnableVssForImageStream)
					{
						string tooltip = Resources.LockedFileBackupNotSupportedException_ForImagestream_Locked_files_backup_for_Advanced_Folder_Backup_is_not_supported_;
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(unit, tooltip));
					}
					else if (shadowProtectFilter.IsShadowProtectTemp(unit))
					{
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(unit, ResourceStringDecoder.ResolveString(-1705431915)));
					}
				}
				return;
			}
			RunLockedUnitsProcessing(lockedDataUnits, windowsContext, cloud, ProcessLockedUnits);
			cloud.WaitForPendingUploads();
		}

		/// <summary>
		/// Runs a locked-unit processor with the impersonation ended, then logs back on so the
		/// caller continues impersonated; nothing happens for an empty or null array.
		/// </summary>
		private void RunLockedUnitsProcessing([NotNull] DataUnit[] units, [NotNull] IWindowsUserContext windowsContext, [NotNull] Transfer.Cloud cloud, [NotNull] Action<DataUnit[], Transfer.Cloud, string> processor)
		{
			if (!EmptyChecks.HasElements(units))
			{
				return;
			}
			string folderTemp = backupSession.Account.Settings.FolderTemp;
			Operation.Current?.Info(ResourceStringDecoder.ResolveString(-1705431993), units.Length);
			Operation.Current?.Debug(ResourceStringDecoder.ResolveString(-1705432028), folderTemp);
			windowsContext.Logout();
			backupSession.Bus.Event<Info>().Raise(Resources.ProcessingLockedFiles);
			processor(units, cloud, folderTemp);
			windowsContext.Logon();
		}

		/// <summary>
		/// Resets the per-run lists, logs options and throttling, and stops with false when the
		/// backup option is zero; otherwise raises the initial summary, fetches the encryption key,
		/// re-uploads files the server asks for, and loads ransomware settings unless the run was
		/// canceled meanwhile.
		/// </summary>
		private bool PrepareBackup(out BackupOption backupOption)
		{
			using (Operation operation = this.Operation(0L, ResourceStringDecoder.ResolveString(-1705432057)))
			{
				backupOption = backupSession.BackupOption;
				localLockedUnits = new List<DataUnit>();
				lockedUnits = new List<DataUnit>();
				unauthorizedUnits = new ConcurrentDictionary<string, DataUnit>();
				operation.Info(ResourceStringDecoder.ResolveString(-1705432068), backupOption);
				operation.Debug(ResourceStringDecoder.ResolveString(-1705432111) + (backupSession.Account.Settings.SpeedThrottlingEnabled ? ResourceStringDecoder.ResolveString(-1705432129) : string.Empty), backupSession.Account.Settings.SpeedThrottlingEnabled, backupSession.Account.Settings.SpeedThrottlingKbPerSecond);
				if (backupOption == 0)
				{
					operation.Info(ResourceStringDecoder.ResolveString(-1705432191));
					return false;
				}
				backupSession.Bus.Event<BackupSummaryEvent>().Raise(new BackupSummary
				{
					AccountName = backupSession.Account.Login,
					BackupType = backupSession.BackupType,
					BackupTypeDescription = BackupOptionDescription.Get(backupSession.BackupOption),
					StartTime = backupSession.StartTime,
					EndTime = backupSession.EndTime
				});
				operation.Operation<IEncKey>(ResourceStringDecoder.ResolveString(-1705432224), GetEncKey, 0L, ReportLogModes.Modified);
				// The server's re-upload list is synced before the main backup; a cancel during it
				// makes PrepareBackup return false.
				SyncWithCloud();
				if (cancelation.IsCanceled())
				{
					return false;
				}
				LoadRansomwareSettings();
				return true;
			}
		}

		/// <summary>
		/// Each cloud gets its own package builder using the session batcher's ceiling and
		/// uploadBatchCount, and shares this performer's cancelation.
		/// </summary>
		private Transfer.Cloud CreateCloud(ICache cache, IBackupSession session)
		{
			ICloudPackageBuilder packageBuilder = new OnlineBackupPackageBuilder(new CloudPackageFactory(session, session.BackupServer), session.Batcher.Ceiling, uploadBatchCount);
			return new Transfer.Cloud(session, session.BackupServer, cache, packageBuilder, cancelation);
		}

		/// <summary>
		/// Fetches ransomware settings from the server with the global account's token and refresh
		/// callback, and builds the detector ProcessBatch uses; a failure here propagates out of
		/// PrepareBackup.
		/// </summary>
		private void LoadRansomwareSettings()
		{
			using (this.Operation(0L, ResourceStringDecoder.ResolveString(-1705432255)))
			{
				RansomwareSettings settings = new InfiniscaleServer(backupSession.Account.Credentials, null).GetRansomwareSettings(() => Global.Account.AuthToken, () => Global.Account.RefreshInformation(false), default(CancellationToken));
				ransomwareDetector = new RansomwareDetector(settings);
			}
		}

		/// <summary>
		/// Backs up files under the collected reparse points in batches like ProcessFiles, but adds
		/// batch counts and sizes to the statistics itself, since no progress task runs for this
		/// pass.
		/// </summary>
		private void ProcessReparsePoints(Transfer.Cloud cloud, List<DataUnit> reparsePoints, IBackupsetFilter filter, IBackupSession session)
		{
			if (reparsePoints.Count == 0)
			{
				return;
			}
			ReparsePointEnumerator reparsePointEnumerator = new ReparsePointEnumerator(reparsePoints, filter, session.NetworkManager, session.Bus);
			FileErrorHandler fileErrorHandler = new FileErrorHandler(session.Bus);
			fileErrorHandler.FileError += OnFileError;
			try
			{
				BackupBatch backupBatch = new BackupBatch();
				foreach (IReadOnlyCollection<DataUnit> readOnlyCollection in reparsePointEnumerator.NextFiles(reparseBatchCount, reparseBatchSize, reparseBatchThreshold, fileErrorHandler))
				{
					if (cancelation.IsCanceled())
					{
						return;
					}
					// Statistics are locked because the progress task and SkipUnits update them
					// too.
					lock (session.Statistics)
					{
						session.Statistics.BackupsetFilesCount += readOnlyCollection.Count;
						session.Statistics.BackupsetFilesSize += readOnlyCollection.Sum(e => e.Size);
					}
					backupBatch.Add(readOnlyCollection);
					// True means the accumulated batch was uploaded, so a new batch starts;
					// otherwise units keep accumulating.
					if (ProcessBatch(session, cloud, backupBatch, true))
					{
						backupBatch = new BackupBatch();
					}
					if (cancelation.IsCanceled())
					{
						return;
					}
				}
				// The remainder is flagged as last so ProcessBatch uploads it regardless of size.
				if (!backupBatch.IsEmpty)
				{
					backupBatch.IsLast = true;
					ProcessBatch(session, cloud, backupBatch, true);
				}
			}
			finally
			{
				fileErrorHandler.FileError -= OnFileError;
			}
		}

		/// <summary>
		/// May run on the timer thread, so the application culture is set there before the
		/// localized warning is raised.
		/// </summary>
		private void OnEndTimeReached()
		{
			LocalizationManager.SetAppCultureToCurrentThread();
			endTimeReached = true;
			backupSession.Bus.Event<Warn>().Raise(Resources.FileBackupPerformer_EndTimeReached_Backup_End_Time_reached_evtmsg);
		}

		/// <summary>
		/// Pages through the server's re-upload list: each call passes the highest id seen so far
		/// and stores the new highest id in lastId, so the next call starts after it.
		/// </summary>
		private void SyncWithCloud()
		{
			backupSession.Bus.Event<Info>().Raise(Resources.SyncingWithCloud);
			long lastId = 0L;
			this.SyncWithOnlineView(delegate
			{
				return this.GetReuploadFiles(lastId, out lastId);
			});
			backupSession.Bus.Event<Info>().Raise(Resources.SyncingWithCloudComplete);
		}

		/// <summary>
		/// Each round processes the units fetched in the previous round through a separate
		/// re-upload session and cache, then fetches more; the first round only fetches, and the
		/// loop ends when a fetch returns nothing or the run is canceled.
		/// </summary>
		private void SyncWithOnlineView(Func<List<DataUnit>> getUnits)
		{
			using (Operation operation = this.Operation(0L, "Sync with online view"))
			{
				ReuploadBackupSession reuploadSession = new ReuploadBackupSession(new SOS.Client.Core.EventBus.EventBus(), backupSession);
				try
				{
					List<DataUnit> list = new List<DataUnit>();
					do
					{
						if (list.Count > 0)
						{
							using (ICache cache = ReuploadFileCache.New(reuploadSession, SOS.Client.Core.DB.DB.Config()))
							{
								operation.Operation("Sync.", delegate
								{
									ProcessFiles(reuploadSession, new ReuploadFilter(), list, CreateCloud(cache, reuploadSession), false);
								}, list.Count);
								cache.Cleanup();
							}
						}
						if (cancelation.IsCanceled())
						{
							return;
						}
						list = getUnits();
					}
					while (list.Count > 0);
				}
				finally
				{
					if (reuploadSession != null)
					{
						reuploadSession.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Requests up to 5000 re-upload entries after lastId for this machine, renewing the auth
		/// token when the server reports it invalid; every returned name becomes a re-upload
		/// backupset file. Any exception or non-success result returns an empty list, which ends
		/// the paging in SyncWithOnlineView.
		/// </summary>
		private List<DataUnit> GetReuploadFiles(long lastId, out long maxId)
		{
			using (Operation operation = this.Operation(0L, "AddingReuploadFiles"))
			{
				maxId = lastId;
				GetReuploadFilesRequest request = new GetReuploadFilesRequest
				{
					FileId = lastId,
					FilesCount = 5000,
					SystemName = Environment.MachineName
				};
				if (operation.IsDebugEnabled)
				{
					operation.Debug("Requesting {0} files for reupload to the server, starting from id {1}.", request.FilesCount, request.FileId);
				}
				GetReuploadFilesResult getReuploadFilesResult;
				try
				{
					CredentialsProvider credentialsProvider = new CredentialsProvider(backupSession.Account);
					IWebService<IBackupDataService> webService = WS.Init<IBackupDataService>(10);
					try
					{
						getReuploadFilesResult = AuthHelper.CallWithTokenRenew(ics =>
						{
							request.UserName = ics.Login;
							request.Token = ics.AuthToken;
							GetReuploadFilesResult result = webService.Channel.GetReuploadFiles(request);
							if (result.Result == GetReuploadFilesResultEnum.InvalidAuthToken)
							{
								throw new InvalidAuthTokenException();
							}
							return result;
						}, credentialsProvider, "AddingReuploadFiles");
					}
					finally
					{
						if (webService != null)
						{
							webService.Dispose();
						}
					}
				}
				catch (Exception ex)
				{
					operation.Error(ex);
					return new List<DataUnit>();
				}
				if (getReuploadFilesResult.Result == GetReuploadFilesResultEnum.Success)
				{
					if (operation.IsDebugEnabled)
					{
						operation.Debug("Received {0} files.", getReuploadFilesResult.Files.Count);
					}
					List<DataUnit> list = new List<DataUnit>();
					foreach (ReuploadFileInfo reuploadFileInfo in getReuploadFilesResult.Files)
					{
						// For example, with lastId 100 and returned ids 101, 250 and 180, maxId
						// becomes 250.
						if (reuploadFileInfo.Id > maxId)
						{
							maxId = reuploadFileInfo.Id;
						}
						list.Add(new BackupsetFile(reuploadFileInfo.FileName)
						{
							BackupOption = BackupOption.ReUpload
						});
					}
					if (operation.IsDebugEnabled)
					{
						operation.Debug("Found max id {0}.", maxId);
					}
					return list;
				}
				operation.Error("Failed to get list of reupload files. ({0}).", getReuploadFilesResult.Result);
				return new List<DataUnit>();
			}
		}

		/// <summary>
		/// Groups UNC units by network connection, opening each connection and waiting for access
		/// before processing its units; units of a connection that cannot be opened or reached are
		/// reported failed and skipped. Returns the reparse points found.
		/// </summary>
		private IReadOnlyCollection<DataUnit> ProcessUncUnits(Transfer.Cloud cloud, IReadOnlyCollection<DataUnit> uncUnits, Func<IReadOnlyCollection<DataUnit>, IReadOnlyCollection<DataUnit>> folderProcessProc)
		{
			using (Operation operation = this.Operation(0L, "ProcessUncUnits"))
			{
				Dictionary<INetworkConnection, List<DataUnit>> unitsByConnection = new Dictionary<INetworkConnection, List<DataUnit>>();
				foreach (DataUnit dataUnit in uncUnits)
				{
					string folderPath = dataUnit.Path();
					// A file is grouped by its parent folder, so files and folders on the same
					// share share a connection.
					if (!dataUnit.IsContainer)
					{
						folderPath = System.IO.Path.GetDirectoryName(folderPath);
					}
					if (PathUtils.IsUnc(folderPath))
					{
						ImageStreamFolderUnit imageStreamFolderUnit = dataUnit as ImageStreamFolderUnit;
						// An image-stream folder with its own credentials registers a connection
						// first, so the lookup below finds it.
						if (imageStreamFolderUnit != null && imageStreamFolderUnit.Credentials != null)
						{
                            INetworkConnection conn = new NetworkConnection(folderPath, imageStreamFolderUnit.Credentials);
							backupSession.NetworkManager.AddConnection(conn);
						}
						
						// Without a registered connection a guest connection is created for the
						// folder.
						INetworkConnection netConnection = backupSession.NetworkManager.GetNetConnection(folderPath) ?? backupSession.NetworkManager.NewGuestNetConnection(folderPath);
						List<DataUnit> connectionUnits;
						if (!unitsByConnection.TryGetValue(netConnection, out connectionUnits))
						{
							connectionUnits = new List<DataUnit>();
							unitsByConnection[netConnection] = connectionUnits;
						}
						connectionUnits.Add(dataUnit);
					}
					else
					{
						operation.Warn("UNC path expected {0}", folderPath);
					}
				}
				List<DataUnit> allReparsePoints = new List<DataUnit>();
				foreach (KeyValuePair<INetworkConnection, List<DataUnit>> keyValuePair in unitsByConnection)
				{
					INetworkConnection connection = keyValuePair.Key;
					List<DataUnit> units = keyValuePair.Value;
					try
					{
						backupSession.NetworkManager.OpenNetConnection(connection);
						// For mapped connections each unit is remapped between the local and
						// remote names before processing.
						if (connection.IsMapped)
						{
							units.ForEach(e => e.MapTo(connection.LocalName, connection.RemoteName));
						}
					}
					catch (Exception ex)
					{
						string message = string.Format(Resources.FileBackupPerformer_ProcessUncUnits_Cannot_connect_to___0___with___1______2_, connection.RemoteName, connection.Login, ex.Message);
						operation.Error(ex, string.Format("Cannot connect to '{0}' with '{1}', error: {2}", connection.RemoteName, connection.Login, ex.Message));
						backupSession.Bus.Event<Error>().Raise(message);
						SkipUnits(cloud, units, message);
						continue;
					}
					try
					{
						AwaitAccessToNetworkConnection(connection);
					}
					catch (Exception ex2)
					{
						operation.Error(ex2);
						backupSession.Bus.Event<Error>().Raise(ex2.Message);
						SkipUnits(cloud, units, ex2.Message);
						continue;
					}
					IReadOnlyCollection<DataUnit> reparsePoints = folderProcessProc(units);
					if (reparsePoints != null)
					{
						allReparsePoints.AddRange(reparsePoints);
					}
				}
				return allReparsePoints.ToArray();
			}
		}

		/// <summary>
		/// Counts each skipped unit in the backupset statistics, raises a failure event with the
		/// given message and tells the cloud to skip it.
		/// </summary>
		private void SkipUnits([NotNull] Transfer.Cloud cloud, [NotNull] IEnumerable<DataUnit> dataUnits, [NotNull] string error)
		{
			foreach (DataUnit dataUnit in dataUnits)
			{
				lock (backupSession.Statistics)
					backupSession.Statistics.BackupsetFilesCount += 1;
				backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, error));
				cloud.Skip(dataUnit, true);
			}
		}

		/// <summary>
		/// Polls once per second, up to 30 attempts, until the share is reachable; the first failed
		/// attempt raises an info event. If access never succeeds, AccessFolder is called, and any
		/// exception it raises is caught by ProcessUncUnits, which skips the connection's units.
		/// </summary>
		private void AwaitAccessToNetworkConnection([NotNull] INetworkConnection conn)
		{
			string folderName = Alphaleonis.Win32.Filesystem.Path.GetLongPath(conn.RemoteName);
			long passed = 0L;
			bool canAccessFolder;

			while (!(canAccessFolder = PathUtils.CanAccessFolder(folderName)) && passed < 30L)
			{
				using (this.Operation(0L, "Accessing network resource"))
				{
					if (passed == 0L)
					{
						backupSession.Bus.Event<Info>().Raise(string.Format(Resources.FileBackupPerformer_AwaitAccessToNetworkConnection_Awaiting_access_to__0_EventMsg, conn.RemoteName));
					}
					passed += 1L;
					Thread.Sleep(1000);
				}
			}

			if (canAccessFolder)
			{
				backupSession.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_AwaitAccessToNetworkConnection_Access_granted_EventMsg);
				return;
			}
			PathUtils.AccessFolder(folderName);
		}

		/// <summary>
		/// Returns smart scanner results, or an empty list when there are no settings, scanning is
		/// disabled or the run is canceled before or during the scan. The scan is polled each
		/// second, and units already in the backupset and all image-stream folders are excluded
		/// from the results.
		/// </summary>
		private List<DataUnit> GetScannerBackupset(IEnumerable<DataUnit> scanExceptDataUnits)
		{
			// Settings are loaded with true only when no remote policy was applied and the backup
			// is not scheduled.
			SmartScannerSettings smartScannerSettings = new ScanSettingsRepository(backupSession.Account, SOS.Client.Core.DB.DB.Config()).Load(!remotePolicyApplied && !backupSession.BackupType.HasAll(BackupType.Scheduled));
			SmartScanner smartScanner = (smartScannerSettings == null) ? null : new SmartScanner(smartScannerSettings);
			if (smartScanner == null || smartScanner.SmartScannerSettings.DoNotScan)
			{
				return new List<DataUnit>();
			}
			backupSession.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_GetScannerBackupset_Scanning_filesystem_evtmsg);
			if (cancelation.IsCanceled())
			{
				return new List<DataUnit>();
			}
			smartScanner.ScanStart().Wait();
			do
			{
				if (cancelation.IsCanceled())
				{
					return new List<DataUnit>();
				}
				Thread.Sleep(1000);
			}
			while (smartScanner.IsScanning);
			foreach (DataUnit dataUnit in scanExceptDataUnits)
			{
				smartScanner.SmartScannerSettings.ExcludeFromResults(dataUnit.PathWeak());
			}
			foreach (string text in from e in imageStreamRepository.Load(backupSession.Account, null, null)
			select e.Path())
			{
				smartScanner.SmartScannerSettings.ExcludeFromResults(text);
			}
			long smartScannerFilesCount = smartScanner.SmartScannerSettings.SmartScannerFilesCount;
			backupSession.Bus.Event<Info>().Raise(string.Format(Resources.FileBackupPerformer_GetScannerBackupset_Scan_completed_num_files_found_evtmsg, smartScannerFilesCount));
			return smartScanner.SmartScannerSettings.ScannedFiles;
		}

		/// <summary>
		/// Enumerates the given units through the filter in batches and passes each batch to
		/// ProcessBatch; returns null if canceled, otherwise the reparse points the enumerator
		/// found for a later pass.
		/// </summary>
		private IReadOnlyCollection<DataUnit> ProcessFiles(IBackupSession session, IBackupsetFilter filter, IReadOnlyCollection<DataUnit> init, Transfer.Cloud cloud, bool useExcludeFilter)
		{
			using (Operation operation = this.Operation(0L, "ProcessFiles"))
			{
				FileEnumerator fileEnumerator = new FileEnumerator(init, filter, session.Bus);
				// Totals are counted on a background task that shares this operation as its
				// current operation; re-upload sessions skip it.
				if (!session.BackupOption.Has(BackupOption.ReUpload))
				{
					Task.Factory.StartNew(() =>
					{
						Operation.Current = operation;
						ReportProgress(fileEnumerator);
					});
				}
				string filterDescription = filter.Description();
				if (!string.IsNullOrEmpty(filterDescription))
				{
					session.Bus.Event<Info>().Raise(filterDescription);
				}
				FileErrorHandler fileErrorHandler = new FileErrorHandler(session.Bus);
				fileErrorHandler.FileError += OnFileError;
				try
				{
					BackupBatch backupBatch = new BackupBatch();
					foreach (IReadOnlyCollection<DataUnit> readOnlyCollection in fileEnumerator.NextFiles(fileBatchCount, fileBatchSize, fileBatchThreshold, fileErrorHandler))
					{
						if (cancelation.IsCanceled())
						{
							return null;
						}
						backupBatch.Add(readOnlyCollection);
						if (ProcessBatch(session, cloud, backupBatch, useExcludeFilter))
						{
							backupBatch = new BackupBatch();
						}
						if (cancelation.IsCanceled())
						{
							return null;
						}
					}
					if (!backupBatch.IsEmpty)
					{
						backupBatch.IsLast = true;
						ProcessBatch(session, cloud, backupBatch, useExcludeFilter);
					}
				}
				finally
				{
					fileErrorHandler.FileError -= OnFileError;
				}
				return fileEnumerator.ReparsePoints;
			}
		}

		/// <summary>
		/// Local-backup variant of the locked-file retry: only runs when local backup is on, makes
		/// VSS copies of units on local paths and protects the non-re-upload copies with a new
		/// local uploader. Units on non-local paths are not copied and get no event here.
		/// </summary>
		private void ProcessLockedUnitsLocally(DataUnit[] units, Transfer.Cloud cloud, string copyLocation)
		{
			using (Operation operation = this.Operation(0L, "ProcessLockedUnits"))
			{
				if (!backupSession.Account.IsLocalBackupOn)
				{
					return;
				}
				operation.Info("Preparing local backup for lockef files.");
				DataUnit[] localUnits = units.Where(e => PathUtils.IsLocal(e.Path())).ToArray();


                VssFilesCopy vssFilesCopy;
                try
				{
					vssFilesCopy = VssFilesCopy.Create(localUnits, copyLocation);
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					foreach (DataUnit dataUnit in units)
					{
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, Resources.FileBackupPerformer_ProcessLockedUnits_Cannot_create_a_VSS_copy));
					}
					return;
				}
                using (vssFilesCopy)
                {
                    foreach (KeyValuePair<DataUnit, Exception> keyValuePair in vssFilesCopy.Failes)
                    {
                        operation.Error(keyValuePair.Value, keyValuePair.Key.Path());
                        backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(keyValuePair.Key, keyValuePair.Value.Message));
                    }

                    // Copies flagged for re-upload are left out of the local backup.
                    DataUnit[] toBack = vssFilesCopy.Copies.Where(copy => copy.BackupOption != BackupOption.ReUpload).ToArray();
                    if (toBack.Any())
                    {
                        backupSession.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_ProcessBatch_Protecting_files_locally___);
                        ILocalBackupUploader localBackupUploader = localBackupManager.CreateLocalBackupUploader(backupSession);
                        localBackupUploader.Protect(toBack, false);
                        localBackupUploader.Complete();
                    }
                }
            }
		}

		/// <summary>
		/// Makes VSS copies of locked units on local drives and backs them up: ordinary copies as
		/// one final batch through ProcessBatch, re-upload copies through a single sync round. If
		/// creating the copies fails, every unit is reported failed.
		/// </summary>
		private void ProcessLockedUnits(DataUnit[] units, Transfer.Cloud cloud, string copyLocation)
		{
			using (Operation operation = this.Operation(units.Length, "ProcessLockedUnits"))
			{
				DataUnit[] localUnits = (from dataUnit in units
				where PathUtils.IsLocal(dataUnit.Path())
				select dataUnit).ToArray();
				VssFilesCopy vssFilesCopy;
				try
				{
					vssFilesCopy = VssFilesCopy.Create(localUnits, copyLocation);
				}
				catch (Exception ex)
				{
					operation.Error(ex);
					foreach (DataUnit dataUnit in units)
					{
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, Resources.FileBackupPerformer_ProcessLockedUnits_Cannot_create_a_VSS_copy));
					}
					return;
				}
				using (vssFilesCopy)
				{
					foreach (KeyValuePair<DataUnit, Exception> keyValuePair in vssFilesCopy.Failes)
					{
						operation.Error(keyValuePair.Value, keyValuePair.Key.Path());
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(keyValuePair.Key, keyValuePair.Value.Message));
					}
					// Copies are split by whether they are re-upload units; either group may be
					// missing.
					Dictionary<bool, List<DataUnit>> copiesByIsReupload = vssFilesCopy.Copies.GroupBy(e => e.BackupOption == BackupOption.ReUpload).ToDictionary(e => e.Key, e => e.ToList());
					if (copiesByIsReupload.ContainsKey(false))
					{
						BackupBatch backupBatch = new BackupBatch
						{
							IsLast = true
						};
						backupBatch.Add(copiesByIsReupload[false]);
						ProcessBatch(backupSession, cloud, backupBatch, true);
					}
					if (copiesByIsReupload.ContainsKey(true))
					{
						// The getter yields the re-upload copies on its first call and an empty
						// list afterwards, so SyncWithOnlineView runs exactly one processing
						// round.
						bool returned = false;
						SyncWithOnlineView(delegate
						{
							if (!returned)
							{
								returned = true;
								return copiesByIsReupload[true];
							}
							return new List<DataUnit>();
						});
					}
					// Units not on local drives cannot be copied, so each is reported failed with
					// a dedicated message.
					foreach (DataUnit unit in units.Except(localUnits))
					{
						backupSession.Bus.Event<FileFailed>().Raise(Args.FileFailed(unit, Resources.FileBackupPerformer_ProcessLockedUnits_Cannot_backup_locked_files_from_not_local_drives_evtmsg));
					}
				}
			}
		}

		/// <summary>
		/// Fingerprints the batch's new units, reports failures, checks ransomware, adds
		/// fingerprinted units to the upload set and protects them locally. Uploads the accumulated
		/// batch and returns true when IsTimeToBackup allows it; otherwise clears the current part
		/// and returns false so the caller keeps accumulating.
		/// </summary>
		private bool ProcessBatch(IBackupSession session, Transfer.Cloud cloud, BackupBatch currentBatch, bool useExcludeFilter)
		{
			using (this.Operation(0L, "BatchAnalyze"))
			{
				// The callback returns null for any unit that must not be uploaded, so only units
				// with a fingerprint reach the upload set.
				IReadOnlyCollection<DataUnit> analyzed = cloud.Exclude(session, currentBatch.ItemsToAnalyze, delegate(IBackupSession x, DataUnit e, Transfer.Cloud c)
				{
					try
					{
						e.Fingerprint = x.FingerprintCalculator.Compute(e);
					}
					catch (IOException exception)
					{
						// A locked file in a non-re-upload image-stream session is failed and
						// skipped when VSS is disabled for image streams or the file is a
						// shadow-protect temp; any other locked file is queued in lockedUnits for
						// the VSS retry.
						if (exception.FileIsLocked())
						{
							if (!(x is ReuploadBackupSession) && x.BackupType.HasAll(BackupType.ImageStream))
							{
								if (!ApplicationSettings.EnableVssForImageStream)
								{
									string tooltip = Resources.LockedFileBackupNotSupportedException_ForImagestream_Locked_files_backup_for_Advanced_Folder_Backup_is_not_supported_;
									x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, tooltip));
									c.Skip(e, false);
									return null;
								}
								if (shadowProtectFilter.IsShadowProtectTemp(e))
								{
									x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, ResourceStringDecoder.ResolveString(-1705431915)));
									c.Skip(e, false);
									return null;
								}
							}
							lockedUnits.Add(e);
							Log.Warn("File {0} is locked. Error: {1}", e.Path(), exception.Message);
							return null;
						}
						x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, exception.Message));
						Log.Error(exception, exception.Message);
						return null;
					}
					catch (LockedFileBackupNotSupportedException ex)
					{
						x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, ex.Message));
						c.Skip(e, false);
						return null;
					}
					catch (UnauthorizedAccessException ex2)
					{
						// Access-denied on a system reparse point is dropped silently; other units
						// are recorded once and reported failed.
						if (!IsIgnoredReparsePoint(e, ex2))
						{
							unauthorizedUnits.TryAdd(e.Path(), e);
							x.Bus.Event<FileFailed>().Raise(new FileArgs(e.Path(), e.Size, e.ModificationTime, ex2.Message));
							Log.Error(ex2, ex2.Message);
						}
						return null;
					}
					catch (Exception ex3)
					{
						x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, ex3.Message));
						Log.Error(ex3, ex3.Message);
						return null;
					}
					
					// When an external library is present, non-re-upload files are scanned after
					// fingerprinting; an infected file is reported failed and gets no upload.
					if (this.externalLibraryManager != null && !e.BackupOption.Has(BackupOption.ReUpload))
					{
						LibScanResult libScanResult = this.externalLibraryManager.ScanFile(e.Path());
						string infectionMessage = string.Format(Resources.FileBackupPerformer_CalcFingerprints_The_file_is_infected_with_num_evtmsg, libScanResult.InfectionName);
						if (libScanResult.Infected)
						{
							Log.Error("File {0} is infected with {1}.", e.Path(), infectionMessage);
							x.Bus.Event<FileFailed>().Raise(Args.FileFailed(e, infectionMessage));
							return null;
						}
					}
					return e.Fingerprint;
					
				}, true);
				// Ransomware hits only raise warnings; the units stay in the batch.
				if (ransomwareDetector != null)
				{
					CheckRansomware(session, analyzed);
				}
				// Units whose fingerprint failed are left out here.
				IEnumerable<DataUnit> withFingerprint = from e in analyzed
				where e.Fingerprint != null
				select e;
				currentBatch.AddToUpload(withFingerprint);
				ProtectLocally(session, currentBatch);
				// Upload decision uses the upload batch count, the account thread count and the
				// batcher packet size.
				if (currentBatch.IsTimeToBackup(this.uploadBatchCount, session.Account.ThreadsCount, session.Batcher.PacketSize))
				{
					cloud.NotifyThrottler.Reset();
					session.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_ProcessBatch_Uploading___EventMsg);
					cloud.Protect((from e in currentBatch.BatchAccumulated.ToUpload
					select e.Fingerprint).ToArray(), useExcludeFilter);
					return true;
				}
				// Only the current part is cleared; the accumulated part stays for the next call.
				currentBatch.ClearCurrent();
				return false;
			}
		}

		/// <summary>
		/// For local backup on non-re-upload sessions, protects the analyzed units that are not in
		/// the current upload set with true, and the upload set units not in that first list with
		/// false. Units the uploader reports locked are added to localLockedUnits after Complete,
		/// even if protecting throws.
		/// </summary>
		private void ProtectLocally(IBackupSession session, BackupBatch batch)
		{
			if (session.Account.IsLocalBackupOn && !(session is ReuploadBackupSession))
			{
				ILocalBackupUploader localBackupUploader = null;
				try
				{
					localBackupUploader = localBackupManager.CreateLocalBackupUploader(session);
					session.Bus.Event<Info>().Raise(Resources.FileBackupPerformer_ProcessBatch_Protecting_files_locally___);
					List<DataUnit> list = (from e in batch.ItemsToAnalyze
					where batch.BatchCurrent.ToUpload.All(t => t.Fingerprint.Path != e.Path())
					select e).ToList();
					localBackupUploader.Protect(list, true);
					localBackupUploader.Protect(from e in batch.BatchCurrent.ToUpload
					where list.All(u => u.Path() != e.Path())
					select e, false);
				}
				finally
				{
					if (localBackupUploader != null)
					{
						localBackupUploader.Complete();
						localLockedUnits.AddRange(localBackupUploader.GetLockedDataUnits());
					}
				}
			}
		}

		/// <summary>
		/// Checks each file with the ransomware detector inside a logged operation, raising a file
		/// warning and a general warning per hit; the log mode depends on the ransomware detection
		/// log setting.
		/// </summary>
		private void CheckRansomware(IBackupSession session, IReadOnlyCollection<DataUnit> files)
		{
			this.Operation("Ransomware check", delegate
			{
				foreach (DataUnit unit in files)
				{
					if (ransomwareDetector.IsRansomware(unit))
					{
						session.Bus.Event<FileWarning>().Raise(Args.FileFailed(unit, Resources.FileBackupPerformer_The_file_ransomware_evtmsg));
						session.Bus.Event<Warn>().Raise(string.Format("{0}: {1}", Resources.FileBackupPerformer_The_file_ransomware_evtmsg, unit.Path()));
					}
				}
			}, files.Count, Context.I.LogManager.LogSettings.LogDetectRansomware ? ReportLogModes.Modified : ReportLogModes.Debug);
		}

		/// <summary>
		/// Returns true only when the unit's path has both the reparse point and system attributes,
		/// logging a warning; failure to read attributes is logged and yields false.
		/// </summary>
		private bool IsIgnoredReparsePoint(DataUnit e, UnauthorizedAccessException ex)
		{
			try
			{
				var filesystemInfo = new FileInfo(e.Path());
				var attributes = filesystemInfo.Attributes;
				bool isReparsePoint = (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
				bool isSystem = (attributes & FileAttributes.System) == FileAttributes.System;
				if (isReparsePoint && isSystem)
				{
					Log.Warn(ex, "Ignore reparse point and don't report. " + ex.Message);
					return true;
				}
			}
			catch (Exception ex2)
			{
				Log.Error(ex2, "Failed to load file attributes for mapped network drive {0}.", e.Path());
			}
			return false;
		}

		/// <summary>
		/// Runs on the background task from ProcessFiles: counts totals with its own error handler,
		/// then adds them to the statistics and raises a summary unless the final summary was
		/// already raised.
		/// </summary>
		private void ReportProgress(FileEnumerator fileEnumerator)
		{
			using (Operation operation = this.Operation(0L, "ReportProgress"))
			{
				FileErrorHandler fileErrorHandler = new FileErrorHandler(backupSession.Bus);
				fileErrorHandler.FileError += OnFileError;
				fileEnumerator.CalculateTotal(fileErrorHandler);
				fileErrorHandler.FileError -= OnFileError;
				try
				{
					LocalizationManager.SetAppCultureToCurrentThread();
					// Failed files count as backupset files too, for example 90 found and 10
					// failed add 100.
					if (!summaryFinalized)
					{
						lock (backupSession.Statistics)
						{
							backupSession.Statistics.BackupsetFilesCount += (fileEnumerator.TotalCount + fileEnumerator.TotalFailedCount);
							backupSession.Statistics.BackupsetFilesSize += fileEnumerator.TotalSize;
						}
						backupSession.Bus.Event<BackupSummaryEvent>().Raise(backupSession.GetSummary());
					}
				}
				catch (Exception ex)
				{
					operation.Error(ex);
				}
				operation.ItemsCount = fileEnumerator.TotalCount + fileEnumerator.TotalFailedCount;
			}
		}

		/// <summary>
		/// Handles access-denied errors from enumeration: builds a file or folder unit for the
		/// path, marks the error handled when it is an ignored system reparse point, and otherwise
		/// records it as unauthorized. Other exception types are left unhandled.
		/// </summary>
		private void OnFileError(object sender, FileErrorArgs error)
		{
			UnauthorizedAccessException ex;
			if ((ex = (error.Exception as UnauthorizedAccessException)) != null)
			{
				try
				{
					// Long paths are converted to regular form before reading attributes and
					// building the unit.
					string path = Alphaleonis.Win32.Filesystem.Path.IsLongPath(error.Path) ? Alphaleonis.Win32.Filesystem.Path.GetRegularPath(error.Path) : error.Path;
					DataUnit dataUnit;
					if ((Alphaleonis.Win32.Filesystem.File.GetAttributes(path) & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
					{
						dataUnit = new BackupsetFile(path);
					}
					else
					{
						dataUnit = new BackupsetFolder(path);
					}
					error.ErrorHandled = IsIgnoredReparsePoint(dataUnit, ex);
					if (!error.ErrorHandled)
					{
						unauthorizedUnits.TryAdd(dataUnit.Path(), dataUnit);
					}
				}
				catch (Exception ex2)
				{
					Log.Error(ex2, "Failed to decrypt unauthorised access object.");
				}
			}
		}

		/// <summary>
		/// Timer callback; the state argument is unused.
		/// </summary>
		private void OnEndTimeTimer(object state)
		{
			this.OnEndTimeReached();
		}

		/// <summary>
		/// Post-backup action for image-stream backups; skipped when the run was canceled.
		/// </summary>
		private void ApplyImageStreamPolicy(IEnumerable<DataUnit> folders)
		{
			if (cancelation.IsCanceled())
			{
				return;
			}
			ImageStreamPolicyApplier.Apply(backupSession, backupSession.ProtectRepository, folders);
		}

		private IEncKey GetEncKey()
		{
			return backupSession.Account.GetEncKey();
		}
	}
}

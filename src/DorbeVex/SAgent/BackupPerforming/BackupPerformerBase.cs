/*
 * Drives one backup run for a kind of container item: subclasses supply the items and turn each
 * one into a list of data units, and this base uploads those units chunk by chunk while raising
 * progress and error events on the session bus. RunBackup raises an initial summary and returns
 * early when there is nothing to do. Otherwise it fetches the account's encryption key and
 * ransomware settings, then handles the items one at a time until they run out or the user
 * cancels. For each item a background worker totals file counts and sizes while the same
 * enumerator feeds chunks to the cloud, where units are filtered, fingerprinted, scanned for
 * ransomware and uploaded. Virtual hooks let subclasses react to errors, finish items and clean up
 * after the loop.
 */
namespace DorbeVex.SAgent.BackupPerforming
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;

  using SOS.Client.Core;
  using SOS.Client.Core.Domain;
  using SOS.Client.Core.Ransomware;
  using SOS.Client.Core.Secure;
  using SOS.Client.Core.Web.Impl;
  using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
  using SOS.Operations;
  using SOS.SharedContext;
  using SOS.SharedEverywhere;
  using SOS.SharedContext.Logging;

  using DorbeVex.Client.Library;
  using DorbeVex.Client.Library.Core;
  using DorbeVex.Client.Library.Core.BackupsetFilter;
  using DorbeVex.Client.Library.Core.Enumerators;
  using DorbeVex.Client.Library.Core.User;
  using DorbeVex.Client.Library.Events.FileFolder;
  using DorbeVex.Common;
  using DorbeVex.Common.Events;
  using DorbeVex.Common.Exceptions;
  using DorbeVex.SAgent.Caching;
  using DorbeVex.SAgent.Contracts;
  using DorbeVex.SAgent.FileFolder;
  using DorbeVex.SAgent.Transfer;
  
  public abstract class BackupPerformerBase<T> : SOS.SharedContext.Logging.Logged, IBackupPerformer where T : ContainerDataUnit
  {
    /// <summary>
    /// Holds the last exception thrown while processing an item; each later failure overwrites it.
    /// </summary>
    protected Exception Exception;
    /// <summary>
    /// Set by PrepareToProcessBackup; while it is null, UploadChunk skips ransomware detection.
    /// </summary>
    private IRansomwareDetector ransomwareDetector;
    protected IBackupSession Session;

    protected BackupPerformerBase(IBackupSession session)
    {
      Guard.AgainstNull(session, "session");
      Session = session;
    }
    
    protected virtual bool NeedsCalculateTotalFilesCountAndSize
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Passed as a flag to Cloud.Exclude when each chunk of units is filtered.
    /// </summary>
    protected virtual bool AddUnchanged
    {
      get { return true; }
    }

    /// <summary>
    /// Whether or not to skip uploading to the cloud for the backup that is about to be performed
    /// </summary>
    protected virtual bool SkipUploadToCloud
    {
      get { return false; }
    }

    protected virtual string UploadingMessage
    {
      get { return Resources.FileBackupPerformer_ProcessBatch_Uploading___EventMsg; }
    }

    public void RunBackup()
    {
      using (var cycleOperation = this.Operation())
      {
        IList<T> itemsToBackup = this.GetItemsToBackup();
        BackupSummary backupSummary = this.BuildInitialBackupSummary(itemsToBackup);
        if (backupSummary != null)
        {
          this.Session.Bus.Event<BackupSummaryEvent>().Raise(backupSummary);
        }
        // An empty list ends the run before the key and ransomware setup, and PostBackupAction is
        // not called.
        if (itemsToBackup.Count == 0)
        {
          this.NothingToBackupAction();
          return;
        }
        cycleOperation.Operation("generating data enc key", () => this.GetEncKey(), 0L, ReportLogModes.ReportStart, LogLevel.Detailed, null, false);
        cycleOperation.Operation("Prepare to process backup", () => this.PrepareToProcessBackup(), 0L, ReportLogModes.ReportStart, LogLevel.Detailed, null, false);
        using (this.Operation(string.Format("Processing {0} item(s) to backup", itemsToBackup.Count), 0L, ReportLogModes.ReportStart | ReportLogModes.ReportEnd, LogLevel.Detailed, null, false))
        {
          foreach (var itemToBackup in itemsToBackup)
          {
            // Snapshot of the session's failure counter, so the failures caused by this item alone
            // can be handed to FinalizeItemBackup; for example, 3 before and 7 afterwards gives 4.
            long nFailuresBefore = this.Session.Statistics.FailedFilesCount;
            if (Session.IsUserCanceled)
            {
              break;
            }
            var uploaded = false;
            List<DataUnit> files = null;
            try
            {
              files = this.PrepareFolder(itemToBackup);
              // Checked again after preparation; breaking here also skips FinalizeItemBackup for
              // this item.
              if (Session.IsUserCanceled)
              {
                break;
              }
              
              if (files != null)
              {
                // With uploading skipped, the item is still reported to FinalizeItemBackup as
                // uploaded.
                if (this.SkipUploadToCloud)
                {
                  Session.Bus.Event<DorbeVex.Client.Library.Events.Notifications.Info>().Raise(Resources.BackupPerformer_SkipUploadToCloud);
                  uploaded = true;
                }
                else
                {
                  // A new Cloud is built for each item.
                  uploaded = this.ProcessBackupsetFiles(itemToBackup, files, this.CreateCloud());
                }
              }
            }
            catch (AbortBackupException)
            {
              // An abort ends the whole loop without an error event; the post-backup cleanup below
              // still runs.
              break;
            }
            catch (Exception e)
            {
              cycleOperation.Error(e, "item: {0} processing failed!", this.Session.BackupType);
              // Other failures are recorded and reported, and then the loop moves on to the next
              // item.
              this.Exception = e;

              OnItemProcessingError(itemToBackup, e);
            }

            // Runs whenever PrepareFolder returned units, even if uploading them threw afterwards,
            // in which case uploaded is still false.
            if (files != null)
            {
              var failedDuringCurrentDbBackup = Session.Statistics.FailedFilesCount - nFailuresBefore;
              FinalizeItemBackup(uploaded, files, itemToBackup, failedDuringCurrentDbBackup);
            }
          }
        }
        
        // Reached after normal completion, a cancel or an abort, because each of those leaves the
        // loop with break.
        cycleOperation.Operation("post backup cleanup", () => this.PostBackupAction(itemsToBackup));
      }
    }

    /// <summary>
    /// The base summary carries only account and session details; a null result from an override
    /// skips the summary event.
    /// </summary>
    protected virtual BackupSummary BuildInitialBackupSummary(IList<T> itemsToBackup)
    {
      return new BackupSummary {
                AccountName = this.Session.Account.Login,
                BackupType = this.Session.BackupType,
                BackupTypeDescription = BackupOptionDescription.Get(Session.BackupOption),
                StartTime = this.Session.StartTime,
                EndTime = this.Session.EndTime
      };
    }

    protected abstract IList<T> GetItemsToBackup();
    
    protected abstract List<DataUnit> PrepareFolder(T itemToBackup);

    protected virtual string GetName(T itemToBackup)
    {
      return itemToBackup.Path();
    }

    protected virtual void NothingToBackupAction()
    {
    }  
 
    protected virtual void FinalizeItemBackup(bool uploaded, IEnumerable<DataUnit> files, T itemToBackup, long failedDuringCurrentDbBackup)
    {
    }

    /// <summary>
    /// The default handling reports the whole item as one failed file and shows the exception's
    /// friendly message.
    /// </summary>
    protected virtual void OnItemProcessingError(T itemToBackup, Exception ex)
    {
      var fileFailedEvent = new FileArgs(itemToBackup.Path(), itemToBackup.Size, itemToBackup.ModificationTime, ex.Message);
      Session.Bus.Event<FileFailed>().Raise(fileFailedEvent);
      Session.Bus.Event<DorbeVex.Client.Library.Events.Notifications.Error>().Raise(ex.FriendlyMessage());
    }

    protected virtual void PostBackupAction(IList<T> itemsToBackup)
    {
    }
    
    /// <summary>
    /// Built with an empty cache and a per-file package builder.
    /// </summary>
    protected virtual Cloud CreateCloud()
    {
      ICloudPackageBuilder packageBuilder = new PerFilePackageBuilder(new CloudPackageFactory(Session, Session.BackupServer));
      return new Cloud(Session, Session.BackupServer, Cache.Empty, packageBuilder);
    }

    protected virtual bool ProcessBackupsetFiles(T itemToBackup, List<DataUnit> backupsetUnits, Cloud cloud, IBackupSession session = null, IBackupsetFilter filter = null)
    {
      // The optional arguments let callers run the same logic against another session or filter;
      // the defaults are this performer's session and a NullBackupFilter.
      session = session ?? this.Session;
      filter = filter ?? new NullBackupFilter();
      
      var fileEnumerator = CreateFileEnumerator(backupsetUnits, filter);
      
      // Totals are computed on a background worker so uploading can start at once; they are
      // skipped when a subclass opts out or when the Windows system state is being backed up.
      if (this.NeedsCalculateTotalFilesCountAndSize && !session.BackupOption.Has(BackupOption.BackupWindowsSystemState))
      {
        var fileCountCalculator = new BackgroundWorker();
        fileCountCalculator.DoWork += (sender, eventArgs) =>
        {
          // The cast succeeds only for the concrete FileEnumerator, so an override of
          // CreateFileEnumerator that returns another type yields no totals, and the completion
          // handler then finds a null Result.
          var enumerator = eventArgs.Argument as FileEnumerator;
          if (enumerator != null)
          {
            var fileErrorHandler = new FileErrorHandler(Session.Bus);
            fileErrorHandler.FileError += FileErrorHandlerOnFileError;
            enumerator.CalculateTotal(fileErrorHandler);
            fileErrorHandler.FileError -= FileErrorHandlerOnFileError;           
            eventArgs.Result = enumerator;
          }
        };
        fileCountCalculator.RunWorkerCompleted += RunWorkerCompleted(itemToBackup);
        fileCountCalculator.RunWorkerAsync(fileEnumerator);
      }

      var notification = filter.Description();
      if (!string.IsNullOrEmpty(notification))
      {
        this.Session.Bus.Event<DorbeVex.Client.Library.Events.Notifications.Info>().Raise(notification);
      }

      var fileErrorHandler2 = new FileErrorHandler(Session.Bus);
      fileErrorHandler2.FileError += FileErrorHandlerOnFileError;
      try
      {
        // The batch limits come from the fields at the end of the class: 1000 files per iteration,
        // 1 GB per upload chunk and 5 files to zip.
        foreach (var chunk in fileEnumerator.NextFiles(FilesToIterateAtOnce, MaxUploadChunkSize, FilesToZipAtOnce, fileErrorHandler2))
        {
          // Cancellation is checked before and after each chunk; either way the method returns
          // false, and the item is not reported as uploaded.
          if (Session.IsUserCanceled)
          {
            return false;
          }
          UploadChunk(cloud, chunk);

          if (Session.IsUserCanceled)
          {
            return false;
          }
        }
      }
      finally
      {
        // Detached in finally, so the handler is removed even when a chunk upload throws.
        fileErrorHandler2.FileError -= FileErrorHandlerOnFileError;
      }
      
      // True means every chunk was enumerated and uploaded without a cancel.
      return true;
    }

    protected virtual IFileEnumerator CreateFileEnumerator(IReadOnlyCollection<DataUnit> backupsetUnits, IBackupsetFilter filter)
    {
      return new FileEnumerator(backupsetUnits, filter, this.Session.Bus);
    }

    private void PrepareToProcessBackup()
    {
      // Fetches the ransomware settings once per run, with callbacks that supply and refresh the
      // global account's auth token.
      var ransomwareSettingsFactory = new InfiniscaleServer(Session.Account.Credentials, null);
      var ransomwareSettings =
        ransomwareSettingsFactory.GetRansomwareSettings(() => Global.Account.AuthToken,
          () => Global.Account.RefreshInformation(false), default(System.Threading.CancellationToken));

      this.ransomwareDetector = new RansomwareDetector(ransomwareSettings);
    }
    
    private void UploadChunk(Cloud cloud, IReadOnlyCollection<DataUnit> chunk, IBackupSession customSession = null)
    {
      using (this.Operation())
      {
        if (customSession == null)
        {
          customSession = this.Session;
        }
        // Exclude receives CalcFingerprint as a callback and AddUnchanged as a flag, and the units
        // it returns are the ones scanned and uploaded below.
        IReadOnlyCollection<DataUnit> changedFiles = cloud.Exclude(customSession, chunk, this.CalcFingerprint, this.AddUnchanged);

        if (this.ransomwareDetector != null)
        {
          DetectRansomware(customSession, changedFiles);
        }

        // Units whose fingerprint could not be computed keep a null fingerprint and are left out;
        // if none remain, no message is raised and nothing is uploaded.
        var fingerprints = changedFiles.Where(u => u.Fingerprint != null).Select(u => u.Fingerprint).ToArray();

        if (fingerprints.Length > 0)
        {
          customSession.Bus.Event<DorbeVex.Client.Library.Events.Notifications.Info>().Raise(this.UploadingMessage);
          cloud.ProtectAndWaitForPendingUploads(fingerprints, true, true);
        }
      }
    }

    private void DetectRansomware(IBackupSession session, IReadOnlyCollection<DataUnit> files)
    {
      // Flagged files stay in the upload; each one only raises a file warning and a warning
      // notification. The log setting decides whether the operation is logged from its start or
      // only at exit.
      this.Operation("detecting ransomware", ()=> {        
        foreach (var file in files)
        {
          if (this.ransomwareDetector.IsRansomware(file))
          {
            session.Bus.Event<FileWarning>().Raise(DorbeVex.Client.Library.Events.Args.FileFailed(file, Resources.FileBackupPerformer_The_file_ransomware_evtmsg));
            session.Bus.Event<DorbeVex.Client.Library.Events.Notifications.Warn>().Raise(string.Format("{0}: {1}", Resources.FileBackupPerformer_The_file_ransomware_evtmsg, file.Path()));
          }
        }
      }, files.Count, Context.I.LogManager.LogSettings.LogDetectRansomware ? ReportLogModes.ReportStart : ReportLogModes.ReportExit);
    }

    /// <summary>
    /// On failure the unit keeps whatever fingerprint it already had, a FileFailed event is raised
    /// and null is returned.
    /// </summary>
    protected virtual Fingerprint CalcFingerprint(IBackupSession ses, DataUnit unit, Cloud cloud)
    {
      try
      {
        unit.Fingerprint = ses.FingerprintCalculator.Compute(unit);
      }
      catch (Exception ex)
      {
        ses.Bus.Event<FileFailed>().Raise(DorbeVex.Client.Library.Events.Args.FileFailed(unit, ex.Message));
        Log.Error(ex, ex.Message);
        return null;
      }

      return unit.Fingerprint;
    }

    /// <summary>
    /// Captures the item so that its totals can be stored under GetName of that item when the
    /// worker finishes.
    /// </summary>
    private RunWorkerCompletedEventHandler RunWorkerCompleted(T item)
    {
      return new RunWorkerCompletedEventHandler((sender, eventArgs) =>
      {
        try
        {
          // having backgroundworker we need to set current thread culture for reporting the error with the proper culture
          LocalizationManager.SetAppCultureToCurrentThread();

          // If the worker threw, reading Result rethrows that error, which the catch below logs.
          var enumerator = eventArgs.Result as FileEnumerator;
          if (enumerator != null)
          {
            var name = this.GetName(item);

            // Subtracting the item's earlier totals before adding the new ones keeps the
            // statistics from counting an item twice; with earlier totals of 10 files and 500
            // bytes and new ones of 12 and 600, the net change is +2 files and +100 bytes.
            if (this.itemBackupsetSize.ContainsKey(name))
            {
              Session.Statistics.BackupsetFilesCount -= this.itemBackupsetSize[name].Item1;
              Session.Statistics.BackupsetFilesSize -= this.itemBackupsetSize[name].Item2;
            }

            // Failed files are counted in the file total along with the enumerated ones.
            this.itemBackupsetSize[name] = Tuple.Create(enumerator.TotalCount + enumerator.TotalFailedCount, enumerator.TotalSize);

            Session.Statistics.BackupsetFilesCount += this.itemBackupsetSize[name].Item1;
            Session.Statistics.BackupsetFilesSize += this.itemBackupsetSize[name].Item2;

            //raise event to notify listener that total numbers are calculated
            this.Session.Bus.Event<BackupSummaryEvent>().Raise(this.Session.GetSummary());
          }
        }
        catch (Exception ex)
        {
          Log.Error(ex);
        }
      });
    }

    /// <summary>
    /// Empty hook, attached to file errors both while totals are calculated and while files are
    /// uploaded.
    /// </summary>
    protected virtual void FileErrorHandlerOnFileError(object sender, FileErrorArgs fileErrorArgs)
    {
    }

    /// <summary>
    /// Called once per run, before any item is prepared.
    /// </summary>
    private IEncKey GetEncKey()
    {
      return Session.Account.GetEncKey();
    }

    private readonly int FilesToIterateAtOnce = 1000;
    private readonly long MaxUploadChunkSize = 1.GB();
    private readonly int FilesToZipAtOnce = 5;

    /// <summary>
    /// The last totals each item name contributed to the session statistics, stored as (file count
    /// including failures, total size).
    /// </summary>
    private readonly Dictionary<string, Tuple<long, long>> itemBackupsetSize = new Dictionary<string, Tuple<long, long>>();
  }

  /// <summary>
  /// Thrown to stop the whole backup loop quietly: RunBackup catches it, skips the remaining items
  /// and raises no error event.
  /// </summary>
  public class AbortBackupException : Exception
  {
    public AbortBackupException()
    {
    }
  }
}

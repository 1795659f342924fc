/*
 * Runs a bare-metal image backup and uploads the resulting image folder through the base backup
 * pipeline. GetItemsToBackup loads settings from the server, upgrades the imaging software if
 * needed, prepares the destination folder and returns one storage unit. PrepareFolder first
 * uploads any leftover files from an earlier run, then runs the image backup and local retention,
 * and writes a marker file into the newest folder. After the upload, FinalizeItemBackup applies
 * the replicate policy and deletes expired blocks along with their marker files. The
 * uploadingPreviousBackup flag switches AddUnchanged and the upload message while the leftover
 * upload runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Alphaleonis.Win32.Filesystem;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Web;
using SOS.Client.Core.Web.Impl;
using SOS.Contracts.Exceptions;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Delete;
using DorbeVex.Client.Library.Core.Enumerators;
using DorbeVex.Client.Library.Core.ImagestreamPolicy;
using DorbeVex.Client.Library.Core.Paragon;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.SAgent.BackupPerforming;
using DorbeVex.SAgent.Contracts;
using SOS.SharedEverywhere;

namespace DorbeVex.SAgent.Paragon
{
  public class ParagonBackupPerformer : BackupPerformerBase<ParagonStorageUnit>
  {
    private readonly ParagonStorageManager storageManager;

    private readonly IInfiniscaleServer infiniscaleServer;

    private readonly IParagonVersionManager versionManager;

    /// <summary>
    /// True only while PrepareFolder uploads leftover files; the finally block resets it even if
    /// that upload throws.
    /// </summary>
    private bool uploadingPreviousBackup;

    /// <summary>
    /// Null until GetItemsToBackup runs, so reading SkipUploadToCloud before then throws a
    /// NullReferenceException.
    /// </summary>
    private BareMetalSettings bareMetalSettings;

    public ParagonBackupPerformer(IBackupSession session)
      : base(session)
    {
      storageManager = new ParagonStorageManager(session);
      infiniscaleServer = new InfiniscaleServer(session.Account.Credentials);
      versionManager = new ParagonVersionManager();
    }

    /// <summary>
    /// Matches a unit when its file name, compared without case, equals the resolved marker name.
    /// CreateCompletedMarker writes a file with the same name, and DeleteExpiredBlocks searches for
    /// it.
    /// </summary>
    private static readonly Func<DataUnit, bool> completedMarkerFilter = unit => string.Compare(Path.GetFileName(unit.Name), ResourceStringDecoder.ResolveString(-1705439728), StringComparison.OrdinalIgnoreCase) == 0;

    protected override bool SkipUploadToCloud
    {
      get
      {
        return bareMetalSettings.SkipUploadToCloud;
      }
    }

    protected override IList<ParagonStorageUnit> GetItemsToBackup()
    {
      Session.Bus.Event<Info>().Raise(Resources.RequestingBaremetalSettings);
      bareMetalSettings = infiniscaleServer.GetBareMetalSettings(() => Global.Account.AuthToken, () => Global.Account.RefreshInformation(false));
      if (!versionManager.IsNeededVersionInstalled())
      {
        Session.Bus.Event<Info>().Raise(Resources.UpgradingBaremetalSoftware);
        versionManager.InstallNeededVersion();
        Session.Bus.Event<Info>().Raise(Resources.UpgradingBaremetalSoftwareCompleted);
      }
      // Rewrites DestinationPath on the same settings object, so the storage unit built next
      // carries the machine-specific folder.
      PrepareDestination(bareMetalSettings);
      return new List<ParagonStorageUnit>
            {
                new ParagonStorageUnit(bareMetalSettings)
            };
    }

    protected override List<DataUnit> PrepareFolder(ParagonStorageUnit paragonStorageUnit)
    {
      if (!SkipUploadToCloud)
      {
        uploadingPreviousBackup = true;
        try
        {
          var backupsetUnits = new List<DataUnit>(paragonStorageUnit.Children());
          // Failures are counted as a difference from this snapshot. For example, 4 failures
          // before and 4 after counts as clean, while 5 after aborts the item.
          long failedFilesBeforeCurrentBackup = Session.Statistics.FailedFilesCount;
          if (ProcessBackupsetFiles(paragonStorageUnit, backupsetUnits, CreateCloud(), null, null)
              && Session.Statistics.FailedFilesCount - failedFilesBeforeCurrentBackup == 0)
          {
            // Leftover files uploaded cleanly, so expired blocks and their markers can be removed
            // before the new image is taken.
            DeleteUploadedBlocks(backupsetUnits, paragonStorageUnit);
          }
          else
          {
            // Returning null drops this item without running a new image backup.
            return null;
          }
        }
        finally
        {
          uploadingPreviousBackup = false;
        }
      }

      // Reports the source volumes, joined with a resolved separator.
      Session.Bus.Event<Info>().Raise(Resources.RunningBaremetalBackup.F(string.Join(ResourceStringDecoder.ResolveString(-1705431902), paragonStorageUnit.Settings.SourceVolumes)));
      Session.Bus.Event<BackupSummaryEvent>().Raise(Session.GetSummary());
      storageManager.RunBackup(paragonStorageUnit);

      // Checked only after RunBackup returns; on cancel nothing is uploaded and no marker is
      // written.
      if (Session.IsUserCanceled)
      {
        return null;
      }

      Session.Bus.Event<Info>().Raise(Resources.RunningBaremetalBackupCompleted);

      // Retention runs only when a day count is set, and that number is passed to RunRetention
      // unchanged.
      if (paragonStorageUnit.Settings.DeleteVersionsOlderThanDays.HasValue)
      {
        Session.Bus.Event<Info>().Raise(Resources.RunningBaremetalLocalRetention.F(paragonStorageUnit.Settings.DeleteVersionsOlderThanDays.Value));
        storageManager.RunRetention(paragonStorageUnit, paragonStorageUnit.Settings.DeleteVersionsOlderThanDays.Value);
        Session.Bus.Event<Info>().Raise(Resources.RunningBaremetalLocalRetentionCompleted);
      }

      // PrepareDestination dropped every connection, so the share must be reopened before the
      // folder's children are read. Paths that are not UNC are ignored.
      OpenNetworkConnection(paragonStorageUnit.Settings.DestinationPath, paragonStorageUnit.Settings.DestinationPathUserName, paragonStorageUnit.Settings.DestinationPathPasswordEncrypted);

      Session.Bus.Event<BackupSummaryEvent>().Raise(Session.GetSummary());

      // Written last, so only a folder whose backup ran without cancellation gets a marker.
      CreateCompletedMarker(paragonStorageUnit);

      return new List<DataUnit>(paragonStorageUnit.Children());
    }

    protected override IFileEnumerator CreateFileEnumerator(IReadOnlyCollection<DataUnit> backupsetUnits, IBackupsetFilter filter)
    {
      return new FileEnumeratorWithSelectingForwardGroup(backupsetUnits, filter, Session.Bus, completedMarkerFilter);
    }

    protected override bool AddUnchanged
    {
      get
      {
        // Unchanged files are included only during the leftover upload.
        return uploadingPreviousBackup;
      }
    }

    protected override void PostBackupAction(IList<ParagonStorageUnit> itemsToBackup)
    {
      base.PostBackupAction(itemsToBackup);

      // Closes the share connection that PrepareFolder reopened.
      Session.NetworkManager.DropAllNetworkConnections();
    }

    protected override void FinalizeItemBackup(bool uploaded, IEnumerable<DataUnit> files, ParagonStorageUnit itemToBackup, long failedDuringCurrentDbBackup)
    {
      // Cleanup happens only when the upload succeeded and no file of this item failed.
      if (uploaded && failedDuringCurrentDbBackup == 0)
      {
        ApplyReplicatePolicy(itemToBackup);

        DeleteUploadedBlocks(files, itemToBackup);
      }
    }

    private void DeleteUploadedBlocks(IEnumerable<DataUnit> units, ParagonStorageUnit storageUnit, bool reportErrors = false)
    {
      // Only marker units are kept, and null input counts as empty. Markers are deleted only when
      // DeleteExpiredBlocks returns true; otherwise they stay so a later run can retry. Neither
      // caller passes reportErrors, so warnings are never raised from here.
      var backupsetUnits = (units ?? Enumerable.Empty<DataUnit>()).Where(completedMarkerFilter).ToArray();
      if (DeleteExpiredBlocks(storageUnit, reportErrors) && EmptyChecks.HasElements(backupsetUnits))
      {
        foreach (var file in backupsetUnits)
        {
          File.Delete(file.Path());
        }
      }
    }

    protected override string UploadingMessage
    {
      get
      {
        if (uploadingPreviousBackup)
        {
          return Resources.ParagonBackupPerformer_ProcessBatch_UploadingPrevBackup___EventMsg;
        }

        return base.UploadingMessage;
      }
    }

    private void PrepareDestination(BareMetalSettings settings)
    {
      // A blank destination leaves the settings untouched.
      if (!string.IsNullOrWhiteSpace(settings.DestinationPath))
      {
        // The share is opened first so the existence check and folder creation can reach it.
        if (Path.IsUnc(settings.DestinationPath))
        {
          OpenNetworkConnection(settings.DestinationPath, settings.DestinationPathUserName, settings.DestinationPathPasswordEncrypted);
        }

        if (!Directory.Exists(settings.DestinationPath))
        {
          Directory.CreateDirectory(settings.DestinationPath);
        }
        // The path becomes the original destination joined with the machine name plus a resolved
        // suffix, and this replaces the value in the settings.
        settings.DestinationPath = Path.Combine(settings.DestinationPath, Environment.MachineName + ResourceStringDecoder.ResolveString(-1705439729));
        if (!Directory.Exists(settings.DestinationPath))
        {
          Directory.CreateDirectory(settings.DestinationPath);
        }
        // Connections are dropped here; PrepareFolder reopens the share after the image backup.
        Session.NetworkManager.DropAllNetworkConnections();
      }
    }

    private void OpenNetworkConnection(string path, string userName, string encryptedPassword)
    {
      if (Path.IsUnc(path))
      {
        // With a user name, a credential connection is registered using the decrypted password.
        // Without one, an existing registered connection or a new guest connection is used.
        if (!string.IsNullOrWhiteSpace(userName))
        {
          Session.NetworkManager.AddConnection(new NetworkConnection(path, new NetworkCredential(userName, StringEncryption.Decrypt(encryptedPassword))));
        }

        var conn = Session.NetworkManager.GetNetConnection(path) ?? Session.NetworkManager.NewGuestNetConnection(path);
        Session.NetworkManager.OpenNetConnection(conn);
      }
    }

    private void ApplyReplicatePolicy(ParagonStorageUnit storageUnit)
    {
      var policy = new ImageStreamReplicatePolicy();
      policy.Apply(Session, Session.Bus, Session.ProtectRepository, new List<ParagonStorageUnit> { storageUnit });
    }

    private bool DeleteExpiredBlocks(ParagonStorageUnit storageUnit, bool reportErrors)
    {
      // The result is whatever the Finish handler last recorded by the time Delete returns; if it
      // has not fired, the result stays false. The method also returns false when there are no
      // marker units, no matching machine, or no matched blocks.
      bool isSuccess = false;

      var retentionSpecifiedUnits = storageUnit.Children(false, ResourceStringDecoder.ResolveString(-1705439728));
      if (!EmptyChecks.HasElements(retentionSpecifiedUnits))
      {
        // There are not blocks to delete
        return false;
      }

      // Перед удалением блоков обновить информацию о версионности бэкапов
      RecoveryService.TryRefresh(Session.Account, TimeSpan.FromSeconds(10), 3);

      // The machine entry is matched by case-insensitive name.
      var machineDataUnit = new RecoveryStore().GetSystems(true, null).FirstOrDefault(unit => unit.Name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
      if (machineDataUnit == null)
      {
        return false;
      }

      var blocksToDelete = GetBlocksToDelete(retentionSpecifiedUnits, machineDataUnit);
      if (!EmptyChecks.HasElements(blocksToDelete))
      {
        // There are no blocks to delete (catalog is not up-to-date or block aging is not reached yet)
        return false;
      }

      // Holds the latest error message so it can be raised as a warning after Delete when
      // reportErrors is set.
      string error = string.Empty;
      var processor = new DeleteProcessor(Environment.MachineName, blocksToDelete, new ProtectRepository(DB.ProtectSync()));
      processor.Finish += (o, args) =>
      {
        if (args.ErrorMessage != null)
        {
          isSuccess = false;
          error = args.ErrorMessage;
          return;
        }

        isSuccess = true;
        error = string.Empty;
      };
      processor.Delete();

      if (reportErrors && !string.IsNullOrEmpty(error))
      {
        Session.Bus.Event<Warn>().Raise(error);
      }

      return isSuccess;
    }

    private DataUnit[] GetBlocksToDelete(DataUnit[] units, DataUnit machineDataUnit)
    {
      // ToArray runs the whole deferred query inside the using block, so the reader is still open
      // for every ReadData call. Markers without fingerprint data, or whose block is not found,
      // are skipped.
      using (var reader = Session.ProtectRepository.OpenFingerprintReader())
      {
        return units.Select(unit => reader.ReadData(unit))
          .Where(data => data != null)
          .Select(data => FindBlock(machineDataUnit, data))
          .Where(block => block != null)
          .ToArray();
      }
    }

    private DataUnit FindBlock(DataUnit machineDataUnit, RetentionPolicyFingerprintData fingerprint)
    {
      if (machineDataUnit == null)
      {
        return null;
      }

      // Builds a lookup path from a resolved format string, the machine name and the fingerprint's
      // path.
      var nativeImagePath = string.Format(ResourceStringDecoder.ResolveString(-1705438174), Environment.MachineName, fingerprint.Path);

      var result = machineDataUnit.FindRelativelyToMe(nativeImagePath);
      // A fallback is tried only when the lookup failed and the path starts with the resolved
      // prefix; otherwise the result, possibly null, is returned.
      if (result != null || !fingerprint.Path.StartsWith(ResourceStringDecoder.ResolveString(-1705439770)))
      {
        return result;
      }

      var mappedPath = Session.NetworkManager.GetMappedPathFromUnc(fingerprint.Path);
      // With no mapped path, or one identical to the original, there is nothing else to try.
      if (string.IsNullOrEmpty(mappedPath) || mappedPath == fingerprint.Path)
      {
        return null;
      }

      var nativeImagePathLocal = string.Format(ResourceStringDecoder.ResolveString(-1705438174), Environment.MachineName, mappedPath);

      return machineDataUnit.FindRelativelyToMe(nativeImagePathLocal);
    }

    private void CreateCompletedMarker(ParagonStorageUnit storageUnit)
    {
      // Создаем файл подтверждающий завершения бэкапа
      var lastFolderPath = storageManager.GetLastFolderPath(storageUnit);
      char directorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
      // Trailing separators are trimmed and exactly one is appended, so "D:\img\" and "D:\img"
      // yield the same marker path.
      var completed = new FileInfo(lastFolderPath.TrimEnd(directorySeparatorChar) + directorySeparatorChar + ResourceStringDecoder.ResolveString(-1705439728));
      if (!completed.Exists)
      {
        // Create returns an open stream, which is disposed at once to release the handle; an
        // existing marker is left as it is.
        completed.Create().Dispose();
      }
    }
  }
}

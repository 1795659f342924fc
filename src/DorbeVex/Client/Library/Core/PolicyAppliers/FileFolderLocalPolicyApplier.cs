/*
 * Announces files that have gone unchanged too long under the account's retention setting. It
 * takes the backup-set roots and the Advanced Folder paths, then keeps the fingerprinted paths
 * older than the cutoff that lie under a root and outside every Advanced Folder. The kept paths go
 * through PolicyNotifications.Notify, and each notice it yields is raised on the session bus.
 */
using System;
using System.Linq;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.FileFolderPolicy;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Repositories;
using SOS.Client.Core;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.PolicyAppliers
{
    /// <summary>
    /// The account's own retention rule for files and folders: files unchanged for longer than
    /// the account keeps them are announced for removal.
    /// </summary>
    public static class FileFolderLocalPolicyApplier
    {
        public static void ApplyPolicy(IBackupSession session, IImageStreamRepository imageStreamRepository, IBackupsetRepository backupsetRepository, ICache cache, ICancelation cancelation)
        {
            var settings = session.Account.Settings;
            if (!settings.FileFolderRemoveUnchangedEnabled || settings.RemoveUnchangedFilesAfterDays == null)
                return;
            var days = settings.RemoveUnchangedFilesAfterDays.Value;
            Fileset fileset;
            var roots = backupsetRepository.LoadUnits(session.Account.Login, BackupOption.Files, out fileset).Select(u => u.Path()).ToList();
            var advancedFolders = imageStreamRepository.Load(session.Account, session.ImageStreamSettings, null).Select(u => u.Path()).ToList();
            // With 30 days the cutoff is the current UTC time minus 30 days. A path is kept when
            // IsAtOrUnder holds for some root and for no Advanced Folder path.
            var unchanged = DB.ProtectSync().ExecuteReader("SELECT path FROM fingerprints WHERE modified < ?", DateTime.UtcNow.AddDays(-days))
                .Select(r => r.As<string>("path"))
                .Where(p => roots.Any(r => PathUtils.IsAtOrUnder(p, r)) && !advancedFolders.Any(r => PathUtils.IsAtOrUnder(p, r)))
                .ToList();
            foreach (var notice in PolicyNotifications.Notify(PolicyNotifications.RemoveUnchanged, unchanged))
            {
                // The check runs before each raise, so a cancel leaves the notices already raised
                // in place and raises none of the rest.
                if (cancelation.IsCanceled())
                    return;
                session.Bus.Event<FileToRemoveByRetentionPolicy>().Raise(notice.Key, days, notice.Value, RetentionPolicyType.RemoveUnchanged);
            }
        }
    }
}

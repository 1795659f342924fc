using System;
using System.IO;
using System.Linq;
using DorbeVex.Common;
using SOS.Client.Core.Domain;
using Paragon.Imaging;

namespace DorbeVex.Client.Library.Core.Paragon
{
    /// <summary>
    /// Runs the imaging engine for the bare-metal backups of a session and keeps their folders.
    /// </summary>
    public class ParagonStorageManager
    {
        private readonly IBackupSession session;

        public ParagonStorageManager(IBackupSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Images the source volumes into a new backup folder of the storage.
        /// </summary>
        public void RunBackup(ParagonStorageUnit storage)
        {
            session.Bus.Event<ParagonBackupProgressEvent>().Raise(new ParagonBackupProgress());
            new ImagingEngine(ApplicationSettings.BareMetalVolumesFolder).Backup(storage.Settings.SourceVolumes, storage.Path());
            session.Bus.Event<ParagonBackupProgressEvent>().Raise(new ParagonBackupProgress { Progress = 100, IsCompleted = true });
        }

        /// <summary>
        /// Deletes the backups older than that many days; the latest one is always kept.
        /// </summary>
        public void RunRetention(ParagonStorageUnit storage, int days)
        {
            var backups = ImagingEngine.Backups(storage.Path());
            foreach (var backup in backups.Take(backups.Count - 1).Where(b => Directory.GetLastWriteTime(b) < DateTime.Now.AddDays(-days)))
                Directory.Delete(backup, true);
        }

        /// <summary>
        /// The folder of the latest backup.
        /// </summary>
        public string GetLastFolderPath(ParagonStorageUnit storage)
        {
            return ImagingEngine.Backups(storage.Path()).LastOrDefault();
        }
    }

    public interface IParagonVersionManager
    {
        bool IsNeededVersionInstalled();

        void InstallNeededVersion();
    }

    /// <summary>
    /// The version of the imaging engine the agent works with.
    /// </summary>
    public class ParagonVersionManager : IParagonVersionManager
    {
        public static readonly Version NeededVersion = new Version(17, 1);

        public bool IsNeededVersionInstalled()
        {
            return ImagingEngine.InstalledVersion >= NeededVersion;
        }

        public void InstallNeededVersion()
        {
            ImagingEngine.Install(NeededVersion);
        }
    }
}

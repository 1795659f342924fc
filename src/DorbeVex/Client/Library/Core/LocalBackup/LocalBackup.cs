using System.Collections.Generic;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.LocalBackup
{
    /// <summary>
    /// Local backup: copies of the backed-up files kept on this machine besides the cloud.
    /// </summary>
    public interface ILocalBackupManager
    {
        ILocalBackupUploader CreateLocalBackupUploader(IBackupSession session);
    }

    public interface ILocalBackupUploader
    {
        /// <summary>
        /// Copies the files; with onlyIfMissing, only those whose copy is missing or differs.
        /// </summary>
        void Protect(IEnumerable<DataUnit> units, bool onlyIfMissing);

        void Complete();

        /// <summary>
        /// The files that were locked and could not be copied.
        /// </summary>
        IEnumerable<DataUnit> GetLockedDataUnits();
    }

    /// <summary>
    /// A server that keeps local backups.
    /// </summary>
    public interface ILocalBackupServer
    {
    }
}

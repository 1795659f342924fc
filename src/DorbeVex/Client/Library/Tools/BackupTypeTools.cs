using DorbeVex.SAgent.Contracts;
using SOS.Contracts.CentralManagement.DataContracts;

namespace DorbeVex.Client.Library.Tools
{
    public static class BackupTypeTools
    {
        /// <summary>
        /// File backups send what changed; database runs are incremental or differential when their
        /// flags say so, else full.
        /// </summary>
        public static EventBackupType ToEventBackupType(this BackupType type)
        {
            if (type.HasAny(BackupType.VssDifferential))
                return EventBackupType.Differential;
            if (type.HasAny(BackupType.Incremental | BackupType.VssIncremental) || type.FinalBackupType() == BackupType.FileAndFolder)
                return EventBackupType.Incremental;
            return EventBackupType.Full;
        }
    }
}

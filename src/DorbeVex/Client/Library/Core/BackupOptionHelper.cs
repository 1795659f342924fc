using DorbeVex.SAgent.Contracts;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core
{
    public static class BackupOptionHelper
    {
        /// <summary>
        /// What a run of that type backs up; none for kinds the agent does not back up.
        /// </summary>
        public static BackupOption From(BackupType type)
        {
            switch (type.FinalBackupType())
            {
                case BackupType.FileAndFolder:
                    return BackupOption.Files;
                case BackupType.Exchange:
                    return BackupOption.Exchange;
                case BackupType.SqlServer:
                case BackupType.Database:
                    return BackupOption.Sql;
                case BackupType.BareMetal:
                    return BackupOption.BareMetal;
                case BackupType.ImageStream:
                    return BackupOption.ImageStream | BackupOption.ContainerImage | BackupOption.AdvancedFolder;
                default:
                    return 0;
            }
        }
    }

    /// <summary>
    /// A locked file of an Advanced Folder backup, which takes no shadow copies.
    /// </summary>
    public class LockedFileBackupNotSupportedException : System.Exception
    {
        public LockedFileBackupNotSupportedException(string message)
            : base(message)
        {
        }
    }
}

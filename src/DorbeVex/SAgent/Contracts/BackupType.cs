using System;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// What a run backs up (one kind) and how it was started (any of the start flags). The VSS
    /// and stream flags tell the server what the uploaded data is; plain file data carries none.
    /// </summary>
    [Flags]
    public enum BackupType
    {
        None = 0,
        Unknown = 0,
        FileAndFolder = 0x1,
        Exchange = 0x2,
        SqlServer = 0x4,
        BareMetal = 0x8,
        ImageStream = 0x10,
        Database = 0x20,
        Hyperv = 0x40,
        DiskImage = 0x80,
        SystemState = 0x100,
        VMware = 0x200,
        Incremental = 0x400,
        Scheduled = 0x1000,
        Manual = 0x2000,
        AutoBackup = 0x4000,
        ControlPanel = 0x8000,
        StreamBackup = 0x10000,
        WebForceBaseline = 0x20000,
        VssBaseline = 0x40000,
        VssIncremental = 0x80000,
        VssDifferential = 0x100000,
        VssFull = 0x200000
    }

    public static class BackupTypeHelper
    {
        private const BackupType Kinds = BackupType.FileAndFolder | BackupType.Exchange | BackupType.SqlServer | BackupType.BareMetal
            | BackupType.ImageStream | BackupType.Database | BackupType.Hyperv | BackupType.DiskImage | BackupType.SystemState | BackupType.VMware;

        public static bool HasAny(this BackupType type, BackupType flags)
        {
            return (type & flags) != 0;
        }

        public static bool HasAll(this BackupType type, BackupType flags)
        {
            return (type & flags) == flags;
        }

        /// <summary>
        /// The kind of backup, without the start and transfer flags; a request that names no kind
        /// is a files and folders backup.
        /// </summary>
        public static BackupType FinalBackupType(this BackupType type)
        {
            var kind = type & Kinds;
            return kind == 0 ? BackupType.FileAndFolder : kind;
        }
    }

    public static class OpenBackupTypes
    {
        /// <summary>
        /// The runs that count modified files before they are protected.
        /// </summary>
        public const BackupType CommonRunning = BackupType.FileAndFolder | BackupType.Exchange;
    }
}

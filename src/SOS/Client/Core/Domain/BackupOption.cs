/*
 * Each BackupOption value is a distinct bit, so options combine with |.
 */
using System;

namespace SOS.Client.Core.Domain
{
    /// <summary>
    /// What a backup set holds and how its files are handled.
    /// </summary>
    [Flags]
    public enum BackupOption
    {
        Files = 0x1,
        Exchange = 0x2,
        Sql = 0x4,
        BareMetal = 0x8,
        ImageStream = 0x10,
        AdvancedFolder = 0x20,
        ContainerImage = 0x40,
        BackupWindowsSystemState = 0x80,
        ScanForProtection = 0x100,
        ReUpload = 0x200,
        BackupNotIf = 0x400,
        RetainOriginal = 0x800,
        DoNotSendFileToRdss = 0x1000
    }

    public static class BackupOptionExtensions
    {
        /// <summary>
        /// True only when every bit of flags is set: (Files | Sql).Has(Files) is true,
        /// Files.Has(Files | Sql) is false, and Has with 0 is always true.
        /// </summary>
        public static bool Has(this BackupOption option, BackupOption flags)
        {
            return (option & flags) == flags;
        }
    }
}

/*
 * Converts a flag-style contracts backup type into a single RDSS backup type, testing the flags in
 * a fixed order so that the first fully set flag decides the result.
 */
using System;
using SOS.Contracts.BackupServer.RDSS;

namespace DorbeVex.SAgent
{
    public static class BackupTypeExtensions
    {
        /// <summary>
        /// The order of the checks decides the result when several flags are set. For example, a
        /// value carrying both StreamBackup and VssFull returns StreamBackup. WebForceBaseline and
        /// VssBaseline both map to ForceBaseline.
        /// </summary>
        public static BackupType ToRDSSBackupType(this Contracts.BackupType backupType)
        {
            if ((backupType & Contracts.BackupType.StreamBackup) == Contracts.BackupType.StreamBackup)
                return BackupType.StreamBackup;

            if ((backupType & Contracts.BackupType.WebForceBaseline) == Contracts.BackupType.WebForceBaseline)
                return BackupType.ForceBaseline;

            if ((backupType & Contracts.BackupType.VssBaseline) == Contracts.BackupType.VssBaseline)
                return BackupType.ForceBaseline;

            if ((backupType & Contracts.BackupType.VssIncremental) == Contracts.BackupType.VssIncremental)
                return BackupType.Incremental;

            if ((backupType & Contracts.BackupType.VssDifferential) == Contracts.BackupType.VssDifferential)
                return BackupType.Differential;

            if ((backupType & Contracts.BackupType.VssFull) == Contracts.BackupType.VssFull)
                return BackupType.Baseline;

            if ((backupType & Contracts.BackupType.Unknown) == Contracts.BackupType.Unknown)
                return BackupType.ProValue;

            // Reached only when none of the tested flags is fully present in the value.
            throw new ArgumentException("Invalid backup type");
        }
    }
}

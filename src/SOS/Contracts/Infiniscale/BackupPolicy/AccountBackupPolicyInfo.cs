using System;
using System.Collections.Generic;

namespace SOS.Contracts.Infiniscale.BackupPolicy
{
    /// <summary>
    /// The backup an administrator set for an account: what it backs up, when, and as which
    /// Windows account.
    /// </summary>
    public class AccountBackupPolicyInfo
    {
        public List<string> Folders { get; set; }

        public List<string> Exclusions { get; set; }

        /// <summary>
        /// The user's documents, desktop, pictures and the like are backed up too.
        /// </summary>
        public bool BackupPersonalFolders { get; set; }

        /// <summary>
        /// The personal folders are found under the system account, from the user kept for it.
        /// </summary>
        public bool UseSystemAccountForScanningUserPersonalFolders { get; set; }

        /// <summary>
        /// The first run of the scheduled backup; none for no schedule.
        /// </summary>
        public DateTime? ScheduleStartTime { get; set; }

        /// <summary>
        /// The days the backup runs on at the time of ScheduleStartTime; every day when empty.
        /// </summary>
        public DayOfWeek[] ScheduleDays { get; set; }

        public string RunAsUsername { get; set; }

        public string RunAsPassword { get; set; }
    }
}

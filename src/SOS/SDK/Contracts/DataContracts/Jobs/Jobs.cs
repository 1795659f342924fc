using System;
using System.Runtime.Serialization;
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts.Jobs
{
    // Mono's duplex channels leave out the callback contract's service known types, so the
    // sessions a callback carries are known here too.
    [KnownType(typeof(RefreshRecoveryInfoJobSessionContract)), KnownType(typeof(Recovery.RecoveryJobSessionContract))]
    [KnownType(typeof(ScanNtfs.ScanNtfsVolumeJobSessionContract)), KnownType(typeof(Backup.OnlineBackupJobSessionContract))]
    public class JobSessionContract
    {
        public string JobId { get; set; }

        public string AccountLogin { get; set; }

        public SessionStateContract State { get; set; }

        public string ErrorMessage { get; set; }

        public float ProgressPercentage { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime StartedUtc { get; set; }

        public DateTime CompletedUtc { get; set; }
    }

    public class JobEventsContract : JobSessionContract
    {
        public JobEventContract[] Events { get; set; }
    }

    public class JobEventContract
    {
        public DateTime EventTime { get; set; }

        public string Message { get; set; }

        public MessageTypeContract MessageType { get; set; }
    }

    public class RefreshRecoveryInfoJobSessionContract : JobSessionContract
    {
        public long RefreshedCount { get; set; }
    }
}

namespace SOS.SDK.Contracts.DataContracts.Jobs.Recovery
{
    public class RecoveryJobSessionContract : JobSessionContract
    {
        public RecoveryProgressContract Progress { get; set; }
    }

    public class RecoveryProgressContract
    {
        public CountAndSizeContract Completed { get; set; }

        public CountAndSizeContract Failed { get; set; }

        public CountAndSizeContract InProgress { get; set; }

        public CountAndSizeContract Total { get; set; }

        public FileStateContract[] FileStates { get; set; }
    }
}

namespace SOS.SDK.Contracts.DataContracts.Jobs.Backup
{
    public class BackupJobSessionContract : JobSessionContract
    {
        public BackupStatesContract BackupState { get; set; }

        public BackupFaultReasonResultContract FaultReason { get; set; }
    }

    public class OnlineBackupJobSessionContract : BackupJobSessionContract
    {
        public OnlineBackupJobProgressContract Progress { get; set; }
    }

    public class BackupJobProgressContract
    {
        public CountAndSizeContract Total { get; set; }

        public CountAndSizeContract Failed { get; set; }

        public FileStateContract[] FileStates { get; set; }
    }

    public class OnlineBackupJobProgressContract : BackupJobProgressContract
    {
        public CountAndSizeContract Uploaded { get; set; }

        public CountAndSizeContract Unchanged { get; set; }

        public CountAndSizeContract BackupSet { get; set; }

        public CountAndSizeContract Modified { get; set; }

        public CountAndSizeContract FilesUnderRetentionPolicy { get; set; }
    }
}

namespace SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling
{
    /// <summary>
    /// The Windows account a scheduled backup runs as: a user with a password, or a principal
    /// name (a service account, say).
    /// </summary>
    public class BackupScheduleLogonInfoContract
    {
        public WindowsCredentialsContract BackupAs { get; set; }

        public string PrincipalName { get; set; }
    }

    public class WindowsCredentialsContract
    {
        public string DomainAndLogin { get; set; }

        public string Password { get; set; }
    }

    public enum TaskFrequencyContract
    {
        Once,
        Daily,
        Weekly
    }

    /// <summary>
    /// When a scheduled backup runs: once at the start time, or every day or on the given days of
    /// the week at its time of day.
    /// </summary>
    public class TaskTimeContract
    {
        public DateTime StartTime { get; set; }

        public TaskFrequencyContract Frequency { get; set; }

        public DayOfWeek[] DaysOfWeek { get; set; }
    }
}

namespace SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs
{
    public class ScanNtfsVolumeJobSessionContract : JobSessionContract
    {
        public NtfsFolderContract[] Folders { get; set; }
    }

    public class NtfsFolderContract
    {
        public string FolderPath { get; set; }

        public string[] FileNames { get; set; }
    }
}

/*
 * Request messages of the SDK service, one class per operation. Most derive from AuthorizedRequest
 * and carry the IdentityContract that SignIn returned. The sign-in, token-update, log-level and
 * single-session requests carry none. Requests that start jobs share RunJobRequest, and the
 * schedule requests reuse one shape per kind of backup.
 */
using System;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling;

namespace SOS.SDK.Contracts.DataContracts.Requests
{
    /// <summary>
    /// A request of a signed-in session.
    /// </summary>
    public class AuthorizedRequest
    {
        public IdentityContract Identity { get; set; }
    }

    /// <summary>
    /// Abstract and empty: it only groups the requests that start a job.
    /// </summary>
    public abstract class RunJobRequest : AuthorizedRequest
    {
    }

    public class RunRecoveryJobRequest : RunJobRequest
    {
        /// <summary>
        /// The backup files and folders to restore, in the shape GetRecoveryItems lists them.
        /// </summary>
        public RecoveryItemContract[] Items { get; set; }

        public string RestoreDestination { get; set; }

        public bool IncludePath { get; set; }

        public string PassPhrase { get; set; }

        public ConflictResolutionContract ConflictResolution { get; set; }
    }

    public class RunRefreshRecoveryInfoJobRequest : RunJobRequest
    {
    }

    public class ScanNtfsVolumeJobRequest : RunJobRequest
    {
        public string VolumeName { get; set; }

        public string[] Inclusions { get; set; }

        public string WindowsUser { get; set; }

        public string CallingProcessName { get; set; }
    }

    /// <summary>
    /// Not an AuthorizedRequest, since it is how a client obtains the identity the others carry.
    /// </summary>
    public class SignInRequest
    {
        public CredentialsContract Credentials { get; set; }
    }

    public class SignOutRequest : AuthorizedRequest
    {
    }

    public class SubscribeCallbackRequest : AuthorizedRequest
    {
    }

    public class UnsubscribeCallbackRequest : AuthorizedRequest
    {
    }

    public class GetUserSettingsRequest : AuthorizedRequest
    {
    }

    public class GetJobSessionsRequest : AuthorizedRequest
    {
    }

    public class GetAccountInfoRequest : AuthorizedRequest
    {
        public bool Refresh { get; set; }
    }

    public class GetRecoveryItemsRequest : AuthorizedRequest
    {
        /// <summary>
        /// The folder to list; empty for the top of the backup.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// A name pattern with * and ?; empty lists everything.
        /// </summary>
        public string Filter { get; set; }
    }

    /// <summary>
    /// The JobId taken from a JobSessionContract the service returned.
    /// </summary>
    public class CancelJobRequest : AuthorizedRequest
    {
        public string JobId { get; set; }
    }

    /// <summary>
    /// Carries neither an identity nor any fields; its operation declares no faults.
    /// </summary>
    public class GetJobSessionRequest
    {
    }

    public class SetLogLevelRequest
    {
    }

    public class GetLogLevelRequest
    {
    }

    public class RunOnlineBackupJobRequest : AuthorizedRequest
    {
        public DateTime EndTime { get; set; }

        public bool IgnorePolicy { get; set; }

        public string WindowsUser { get; set; }

        public string CallingProcessName { get; set; }
    }

    public class SetOnlineBackupSettingsRequest : AuthorizedRequest
    {
        public OnlineBackupSettingsContract Settings { get; set; }
    }

    public class GetOnlineBackupSettingsRequest : AuthorizedRequest
    {
    }

    public class RemoveOnlineBackupSettingsRequest : AuthorizedRequest
    {
    }

    public class CancelOnlineBackupRequest : AuthorizedRequest
    {
    }

    public class PauseOnlineBackupRequest : AuthorizedRequest
    {
    }

    public class ResumeOnlineBackupRequest : AuthorizedRequest
    {
    }

    /// <summary>
    /// Names the account by its login rather than by a session identity.
    /// </summary>
    public class UpdateServerAuthTokenRequest
    {
        public string AccountLogin { get; set; }

        public string NewServerAuthToken { get; set; }
    }

    /// <summary>
    /// One run time for one schedule, plus the Windows account the backup runs as.
    /// </summary>
    public class SetOnlineBackupScheduleRequest : AuthorizedRequest
    {
        public TaskTimeContract TaskTime { get; set; }

        public BackupScheduleLogonInfoContract BackupScheduleLogonInfo { get; set; }
    }

    /// <summary>
    /// Adds a folder id to the online backup schedule shape.
    /// </summary>
    public class SetImageStreamBackupScheduleRequest : SetOnlineBackupScheduleRequest
    {
        public int FolderId { get; set; }
    }

    /// <summary>
    /// Two schedules, full and incremental, that share one logon.
    /// </summary>
    public class SetExchangeBackupScheduleRequest : AuthorizedRequest
    {
        public TaskTimeContract FullTaskTime { get; set; }

        public TaskTimeContract IncrementalTaskTime { get; set; }

        public BackupScheduleLogonInfoContract BackupScheduleLogonInfo { get; set; }
    }

    /// <summary>
    /// Has the same fields as the Exchange request; its own type gives its operation a distinct
    /// message.
    /// </summary>
    public class SetMSSqlBackupScheduleRequest : SetExchangeBackupScheduleRequest
    {
    }

    public class SetBaremetalBackupScheduleRequest : SetExchangeBackupScheduleRequest
    {
    }
}

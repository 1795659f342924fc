/*
 * Reply messages of the SDK service, one per operation. The empty ones only confirm that a call
 * ended without a fault. SignInResponse supplies the identity that later requests carry, and the
 * settings replies can flag a warning alongside success.
 */
using SOS.SDK.Contracts.DataContracts.Jobs;

namespace SOS.SDK.Contracts.DataContracts.Responses
{
    public class SignInResponse
    {
        public IdentityContract Identity { get; set; }

        public string ServerAuthToken { get; set; }
    }

    public class SignOutResponse
    {
    }

    public class GetAccountInfoResponse
    {
        public AccountInfoContract AccountInfo { get; set; }
    }

    public class GetUserSettingsResponse
    {
        public UserSettingsContract UserSettings { get; set; }
    }

    public class SubscribeCallbackResponse
    {
    }

    public class UnsubscribeCallbackResponse
    {
    }

    public class CancelJobResponse
    {
    }

    public class GetJobSessionResponse
    {
    }

    public class GetJobSessionsResponse
    {
        /// <summary>
        /// Subclass sessions arrive as their own types, because the service contract lists them as
        /// known types.
        /// </summary>
        public JobSessionContract[] JobSessions { get; set; }
    }

    public class GetRecoveryItemsResponse
    {
        public RecoveryItemContract[] Items { get; set; }
    }

    public class SetLogLevelResponse
    {
    }

    public class GetLogLevelResponse
    {
    }

    public class SetOnlineBackupSettingsResponse
    {
        /// <summary>
        /// When IsWarning is true, WarningDetails carries the text of the warning.
        /// </summary>
        public bool IsWarning { get; set; }

        public string WarningDetails { get; set; }
    }

    public class GetOnlineBackupSettingsResponse
    {
        public OnlineBackupSettingsContract Settings { get; set; }
    }

    public class RemoveOnlineBackupSettingsResponse
    {
        public bool IsWarning { get; set; }

        public string WarningDetails { get; set; }
    }

    public class CancelOnlineBackupResponse
    {
    }

    public class PauseOnlineBackupResponse
    {
    }

    public class ResumeOnlineBackupResponse
    {
    }
}

/*
 * The duplex WCF contract of the SDK service. A client calls SignIn to get an identity, then
 * passes it in each later request. Job starts, progress, events, completion and token expiry
 * arrive on the INorvolorSdkCallback the client supplies. SessionMode.Required makes the binding
 * keep a session, which that callback channel needs. Each operation declares the typed faults it
 * may raise, so the client can catch FaultException<NotSignedIn> and the like apart from other
 * failures.
 */
using System.ServiceModel;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Contracts.Faults;

namespace SOS.SDK.Contracts
{
    /// <summary>
    /// The SDK service: a client signs in, reads its account, sets the backup selection and
    /// schedules, and runs jobs whose progress comes back on its callback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(INorvolorSdkCallback), SessionMode = SessionMode.Required)]
    [ServiceKnownType(typeof(RecoveryJobSessionContract))]
    [ServiceKnownType(typeof(RefreshRecoveryInfoJobSessionContract))]
    [ServiceKnownType(typeof(ScanNtfsVolumeJobSessionContract))]
    [ServiceKnownType(typeof(OnlineBackupJobSessionContract))]
    public interface INorvolorSdk
    {
        /// <summary>
        /// Three typed faults: a wrong login or password, an inactive account, or another failure
        /// that carries a message.
        /// </summary>
        [OperationContract, FaultContract(typeof(InvalidUsernameOrPassword)), FaultContract(typeof(AccountNotActive)), FaultContract(typeof(MethodCallFailed))]
        SignInResponse SignIn(SignInRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        SignOutResponse SignOut(SignOutRequest request);

        /// <summary>
        /// Besides NotSignedIn, this can fault with ServerAuthTokenExpiredContract, the same type
        /// the callback's ServerAuthTokenExpired delivers.
        /// </summary>
        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(ServerAuthTokenExpiredContract))]
        GetAccountInfoResponse GetAccountInfo(GetAccountInfoRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        GetUserSettingsResponse GetUserSettings(GetUserSettingsRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        SubscribeCallbackResponse SubscribeCallback(SubscribeCallbackRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        UnsubscribeCallbackResponse UnsubscribeCallback(UnsubscribeCallbackRequest request);

        /// <summary>
        /// Returns the new session typed as the recovery subclass; its later updates come through
        /// the callback.
        /// </summary>
        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(SDKIsStopped))]
        RecoveryJobSessionContract RunRecoveryJob(RunRecoveryJobRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(SDKIsStopped))]
        RefreshRecoveryInfoJobSessionContract RunRefreshRecoveryInfoJob(RunRefreshRecoveryInfoJobRequest request);

        /// <summary>
        /// Stops the job whose JobId the request names.
        /// </summary>
        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(SDKIsStopped))]
        CancelJobResponse CancelJob(CancelJobRequest request);

        /// <summary>
        /// Declares no fault, so any failure reaches the client as an untyped FaultException or a
        /// communication error.
        /// </summary>
        [OperationContract]
        GetJobSessionResponse GetJobSession(GetJobSessionRequest request);

        /// <summary>
        /// The array can hold any of the four session subclasses, which the known types above let
        /// the serializer send.
        /// </summary>
        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(SDKIsStopped))]
        GetJobSessionsResponse GetJobSessions(GetJobSessionsRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        GetRecoveryItemsResponse GetRecoveryItems(GetRecoveryItemsRequest request);

        [OperationContract]
        SetLogLevelResponse SetLogLevel(SetLogLevelRequest request);

        [OperationContract]
        GetLogLevelResponse GetLogLevel(GetLogLevelRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        SetOnlineBackupSettingsResponse SetOnlineBackupSettings(SetOnlineBackupSettingsRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        GetOnlineBackupSettingsResponse GetOnlineBackupSettings(GetOnlineBackupSettingsRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        RemoveOnlineBackupSettingsResponse RemoveOnlineBackupSettings(RemoveOnlineBackupSettingsRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        OnlineBackupJobSessionContract RunOnlineBackupJob(RunOnlineBackupJobRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        CancelOnlineBackupResponse CancelOnlineBackup(CancelOnlineBackupRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        PauseOnlineBackupResponse PauseOnlineBackup(PauseOnlineBackupRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn))]
        ResumeOnlineBackupResponse ResumeOnlineBackup(ResumeOnlineBackupRequest request);

        /// <summary>
        /// Not one-way, so the caller still waits for the reply even though nothing is returned.
        /// </summary>
        [OperationContract]
        void UpdateServerAuthToken(UpdateServerAuthTokenRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(SDKIsStopped))]
        ScanNtfsVolumeJobSessionContract ScanNtfsVolume(ScanNtfsVolumeJobRequest request);

        /// <summary>
        /// The schedule calls return nothing; a rejected request comes back as InvalidContractData
        /// with its message.
        /// </summary>
        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(InvalidContractData))]
        void SetOnlineBackupSchedule(SetOnlineBackupScheduleRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(InvalidContractData))]
        void SetExchangeBackupSchedule(SetExchangeBackupScheduleRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(InvalidContractData))]
        void SetMSSqlBackupSchedule(SetMSSqlBackupScheduleRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(InvalidContractData))]
        void SetImageStreamBackupSchedule(SetImageStreamBackupScheduleRequest request);

        [OperationContract, FaultContract(typeof(NotSignedIn)), FaultContract(typeof(InvalidContractData))]
        void SetBaremetalBackupSchedule(SetBaremetalBackupScheduleRequest request);
    }

    /// <summary>
    /// The callback is a contract of its own, so it lists the session subclasses again for its
    /// parameters.
    /// </summary>
    [ServiceKnownType(typeof(RecoveryJobSessionContract))]
    [ServiceKnownType(typeof(RefreshRecoveryInfoJobSessionContract))]
    [ServiceKnownType(typeof(ScanNtfsVolumeJobSessionContract))]
    [ServiceKnownType(typeof(OnlineBackupJobSessionContract))]
    public interface INorvolorSdkCallback
    {
        /// <summary>
        /// One-way: the service does not wait for the client to handle the call, and the client can
        /// return neither a result nor a fault.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void JobStarted(JobSessionContract session);

        [OperationContract(IsOneWay = true)]
        void JobProgress(JobSessionContract session);

        [OperationContract(IsOneWay = true)]
        void JobEvents(JobEventsContract events);

        [OperationContract(IsOneWay = true)]
        void JobCompleted(JobSessionContract session);

        /// <summary>
        /// Carries only the account login; UpdateServerAuthToken takes that same login with the new
        /// token.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ServerAuthTokenExpired(ServerAuthTokenExpiredContract contract);
    }
}

/*
 * Exposes the SDK contract as a WCF duplex service on the agent. Almost every operation resolves
 * the caller's account from the request identity through the auth provider, then hands work to the
 * job runner, repositories, the Windows task scheduler or the backup agent proxy. Clients register
 * a callback channel with SubscribeCallback and remove it with UnsubscribeCallback or SignOut. The
 * event-aggregator handler at the end pushes server-token-expiry notices through those
 * registrations. One instance serves every client concurrently, so all calls share the four
 * injected collaborators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading.Tasks;
using Caliburn.Micro;
using JetBrains.Annotations;
using Prm.Common.Extensions;
using SOS.Client.Core.Web;
using SOS.SharedContext.Logging;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.Impersonation;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Client.Library.Tools;
using DorbeVex.Client.Library.Tools.SDK;
using DorbeVex.Common;
using DorbeVex.Common.Scheduler;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Jobs;
using Common;
using Common.DataTypes;
using NetShare = DorbeVex.SAgent.Contracts.NetShare;

namespace DorbeVex.SAgent.SDK
{
    /// <summary>
    /// A single instance with multiple concurrency means calls from different clients run in
    /// parallel on this object. The class takes no locks itself, so any state shared between
    /// callers lives in the injected objects. MaxItemsInObjectGraph caps the size of serialized
    /// messages.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    [ErrorBehavior(typeof (ErrorHandler))]
    [DeliveryRequirements(RequireOrderedDelivery = true)]
    public class SDKServer : Logged, IHandle, INorvolorSdk, IHandle<WaitingForRenewServerAuthTokenEvent>, IDisposable
    {
        /// <summary>
        /// Queues recovery, refresh-recovery-info and NTFS scan jobs, and lists and cancels them
        /// per account.
        /// </summary>
        [NotNull] readonly IJobRunner _jobRunner;
        /// <summary>
        /// Turns a request identity into an account and handles sign-in, sign-out and server token
        /// renewal.
        /// </summary>
        [NotNull] readonly SdkAuthProvider _sdkAuthProvider;
        /// <summary>
        /// Holds the duplex callback channels registered by clients, together with their login and
        /// SDK token.
        /// </summary>
        [NotNull] readonly CallbackManager _callbackManager;
        /// <summary>
        /// Built here over the same callback manager and the agent event bus; this class uses it
        /// only to obtain the backup agent proxy.
        /// </summary>
        [NotNull] readonly BackupCallbackMonitor _jobEvents;

        public SDKServer(
            [NotNull] IJobRunner jobRunner,
            [NotNull] ICrossHostContext crossHostContext,
            [NotNull] CallbackManager callbackManager,
            [NotNull] SdkAuthProvider authProvider)
        {
            Guard.AgainstNull(jobRunner, "jobRunner");
            Guard.AgainstNull(crossHostContext, "crossHostContext");
            Guard.AgainstNull(callbackManager, "callbackManager");
            Guard.AgainstNull(authProvider, "supplier");
            _sdkAuthProvider = authProvider;
            _callbackManager = callbackManager;
            // The monitor shares the callback manager, so callbacks registered through
            // SubscribeCallback are the ones it can reach.
            _jobEvents = new BackupCallbackMonitor(_callbackManager, crossHostContext.AgentEventBus);
            _jobRunner = jobRunner;
            // Subscribing at construction is what routes WaitingForRenewServerAuthTokenEvent
            // messages to Handle below.
            Context.I.LogManager.EventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Needs no identity yet; the provider checks the credentials and returns the response
        /// unchanged.
        /// </summary>
        public SignInResponse SignIn(SignInRequest request)
        {
            return _sdkAuthProvider.SignIn(request.Credentials);
        }

        public SignOutResponse SignOut(SignOutRequest request)
        {
            // The callback is dropped first, while the identity is still signed in, and only then
            // is the session ended.
            _callbackManager.RemoveCurrentCallback(request.Identity);
            _sdkAuthProvider.SignOut(request.Identity);
            return new SignOutResponse();
        }

        public GetAccountInfoResponse GetAccountInfo(GetAccountInfoRequest request)
        {
            return _sdkAuthProvider.GetAccountInfo(request);
        }

        public GetUserSettingsResponse GetUserSettings(GetUserSettingsRequest request)
        {
            return _sdkAuthProvider.GetUserSettings(request);
        }

        public SubscribeCallbackResponse SubscribeCallback(SubscribeCallbackRequest request)
        {
            // The callback channel comes from the current WCF operation context, so it is the
            // duplex channel of the client making this call.
            var callback = OperationContext.Current.GetCallbackChannel<INorvolorSdkCallback>();
            // GetAccount runs while the holder is built, before AddCallback, so an identity that
            // fails to resolve registers nothing.
            _callbackManager.AddCallback(new CallbackHolder
            {
                Callback = callback,
                Login = _sdkAuthProvider.GetAccount(request.Identity).Login,
                Token = request.Identity.SdkToken
            });
            return new SubscribeCallbackResponse();
        }

        public UnsubscribeCallbackResponse UnsubscribeCallback(UnsubscribeCallbackRequest request)
        {
            _callbackManager.RemoveCurrentCallback(request.Identity);
            return new UnsubscribeCallbackResponse();
        }

        public RecoveryJobSessionContract RunRecoveryJob(RunRecoveryJobRequest request)
        {
            // The runner returns a general session object; a session of another type would throw
            // InvalidCastException at this cast.
            return (RecoveryJobSessionContract)_jobRunner.QueueJob(request);
        }

        public RefreshRecoveryInfoJobSessionContract RunRefreshRecoveryInfoJob(RunRefreshRecoveryInfoJobRequest request)
        {
            return (RefreshRecoveryInfoJobSessionContract) _jobRunner.QueueJob(request);
        }

        public CancelJobResponse CancelJob(CancelJobRequest request)
        {
            var account = GetAccount(request); // warning - see note at Cancel action; only a job of this account is cancelled
            // The cancel goes ahead only when the id is among this account's jobs. An unknown or
            // foreign job id is ignored and still gets an empty success response.
            if (_jobRunner.GetJobs(account).Any(e => e.JobId == request.JobId))
                _jobRunner.CancelJob(request.JobId);
            return new CancelJobResponse();
        }

        public GetJobSessionResponse GetJobSession(GetJobSessionRequest request)
        {
            return new GetJobSessionResponse();
        }

        public GetJobSessionsResponse GetJobSessions(GetJobSessionsRequest request)
        {
            // Same lookup as the GetAccount helper, written inline.
            var jobs = _jobRunner.GetJobs(_sdkAuthProvider.GetAccount(request.Identity));
            return new GetJobSessionsResponse {JobSessions = jobs};
        }

        public GetRecoveryItemsResponse GetRecoveryItems(GetRecoveryItemsRequest request)
        {
            // A new reader is built on each call and lists the items under the requested path that
            // match the filter for this account.
            var items = new Client.Library.Core.Recovery.RecoveryItemsReader().GetRecoveryItems(_sdkAuthProvider.GetAccount(request.Identity), request.Path, request.Filter);
            return new GetRecoveryItemsResponse {Items = items};
        }

        public SetLogLevelResponse SetLogLevel(SetLogLevelRequest request)
        {
            return new SetLogLevelResponse();
        }

        public GetLogLevelResponse GetLogLevel(GetLogLevelRequest request)
        {
            return new GetLogLevelResponse();
        }

        /// <summary>
        /// Replaces rather than merges: the existing file and folder backupset is removed first. If
        /// the removal reports a warning, the warning is returned and nothing new is written.
        /// Otherwise net shares and the protect lists are stored under the account login.
        /// </summary>
        public SetOnlineBackupSettingsResponse SetOnlineBackupSettings(SetOnlineBackupSettingsRequest request)
        {
            var result = new SetOnlineBackupSettingsResponse();

            var account = GetAccount(request);
            // Calls the public operation directly, reusing the caller's identity, so its
            // authentication check runs again.
            var removeSettingsResponse = RemoveOnlineBackupSettings(new RemoveOnlineBackupSettingsRequest {Identity = request.Identity});
            result.IsWarning = removeSettingsResponse.IsWarning;
            result.WarningDetails = removeSettingsResponse.WarningDetails;
            if (result.IsWarning)
            {
                return result;
            }

            var networkConnectionRepository = new NetworkConnectionRepository();
            // NetShares is optional; each share's Credentials must be non-null, or building the
            // NetworkCredential throws.
            if (request.Settings.NetShares != null)
            {
                foreach (var netShare in request.Settings.NetShares)
                {
                    var networkConnection = new NetworkConnection(
                        netShare.RemoteName,
                        new NetworkCredential(netShare.Credentials.Login, netShare.Credentials.Password),
                        string.Empty);
                    // Every share is stored under the account login with the Protect connection
                    // type, which GetOnlineBackupSettings reads back.
                    networkConnectionRepository.Save(networkConnection, account.Login, NetworkConnectionType.Protect);
                }
            }

            var protect = new ProtectManager();

            // ProtectFileset and its three lists are not null-checked, so a missing one throws
            // NullReferenceException. Paths are deduplicated case-insensitively and the first
            // spelling wins. For example, "C:\Data" then "c:\data" gives one entry, "C:\Data",
            // before sorting.
            request.Settings.ProtectFileset.IncludedDirs
                .GroupBy(e => e.DirectoryPath, StringComparer.InvariantCultureIgnoreCase)
                .Select(e => e.Key)
                .OrderBy(e => e)
                .ForEach(e => protect.AddProtectDir(e, false));

            request.Settings.ProtectFileset.IncludedFiles
                .GroupBy(e => e.FilePath, StringComparer.InvariantCultureIgnoreCase)
                .Select(e => e.Key)
                .OrderBy(e => e)
                .ForEach(e => protect.AddProtectFile(e, false));

            // Excludes are applied after all includes and are not sorted; only deduplication is
            // done.
            request.Settings.ProtectFileset.Excludes
                .GroupBy(e => e.ExcludePath, StringComparer.InvariantCultureIgnoreCase)
                .ForEach(e => protect.RemoveProtectItem(e.Key));

            // The protect manager is written only after all includes and excludes have been
            // applied.
            OnlineBackupRepository.Save(account.Login, protect, false);

            return result;
        }

        /// <summary>
        /// Mirrors SetOnlineBackupSettings: the stored protect lists load into a fresh manager and
        /// are mapped one path per contract item. Net shares are read back under the same Protect
        /// type, passwords included.
        /// </summary>
        public GetOnlineBackupSettingsResponse GetOnlineBackupSettings(GetOnlineBackupSettingsRequest request)
        {
            var account = GetAccount(request);
            var protect = new ProtectManager();
            OnlineBackupRepository.Load(account.Login, protect);

            var backupSettings = new OnlineBackupSettingsContract
            {
                ProtectFileset = new FilesetContract
                {
                    IncludedDirs = protect.IncludedDirs
                        .Select(e => new FilesetDirContract
                        {
                            DirectoryPath = e
                        })
                        .ToArray(),
                    IncludedFiles = protect.IncludedFiles
                        .Select(e => new FilesetFileContract
                        {
                            FilePath = e
                        })
                        .ToArray(),
                    Excludes = protect.Exclusions
                        .Select(e => new FilesetExcludeItemContract
                        {
                            ExcludePath = e
                        })
                        .ToArray()
                }
            };

            var networkConnectionRepository = new NetworkConnectionRepository();
            var networkConnections = networkConnectionRepository.Load(account.Login, NetworkConnectionType.Protect);

            backupSettings.NetShares = networkConnections.Select(e => new NetShareContract
            {
                Credentials = new CredentialsContract {Login = e.Login, Password = e.Password},
                RemoteName = e.RemoteName
            }).ToArray();

            return new GetOnlineBackupSettingsResponse {Settings = backupSettings};
        }

        public OnlineBackupJobSessionContract RunOnlineBackupJob(RunOnlineBackupJobRequest request)
        {
            // The account must resolve before anything else runs; its credentials travel with the
            // backup request.
            var account = _sdkAuthProvider.GetAccount(request.Identity);
            // A fresh Guid is both the backup session id and, as a string, the JobId returned to
            // the caller. StartTime is local time, and the type is always Manual here.
            var backupRequest = new Request
            {
                BackupSessionId = Guid.NewGuid(),
                Credo = account.Credentials,
                EndTime = request.EndTime,
                IgnorePolicy = request.IgnorePolicy,
                StartTime = DateTime.Now,
                Type = BackupType.Manual,
                WindowsUser = request.WindowsUser,
                CallingProcessName = request.CallingProcessName
            };

            var calculatedShares = new List<NetShare>();
            // Shares are read inside an impersonation of the requested Windows user and calling
            // process, so the result reflects what that user sees.
            using (var impersonationContext = WindowsUserContext.GetMultipleImpersonationContext(
                request.WindowsUser, request.CallingProcessName))
            {
                try
                {
                    calculatedShares =
                        new FileSystemProvider().GetSharesForAccount(account.Login, true).ToList();
                }
                catch (Exception ex)
                {
                    // A failure is logged and the impersonation is logged out, but the backup
                    // still goes ahead with the empty share list.
                    Log.Error(ex, "Failed to read the network shares of {0}.", account.Login);
                    impersonationContext.Logout();
                }
            }

            // Empty names are removed first, so the UNC check below never sees an empty or null
            // RemoteName.
            calculatedShares.RemoveAll(e => string.IsNullOrEmpty(e.RemoteName)); // one of shares is not mapped
            calculatedShares.RemoveAll(e => !PathUtils.IsUnc(e.RemoteName)); // this is a share - it cannot have "X:\Path\" type of share path
            backupRequest.NetShares = calculatedShares.ToArray();
            // Fire-and-forget: the request goes to the agent on a long-running task. The method
            // returns before the agent has accepted it, and no failure from that task reaches the
            // caller.
            Task.Factory.StartNew(() => _jobEvents.GetAgentProxy().NewBackupRequest(backupRequest), TaskCreationOptions.LongRunning);

            return new OnlineBackupJobSessionContract
            {
                AccountLogin = account.Login,
                JobId = backupRequest.BackupSessionId.ToString()
            };
        }

        public CancelOnlineBackupResponse CancelOnlineBackup(CancelOnlineBackupRequest request)
        {
            GetAccount(request); // warning - may throw if request had wrong auth. token. very important stuff
            // The proxy call carries no account or session id, so it acts on whatever backup the
            // agent is running.
            _jobEvents.GetAgentProxy().CancelBackup();
            return new CancelOnlineBackupResponse();
        }

        public PauseOnlineBackupResponse PauseOnlineBackup(PauseOnlineBackupRequest request)
        {
            GetAccount(request); // warning - see note at Cancel action
            _jobEvents.GetAgentProxy().PauseBackup();
            return new PauseOnlineBackupResponse();
        }

        public ResumeOnlineBackupResponse ResumeOnlineBackup(ResumeOnlineBackupRequest request)
        {
            GetAccount(request); // warning - see note at Cancel action
            _jobEvents.GetAgentProxy().ResumeBackup();
            return new ResumeOnlineBackupResponse();
        }

        public void UpdateServerAuthToken(UpdateServerAuthTokenRequest request)
        {
            // Passed straight to the auth provider; the expiry notice sent by Handle is the
            // client's cue to supply a new token.
            _sdkAuthProvider.UpdateServerAuthToken(request);
        }

        public ScanNtfsVolumeJobSessionContract ScanNtfsVolume(ScanNtfsVolumeJobRequest request)
        {
            // The result is discarded; the call is kept for its identity check before the job is
            // queued.
            GetAccount(request);
            return (ScanNtfsVolumeJobSessionContract)_jobRunner.QueueJob(request);
        }

        public void SetOnlineBackupSchedule(SetOnlineBackupScheduleRequest request)
        {
            var account = GetAccount(request);
            // A null TaskTime means "no schedule": the account's online backup task is deleted and
            // no logon info is needed.
            if (request.TaskTime == null)
            {
                TaskService.DeleteTask(TaskService.GetOnlineBackupTaskName(account.Login));
                return;
            }

            var timeTask = request.TaskTime.GetTaskTime();
            var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
            // Whether the task runs with highest privileges comes from application settings, not
            // from the request.
            TaskService.SaveOnlineBackupTask(account.Login, timeTask, identity, ApplicationSettings.RunUploadAgentWithHighestPrivileges);
        }

        /// <summary>
        /// The full and incremental tasks are handled independently, and a null time deletes that
        /// task. For example, Full set and Incremental null saves the full task and deletes the
        /// incremental one. Logon info is validated only in branches that save a task, so two nulls
        /// need none.
        /// </summary>
        public void SetExchangeBackupSchedule(SetExchangeBackupScheduleRequest request)
        {
            var account = GetAccount(request);
            if (request.FullTaskTime == null)
            {
                TaskService.DeleteTask(
                    ScheduledTaskNaming.GetExchangeTaskName(ApplicationSettings.ApplicationCaptionEmbedded, account.Login, true));
            }
            else
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                TaskService.SaveTaskExchange(account.Login, request.FullTaskTime.GetTaskTime(), identity, true);
            }

            if (request.IncrementalTaskTime == null)
            {
                TaskService.DeleteTask(
                    ScheduledTaskNaming.GetExchangeTaskName(ApplicationSettings.ApplicationCaptionEmbedded, account.Login, false));
            }
            else
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                var taskTime = request.IncrementalTaskTime.GetTaskTime();
                // The delay is added only when a full task also exists; an incremental-only
                // schedule starts at its exact time.
                if (request.FullTaskTime != null)
                {
                    taskTime.RandomDelay = TimeSpan.FromMinutes(2); // avoid two services starting at the same time
                }
                TaskService.SaveTaskExchange(account.Login, taskTime, identity, false);
            }
        }

        /// <summary>
        /// Same pattern as the Exchange schedule: each of the full and incremental tasks is saved
        /// or deleted on its own, with the same two-minute delay on the incremental one when both
        /// exist.
        /// </summary>
        public void SetMSSqlBackupSchedule(SetMSSqlBackupScheduleRequest request)
        {
            var account = GetAccount(request);
            if (request.FullTaskTime == null)
            {
                TaskService.DeleteTask(ScheduledTaskNaming.GetMsSqlTaskName(ApplicationSettings.ApplicationCaptionEmbedded, account.Login, true));
            }
            else
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                TaskService.SaveTaskMsSql(account.Login, request.FullTaskTime.GetTaskTime(), identity, true);
            }

            if (request.IncrementalTaskTime == null)
            {
                TaskService.DeleteTask(ScheduledTaskNaming.GetMsSqlTaskName(ApplicationSettings.ApplicationCaptionEmbedded, account.Login, false));
            }
            else
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                var taskTime = request.IncrementalTaskTime.GetTaskTime();
                if (request.FullTaskTime != null)
                {
                    taskTime.RandomDelay = TimeSpan.FromMinutes(2); // avoid two services starting at the same time
                }
                TaskService.SaveTaskMsSql(account.Login, taskTime, identity, false);
            }
        }

        public void SetImageStreamBackupSchedule(SetImageStreamBackupScheduleRequest request)
        {
            var account = GetAccount(request);
            if (request.TaskTime == null)
            {
                // Removes every image stream task of the login, not only one, and skips logon info
                // validation.
                TaskService.DeleteImageStreamTasks(account.Login);
                return;
            }
            var timeTask = request.TaskTime.GetTaskTime();
            var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
            // The task is tied to the requested FolderId.
            TaskService.SaveImageStreamTask(account.Login, timeTask, identity, request.FolderId, null);
        }

        public void SetBaremetalBackupSchedule(SetBaremetalBackupScheduleRequest request)
        {
            var account = GetAccount(request);
            // Existing tasks are always deleted first, so two null times just clear the schedule.
            // Unlike Exchange and MSSQL, no random delay separates the two saved tasks.
            TaskService.DeleteBaremetalTasks(account.Login);

            if (request.FullTaskTime != null)
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                var timeTask = request.FullTaskTime.GetTaskTime();
                TaskService.SaveBaremetalTask(account.Login, timeTask, identity, true);
            }

            if (request.IncrementalTaskTime != null)
            {
                var identity = GetScheduledTaskIdentity(request.BackupScheduleLogonInfo);
                var timeTask = request.IncrementalTaskTime.GetTaskTime();
                TaskService.SaveBaremetalTask(account.Login, timeTask, identity, false);
            }
        }

        /// <summary>
        /// Requires exactly one logon source. If both BackupAs and PrincipalName are set, or
        /// neither, an invalid-contract fault is thrown; an empty PrincipalName counts as absent.
        /// For example, BackupAs set with PrincipalName "" yields a credentials-based identity.
        /// </summary>
        [NotNull]
        private static ScheduledTaskIdentity GetScheduledTaskIdentity(
            [NotNull] BackupScheduleLogonInfoContract backupScheduleLogonInfoContract)
        {
            if (backupScheduleLogonInfoContract.BackupAs == null && backupScheduleLogonInfoContract.PrincipalName.IsNullOrEmpty())
            {
                throw FaultTools.InvalidContractData(
                    string.Format("{0} must contain either non-null {1} or non-null {2}",
                        backupScheduleLogonInfoContract.GetType(), typeof (CredentialsContract).FullName,
                        backupScheduleLogonInfoContract.GetType(), typeof (string).FullName));
            }

            if (backupScheduleLogonInfoContract.BackupAs != null && !backupScheduleLogonInfoContract.PrincipalName.IsNullOrEmpty())
            {
                throw FaultTools.InvalidContractData(
                    string.Format("{0} must contain either non-null {1} or non-null {2}",
                        backupScheduleLogonInfoContract.GetType(), typeof(CredentialsContract).FullName,
                        backupScheduleLogonInfoContract.GetType(), typeof(string).FullName));
            }

            if (backupScheduleLogonInfoContract.BackupAs != null)
            {
                return ScheduledTaskIdentity.FromCredentials(
                    new WindowsCredentials(backupScheduleLogonInfoContract.BackupAs.DomainAndLogin,
                        backupScheduleLogonInfoContract.BackupAs.Password));
            }

            // Reached only when BackupAs is null and PrincipalName is non-empty.
            return ScheduledTaskIdentity.FromPrincipalName(backupScheduleLogonInfoContract.PrincipalName);
        }

        public RemoveOnlineBackupSettingsResponse RemoveOnlineBackupSettings(RemoveOnlineBackupSettingsRequest request)
        {
            bool hasOpenFromAnyUserWarning;
            string openFromAnyUserWarningDetails;
            var account = GetAccount(request);
            // The sweeper reports through out parameters whether the backupset was open for
            // another user, and with what details. These become the response's warning fields.
            BackupsetSweeper.RemoveFileFolderBackupset(account, out hasOpenFromAnyUserWarning, out openFromAnyUserWarningDetails);
            return new RemoveOnlineBackupSettingsResponse
            {
                IsWarning = hasOpenFromAnyUserWarning,
                WarningDetails = openFromAnyUserWarningDetails
            };
        }

        [NotNull]
        private Account GetAccount(AuthorizedRequest request)
        {
            return _sdkAuthProvider.GetAccount(request.Identity);
        }

        public void Dispose()
        {
        }

        public void Handle(WaitingForRenewServerAuthTokenEvent message)
        {
            // Pushes ServerAuthTokenExpired through the callback manager, passing the event's
            // account login so the notice is aimed at that account's registered clients.
            _callbackManager.SendCallbacks(e => e.ServerAuthTokenExpired(new ServerAuthTokenExpiredContract {AccountLogin = message.AccountLogin}), message.AccountLogin);
        }
    }
}

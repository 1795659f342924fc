/*
 * Relays backup-agent activity to remote callback subscribers. The constructor subscribes to
 * event-bus events. The session-created event stores the current backup session, and the
 * agent-state event stores the state and forces a progress send. Info, warn and error texts are
 * queued and flushed as job events by Notify. Most other events, like the progress-style interface
 * methods, call the throttled NotifyStateChanged. That method and the start and completion
 * handlers build a session contract through Convert, which only yields one for files-and-folders
 * sessions, and push it through CallbackManager to a login.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOS.Client.Core;
using SOS.Client.Core.EventBus;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Enums;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.SAgent;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Exceptions;
using DorbeVex.SAgent.SDK;
using BackupJobProgressContract = SOS.SDK.Contracts.DataContracts.Jobs.Backup.BackupJobProgressContract;
using BackupJobSessionContract = SOS.SDK.Contracts.DataContracts.Jobs.Backup.BackupJobSessionContract;
using CountAndSizeContract = SOS.SDK.Contracts.DataContracts.CountAndSizeContract;
using MessageType = DorbeVex.SAgent.Contracts.MessageType;
using OnlineBackupJobProgressContract = SOS.SDK.Contracts.DataContracts.Jobs.Backup.OnlineBackupJobProgressContract;
using OnlineBackupJobSessionContract = SOS.SDK.Contracts.DataContracts.Jobs.Backup.OnlineBackupJobSessionContract;
using System.ServiceModel;

/// <summary>
/// Per-session instances with multiple concurrency let calls run in parallel on one instance, so
/// Notify and NotifyStateChanged copy backupSession into a local and use that one instance for both
/// the null check and the send.
/// </summary>
[ServiceBehavior(
    ConcurrencyMode = ConcurrencyMode.Multiple,
    InstanceContextMode = InstanceContextMode.PerSession,
    MaxItemsInObjectGraph = 656360)]
[DeliveryRequirements(RequireOrderedDelivery = true)]
[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
sealed class BackupCallbackMonitor : IAgentMonitor
{
    readonly CallbackManager callbackManager;

    /// <summary>
    /// Throttle clock for progress callbacks; it is restarted after every send attempt that passes
    /// the throttle, even when Convert yields no contract.
    /// </summary>
    readonly Stopwatch progressStopWatch = new Stopwatch();
    readonly AgentProxy proxy;
    /// <summary>
    /// Gates Notify: while it is running and no more than a second has elapsed, messages stay
    /// queued; the Reset at the end of a flush stops it and zeroes it.
    /// </summary>
    readonly Stopwatch stateChangedStopWatch = new Stopwatch();
    /// <summary>
    /// Holds job messages until a Notify call flushes them; a message queued while no session
    /// exists waits for the first flush after a session is stored.
    /// </summary>
    readonly ConcurrentQueue<JobEventContract> eventsQueue = new ConcurrentQueue<JobEventContract>();

    /// <summary>
    /// Last value from AgentStateChanged; until that fires it holds the enum default, and
    /// GetBackupState maps it into every contract sent.
    /// </summary>
    AgentState state;
    /// <summary>
    /// Replaced each time BackupSessionCreated fires and null until then; every send path reads it.
    /// </summary>
    IBackupSession backupSession;
    public BackupCallbackMonitor(CallbackManager callbackManager, IEventBus eventBus)
    {
        this.callbackManager = callbackManager;
        this.proxy = new AgentProxy(this);
        Event<IBackupSession> backupSessionCreatedEvent = eventBus.Event<BackupSessionCreated>();
        // The only writer of backupSession, so sends before this event find no session; a later
        // session replaces the earlier one.
        backupSessionCreatedEvent.Subscribe(i => backupSession = i);
        Event<string> notificationsInfoEvent = eventBus.Event<Info>();
        notificationsInfoEvent.Subscribe(NotificationsInfoSubscriber);
        Event<string> notificationsWarnEvent = eventBus.Event<Warn>();
        // Warn and error texts take the same queue-and-flush path as info, differing only in the
        // message type copied into the contract.
        notificationsWarnEvent.Subscribe(m => Notify(MessageType.Warn, m));
        Event<string> notificationsErrorEvent = eventBus.Event<Error>();
        notificationsErrorEvent.Subscribe(m => Notify(MessageType.Error, m));
        Event<string, long> bytesProcessedEvent = eventBus.Event<BytesProgress>();
        bytesProcessedEvent.Subscribe(OnBytesProgressEventHandler);
        Event<long> bytesUploadedEvent = eventBus.Event<BytesUploaded>();
        // The uploaded byte count is not used; an upload only asks for a throttled progress send.
        bytesUploadedEvent.Subscribe(count =>
        {
            NotifyStateChanged(false);
        });

        Event<string, long, FileStatus> fileStartedEvent = eventBus.Event<FileStarted>();
        fileStartedEvent.Subscribe(FileStartedEventHandler);
        Event<string, FileStatus> fileStatusChangedEvent = eventBus.Event<FileStatusChanged>();
        fileStatusChangedEvent.Subscribe(FileStatusChangedEventHandler);
        Event<FileUploadedArgs> fileUploadedEvent = eventBus.Event<FileUploaded>();
        fileUploadedEvent.Subscribe(FileUploadedEventHandler);
        Event<FileArgs> backupFileFailedEvent = eventBus.Event<FileFailed>();
        backupFileFailedEvent.Subscribe(FileFailedEventHandler);
        Event backupStateChangedEvent = eventBus.Event<BackupStateChangedEvent>();
        backupStateChangedEvent.Subscribe(BackupStateChangedEventHandler);
        Event<FileArgs> protectFileFailedEvent = eventBus.Event<ProtectFileFailed>();
        protectFileFailedEvent.Subscribe(ProtectFileFailedHandler);
        Event<long> uploadedFileFailedEvent = eventBus.Event<UploadedFileFailed>();
        uploadedFileFailedEvent.Subscribe(size =>
        {
            NotifyStateChanged(false);
        });

        Event<string, long> fileProcessedEvent = eventBus.Event<FileProcessed>();
        fileProcessedEvent.Subscribe(FileProcessedEventHandler);
        Event<long, long> unchangedBytesEvent = eventBus.Event<FilesUnchanged>();
        unchangedBytesEvent.Subscribe(FilesUnchangedEventHandler);
        Event<BackupStartedArgs> backupStartedEvent = eventBus.Event<BackupStarted>();
        backupStartedEvent.Subscribe(BackupStartedEventHandler);
        Event<BackupCompletedArgs> backupCompletedEvent = eventBus.Event<BackupCompleted>();
        backupCompletedEvent.Subscribe(BackupCompletedEventHandler);
        Event<BackupSummary> backupSummaryEvent = eventBus.Event<BackupSummaryEvent>();
        backupSummaryEvent.Subscribe(SetBackupSummary);
        Event<long> bytesToProcessEvent = eventBus.Event<BytesToProcess>();
        bytesToProcessEvent.Subscribe(SetBytesToProcess);
        Event<string, long, long> databaseUploadedEvent = eventBus.Event<DatabaseUploaded>();
        databaseUploadedEvent.Subscribe(DatabaseUploadedEventHandler);
        Event<string> databaseUnavailableEvent = eventBus.Event<DatabaseUnavailable>();
        databaseUnavailableEvent.Subscribe(DatabaseUnavailableEventHandler);
        Event<string, string> databaseFailedEvent = eventBus.Event<DatabaseFailed>();
        databaseFailedEvent.Subscribe(DatabaseFailedEventHandler);
        Event<long> instantSpeedChanged = eventBus.Event<InstantSpeedChanged>();
        instantSpeedChanged.Subscribe(NotifyInstantSpeedChanged);
        // Agent-state changes are the only subscription that passes isForced true, so a transition
        // such as Running to Suspended is sent even inside the one-second throttle window.
        Event<AgentState> agentStateChangedEvent = eventBus.Event<AgentStateChanged>();
        agentStateChangedEvent.Subscribe(AgentStateChangedSubscriber);
    }

    #region handlers

    void ProtectFileFailedHandler(FileArgs args)
    {
        //common runs are always perform ModifiedFilesCount suppositionally
        if (backupSession != null && !backupSession.BackupType.HasAny(OpenBackupTypes.CommonRunning))
        {
            // No send when there is no session or the session type has any CommonRunning flag;
            // otherwise a throttled progress update.
            NotifyStateChanged(false);
        }
    }
    #endregion
    public AgentProxy GetAgentProxy()
    {
        return proxy;
    }

    public IBackupSession GetBackupSession()
    {
        return backupSession;
    }

    public void BackupSessionStarted(BackupType type, string login)
    {
        //no needed currently
    }

    public void BackupSessionRunning(BackupType type, string login)
    {
        // Of the three session lifecycle methods only this one produces output; like the interface
        // callbacks below it uses the default unforced throttle.
        NotifyStateChanged(false);
    }

    public void BackupSessionCompleted(BackupType type, string login, string errorMessage)
    {
        //no needed currently
    }

    public void FileStarted(string path, long size, FileStatus state)
    {
        NotifyStateChanged();
    }

    public void BytesProcessed(long count)
    {
        NotifyStateChanged();
    }

    public void BytesUploaded(long count)
    {
        NotifyStateChanged();
    }

    public void Uploaded(string path, long size)
    {
        NotifyStateChanged();
    }

    public void FileFailed(string path, long size)
    {
        NotifyStateChanged();
    }

    public void FileStatus(string path, FileStatus fileStatus)
    {
        NotifyStateChanged();
    }

    public void UnchangedFiles(long count, long totalSize)
    {
        NotifyStateChanged();
    }

    public void SetBackupSummary(BackupSummary summary)
    {
        NotifyStateChanged();
    }

    public void Notify(MessageType messageType, string message)
    {
        // Enqueued before any check, so a message is kept for a later flush even when this call
        // returns early.
        eventsQueue.Enqueue(new JobEventContract
        {
            EventTime = SystemClock.Now,
            MessageType = (MessageTypeContract)messageType,
            Message = message
        });
        var session = backupSession;
        // Returning here leaves the message queued; the next Notify that passes this check
        // delivers it with its own.
        if (session == null || (stateChangedStopWatch.IsRunning &&
            this.stateChangedStopWatch.Elapsed.TotalSeconds <= 1))
        {
            return;
        }
        var events = new List<JobEventContract>();
        // Drains everything queued, including items added by parallel calls during the loop; for
        // example three warnings queued before a session exists and one info afterwards go out as
        // one JobEvents call with four entries in queue order.
        while (eventsQueue.Any())
        {
            JobEventContract item;
            if (eventsQueue.TryDequeue(out item))
            {
                events.Add(item);
            }
        }
        // A parallel Notify may already have drained the queue, leaving nothing to send.
        if (EmptyChecks.HasItems(events))
        {
            //alerts to be sent immediately, callback subscriber
            var eventsContract = new JobEventsContract
            {
                JobId = session.BackupSessionId.ToString(),
                Events = events.ToArray()
            };
            // Sent immediately, without the progress throttle, to the session account's login.
            callbackManager.SendCallbacks(d => d.JobEvents(eventsContract), session.Account.Login);
        }
        stateChangedStopWatch.Reset();
    }

    public void StatusChanged(AgentStatus status)
    {
        NotifyStateChanged();
    }

    public void Ping(BackupStateCounters message)
    {
        NotifyStateChanged();
    }

    public void UploadedFileFailed(long size)
    {
        NotifyStateChanged();
    }

    public void SetBytesToProcess(long size)
    {
        NotifyStateChanged();
    }

    public void DatabaseUploaded(string databaseName)
    {
        NotifyStateChanged();
    }

    public void FileProcessed(string file, long size)
    {
        NotifyStateChanged();
    }

    public void DatabaseUnavailable(string reason)
    {
        NotifyStateChanged();
    }

    public void NotifyBackupStateChanged(BackupStateCounters message)
    {
        NotifyStateChanged();
    }

    /// <summary>
    /// Speed changes are subscribed in the constructor but trigger no callback.
    /// </summary>
    public void NotifyInstantSpeedChanged(long instantSpeed)
    {
    }

    private BackupStatesContract GetBackupState()
    {
        // Maps the stored agent state to the contract state; the result depends on both state and
        // backupSession.
        switch (state)
        {
            case DorbeVex.Common.Events.AgentState.None:
                return BackupStatesContract.Inactive;//0
            case DorbeVex.Common.Events.AgentState.Running:
            case DorbeVex.Common.Events.AgentState.Suspended:
            case DorbeVex.Common.Events.AgentState.Cancelling:
            case DorbeVex.Common.Events.AgentState.WaitingForInternetCompleting:
                // Any active state reports scheduled only when the session type has every
                // Scheduled flag; with no session it reports manual.
                return backupSession != null && backupSession.BackupType.HasAll(BackupType.Scheduled)
                    ? BackupStatesContract.RunningSchedered//2
                    : BackupStatesContract.RunningManual;//3
            default:
                // Any other state throws; since AgentStateChanged forces a send that calls this,
                // an unmapped state makes that handler throw.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Progress is sent only for files-and-folders sessions. Unforced calls are limited to one send per
    /// second: a burst of fifty byte-progress events within 300 ms yields one callback.
    /// </summary>
    private void NotifyStateChanged(bool isForced = false)
    {
        var session = backupSession;
        if (session != null)
        {
            //send callbacks on specified AgentState
            if (session.BackupType.FinalBackupType() == BackupType.FileAndFolder)
            {
                //IMPORTANT: send only if changed or every 1 second when no changes
                if (isForced || !progressStopWatch.IsRunning || progressStopWatch.ElapsedMilliseconds > 1000)
                {
                    BackupJobSessionContract progressContract;
                    // Convert also gives false for non-files-and-folders sessions, but that case
                    // is already filtered out above.
                    if (Convert(session, out progressContract))
                    {
                        // Re-reads the state just before sending so the contract carries the
                        // latest value.
                        progressContract.BackupState = GetBackupState();
                        callbackManager.SendCallbacks(callback =>
                        {
                            callback.JobProgress(progressContract);
                        }, session.Account.Login);
                    }
                    // With the strict greater-than test, sends at 0 ms block unforced calls until
                    // elapsed exceeds 1000 ms; a call at exactly 1000 ms is dropped, one at 1001
                    // ms sends and restarts the clock.
                    progressStopWatch.Restart();
                }
            }
        }
    }

    #region Helpers

    /// <summary>
    /// Returns false and leaves contract null for any type other than files and folders, or when no
    /// progress could be built.
    /// </summary>
    private bool Convert(IBackupSession session, out BackupJobSessionContract contract)
    {
        contract = null;
        BackupType backupType = session.BackupType;
        if (backupType.FinalBackupType() == BackupType.FileAndFolder)
        {
            // For these sessions the statistics object must implement IOnlineBackupStatistics;
            // otherwise this cast throws.
            var progress = GetBackupProgressContract((IOnlineBackupStatistics)session.Statistics);
            // GetBackupProgressContract builds a new object each time, so in this path the
            // contract is set whenever the cast succeeds.
            if (progress != null)
            {
                // Percentage is narrowed to float; the start time is copied from the session as
                // is.
                contract = new OnlineBackupJobSessionContract
                {
                    JobId = session.BackupSessionId.ToString(),
                    ProgressPercentage = (float)session.Statistics.ProgressPercent,
                    Progress = progress,
                    StartedUtc = session.StartTime,
                    BackupState = GetBackupState()
                };
            }
        }
        // Callers test this flag before using the contract, because it stays null otherwise.
        return contract != null;
    }

    private OnlineBackupJobProgressContract GetBackupProgressContract(IOnlineBackupStatistics statistics)
    {
        // One snapshot of the counters, so all the pairs below come from the same read.
        var counters = statistics.GetCurrentState();
        var contract = GetProgressContract<OnlineBackupJobProgressContract>(counters);
        // Retention figures come from the statistics object itself, not from the counter snapshot.
        contract.FilesUnderRetentionPolicy = new CountAndSizeContract
        {
            Count = statistics.FilesUnderRetentionPolicyCount,
            SizeBytes = statistics.FilesUnderRetentionPolicySize
        };

        return contract;
    }

    private T GetProgressContract<T>(BackupStateCounters counters)
        where T : OnlineBackupJobProgressContract, new()
    {
        // FileStates is sized from FileStatuses, so that array must be non-null or reading its
        // Length throws.
        var progress = new T
        {
            Failed = new CountAndSizeContract
            {
                Count = counters.FailedFilesCount,
                SizeBytes = counters.FailedFilesSize
            },
            Uploaded = new CountAndSizeContract
            {
                Count = counters.UploadedFilesCount,
                SizeBytes = counters.UploadedFilesSize
            },
            Unchanged = new CountAndSizeContract
            {
                Count = counters.UnchangedFilesCount,
                SizeBytes = counters.UnchangedFilesSize
            },
            Total = new CountAndSizeContract
            {
                Count = counters.TotalFilesCount,
                SizeBytes = counters.TotalFilesSize
            },
            FileStates = new FileStateContract[counters.FileStatuses.Length],
            BackupSet = new CountAndSizeContract
            {
                Count = counters.BackupsetFilesCount,
                SizeBytes = counters.BackupsetFilesSize
            },
            Modified = new CountAndSizeContract
            {
                Count = counters.ModifiedFilesCount,
                SizeBytes = counters.ModifiedFilesSize
            }
        };
        // Index-aligned copy: entry i of FileStates describes FileStatuses[i].
        for (int i = 0; i < counters.FileStatuses.Length; i++)
        {
            FileState item = counters.FileStatuses[i];
            // Progress becomes the completed bytes and Size the total bytes, so a file at 40 of
            // 100 bytes reports 40 of 100.
            var fileState = new FileStateContract
            {
                Name = item.Name,
                CompletedSizeBytes = item.Progress,
                TotalSizeBytes = item.Size,
                Status = item.Status
            };
            progress.FileStates[i] = fileState;
        }
        return progress;
    }
    
    
    #endregion

    void NotificationsInfoSubscriber(string item)
    {
        // Info texts go through the same queued flush as warnings and errors.
        Notify(MessageType.Info, item);
    }
    
    void OnBytesProgressEventHandler(string filePath, long totalBytes)
    {
        NotifyStateChanged(false);
    }

    void FileStartedEventHandler(string filePath, long totalBytes, FileStatus fileStatus)
    {
        NotifyStateChanged(false);
    }

    void FileStatusChangedEventHandler(string filePath, FileStatus fileStatus)
    {
        NotifyStateChanged(false);
    }

    void FileUploadedEventHandler(FileUploadedArgs e)
    {
        NotifyStateChanged(false);
    }

    void FileFailedEventHandler(FileArgs args)
    {
        NotifyStateChanged(false);
    }

    void BackupStateChangedEventHandler()
    {
        NotifyStateChanged(false);
    }

    void FileProcessedEventHandler(string file, long size)
    {
        NotifyStateChanged(false);
    }

    void FilesUnchangedEventHandler(long count, long totalSize)
    {
        NotifyStateChanged(false);
    }

    /// <summary>
    /// BackupSessionStarted does nothing; Convert reads backupSession without a null check, so the
    /// created event must come before this one. JobStarted is sent unthrottled to the event's
    /// login, and the progress clock is not restarted.
    /// </summary>
    void BackupStartedEventHandler(BackupStartedArgs e)
    {
        //send event to callback subscribers on Agent On
        BackupSessionStarted(e.Type, e.Login);
        BackupJobSessionContract progressContract;
        if (Convert(backupSession, out progressContract))
        {
            callbackManager.SendCallbacks(callback =>
            {
                callback.JobStarted(progressContract);
            }, e.Login);
        }
    }

    void BackupCompletedEventHandler(BackupCompletedArgs e)
    {
        //send event to callback subscribers on Agent On
        BackupSessionCompleted(e.Type, e.Username, e.ErrorMessage);
        BackupJobSessionContract progressContract;
        // Like the start handler, this needs a stored session and only sends for files-and-folders
        // sessions.
        if (Convert(backupSession, out progressContract))
        {
            progressContract.BackupState = GetBackupState();
            progressContract.ErrorMessage = e.ErrorMessage;
            // An over-quota error maps to OverQuota and any other non-null error to Other; with no
            // error the fault reason keeps the contract's default.
            if (e.Error is CantBackupDueToOverQuotaException)
            {
                progressContract.FaultReason = BackupFaultReasonResultContract.OverQuota;
            }
            else if (e.Error != null)
            {
                progressContract.FaultReason = BackupFaultReasonResultContract.Other;
            }
            // Sent to the event's username, unthrottled, after the fault reason is set.
            callbackManager.SendCallbacks(callback =>
            {
                callback.JobCompleted(progressContract);
            }, e.Username);
        }
    }


    void DatabaseUploadedEventHandler(string databaseName, long size, long uploaded)
    {
        NotifyStateChanged(false);
    }

    void DatabaseUnavailableEventHandler(string message)
    {
        NotifyStateChanged(false);
    }

    void DatabaseFailedEventHandler(string databaseName, string reason)
    {
        NotifyStateChanged(false);
    }

    void AgentStateChangedSubscriber(AgentState agentState)
    {
        // The state is stored before the forced send so the contract reflects the new value.
        this.state = agentState;
        NotifyStateChanged(true);
    }

}

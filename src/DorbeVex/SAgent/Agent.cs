/*
 * Runs as a single WCF service object that accepts backup requests, runs them one at a time, and
 * relays status and progress to connected monitor callbacks. The constructor persists an
 * installation id, starts the policy-polling and connection-check timers, and subscribes to
 * event-bus events so that each message reaches both the log and the monitors. `Initialize` must
 * run before use, because it sets the job runner that `Uninitialize` later stops.
 * `NewBackupRequest` queues a request, and the first caller to find the agent idle drains the
 * queue. For each request, `HandleBackup` authenticates, builds a session with statistics, a
 * throttler and CSV reports, and hands it to `PerformBackup`, which picks a performer by backup
 * option. Status, the queue and the monitor list are shared under `m_MonitorsSync`, while
 * `m_LockObject` keeps backups, cache cleanup and permission checks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using JetBrains.Annotations;

using SOS.Client.Core;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Secure;
using SOS.Contracts.Infiniscale;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.Contracts.Shared;
using SOS.Operations;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;

using DorbeVex.Client.Library;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.BuildLoader;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.CsvFileReport;
using DorbeVex.Client.Library.Core.Impersonation;
using DorbeVex.Client.Library.Core.PolicyAppliers;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Client.Library.Tools.Internet;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.Common.Exceptions;
using DorbeVex.Common.Localization;
using DorbeVex.Common.Settings;
using DorbeVex.SAgent.BackupPerforming;
using DorbeVex.SAgent.Caching;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Exceptions;
using DorbeVex.SAgent.ExternalLibrary;
using DorbeVex.SAgent.FileFolder;
using DorbeVex.SAgent.Jobs;
using DorbeVex.SAgent.MSExchange;
using DorbeVex.SAgent.MSSql;
using DorbeVex.SAgent.Paragon;
using DorbeVex.SAgent.RemoteControl;
using DorbeVex.SAgent.ShadowProtect;
using DorbeVex.SAgent.SystemLogging;
using DorbeVex.SAgent.Transfer;

namespace DorbeVex.SAgent
{
  /// <summary>
  /// One instance serves every caller, and calls may run in parallel. That is why the queue, the
  /// monitor list and the status are guarded by locks below.
  /// </summary>
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    MaxItemsInObjectGraph = 656360)]
  [ErrorBehavior(typeof(ErrorHandler))]
  [DeliveryRequirements(RequireOrderedDelivery = true)]
  public class Agent : Logged, Contracts.IAgent, IDisposable
  {
#region Fields

    /// <summary>
    /// Loads every stored account for policy polling and is handed to the remote-control manager.
    /// </summary>
    private readonly IAccountRepository m_Account;
    /// <summary>
    /// Taken from the cross-host context. Every info, warning, error and progress event below flows
    /// through this bus.
    /// </summary>
    private readonly IEventBus m_EventBus;
    /// <summary>
    /// Shared by all sessions. Its cancel flag stops the request loop and the authentication
    /// retries, and `Resume` clears it when a new loop starts.
    /// </summary>
    private readonly IBackupPlayer m_Player;

    /// <summary>
    /// Held for the whole of `PerformBackup`, `CleanupCache` and `ProcessHasWritePermission`, so
    /// these never run at the same time.
    /// </summary>
    private readonly object m_LockObject = new object();
    /// <summary>
    /// Guards `m_Monitors`, `m_Queue`, writes to `m_Status` and the publication of a new session.
    /// `Monitor` locks are re-entrant, so methods that already hold it may call
    /// `ChangeAndNotifyStatus` and `NotifyMonitors`.
    /// </summary>
    private readonly object m_MonitorsSync = new object();
    /// <summary>
    /// Each entry pairs a callback with its channel. Entries leave on channel close or fault, or
    /// when a failed call finds the channel no longer Opened.
    /// </summary>
    private readonly List<MonitorEntry> m_Monitors = new List<MonitorEntry>();

    /// <summary>
    /// Filled by `NewBackupRequest` and drained by whichever thread found the agent idle. It is
    /// cleared when a session reports that its end time is reached.
    /// </summary>
    private readonly Queue<Request> m_Queue = new Queue<Request>();      // Requests queue.

    /// <summary>
    /// Set only by `Initialize`, and `Uninitialize` calls `Stop` on it directly.
    /// </summary>
    private IJobRunner m_JobRunner;
    /// <summary>
    /// Can be replaced through the `AuthService` property; each `Authenticate` call uses the
    /// current value.
    /// </summary>
    private IAuth m_Auth = new AuthService();  // Service to authenticate user.
    /// <summary>
    /// `None` means idle. The request loop, cancel, pause, resume, policy polling and shutdown all
    /// branch on this value.
    /// </summary>
    private AgentStatus m_Status;          // Current status of agent.
    /// <summary>
    /// Replaced by a fresh default batcher after a low-bandwidth failure, so the next session
    /// starts again from the initial sizes.
    /// </summary>
    private Batcher m_Transfer = DefaultTransfer();

    /// <summary>
    /// Stays null unless the build enables the external library communicator or its initialization
    /// throws. `PerformBackup` passes it the session statistics and backup set id.
    /// </summary>
    private ExternalLibraryManager m_ExternalLibraryManager;

    /// <summary>
    /// Created only when remote policy or advanced-settings polling is enabled and the build is not
    /// PMU; otherwise null, hence the null-conditional call in `Dispose`.
    /// </summary>
    private readonly Timer m_RemotePolicyTimer;
    /// <summary>
    /// Always created, to ping monitors periodically.
    /// </summary>
    private readonly Timer m_ConnectionTimer;
    /// <summary>
    /// Assigned per backup in `HandleBackup` and never reset to null in this class. After the first
    /// backup, event handlers and queries keep reading the last session through it.
    /// </summary>
    private IBackupSession m_BackupSession;
    /// <summary>
    /// Creates the statistics object for each request, based on its type.
    /// </summary>
    private readonly IBackupStatisticsFactory m_BackupStatisticsFactory = new BackupStatisticsFactory();

    /// <summary>
    /// Not running until the first flush. After that it measures the time since monitors last
    /// received state, limiting pushes to about one per second.
    /// </summary>
    private readonly Stopwatch m_MonitorSendStopWatch = new Stopwatch();
    private SystemEventLogger m_SystemEventLogger;
    private IRemoteControlManager m_RemoteControlManager;

    /// <summary>
    /// Bytes reported since the last flush to monitors; reset to zero on each flush.
    /// </summary>
    private long m_BytesUploaded;

#endregion

#region Constructors

    /// <summary>
    /// Any exception during setup is logged as fatal and swallowed. The object can therefore exist
    /// with some subscriptions or timers missing, and with `m_Player` still null.
    /// </summary>
    public Agent([NotNull]ICrossHostContext crossHostContextArg)
    {
      Guard.AgainstNull(crossHostContextArg, "crossHostContextArg");

      try
      {
        m_EventBus = crossHostContextArg.AgentEventBus;
        ResourceOverrider.OverrideResourceManagers();
        // Creates the installation id once and saves it, so later starts reuse the same value.
        if (Config.Instance.InstallationId == Guid.Empty)
        {
          Config.Instance.InstallationId = Guid.NewGuid();
          Config.Instance.Save();
        }

        m_Account = new AccountRepository(SOS.Client.Core.DB.DB.Config());
        if ((BuildSettings.PollRemotePolicy || BuildSettings.PollAdvRemoteSettings) && !BuildSettings.IsPmu)
        {
          // Due time 0 makes the first poll run at once; the period is the interval in minutes
          // times 60000 ms. For example, an interval of 15 gives 900000 ms.
          m_RemotePolicyTimer = new Timer(CheckRemotePolicies, null, 0, ApplicationSettings.RemotePolicyPollInterval * 60000);
          Log.Info(Resources.Agent_Agent_Poll_for_remote_policies_and_IS_is_enabled);
        }
        else
        {
          Log.Info(Resources.Agent_Agent_Poll_for_remote_policies_is_disabled);
        }

        m_SystemEventLogger = new SystemEventLogger(m_EventBus, new SystemEntryWriter());
        // Started and not kept in a field.
        new ShadowProtectObserver().Start();
        // First check after 180000 ms (3 minutes), then every 3 minutes.
        m_ConnectionTimer = new Timer(CheckConnections, null, 180000, 180000);

        // Each severity is delivered twice: once to the monitors (these three lines) and once to
        // the log (the next three).
        m_EventBus.Event<Info>().Subscribe(e => NotifyMonitors(m => m.Notify(MessageType.Info, e)));
        m_EventBus.Event<Warn>().Subscribe(OnWarn);
        m_EventBus.Event<Error>().Subscribe(e => NotifyMonitors(m => m.Notify(MessageType.Error, e)));

        m_EventBus.Event<Info>().Subscribe(e => Log.Info(e));
        m_EventBus.Event<Warn>().Subscribe(LogWarn);
        m_EventBus.Event<Error>().Subscribe(LogError);

        // Most progress events below ignore their data and call `OnBytesUploaded(0)`, which only
        // pushes fresh state when its one-second window has passed.
        m_EventBus.Event<BytesProgress>().Subscribe(OnBytesProgress);
        m_EventBus.Event<BytesUploaded>().Subscribe(OnBytesUploaded);
        m_EventBus.Event<FileStarted>().Subscribe(OnFileStarted);
        m_EventBus.Event<FileStatusChanged>().Subscribe(OnFileStatusChanged);
        m_EventBus.Event<FileUploaded>().Subscribe(OnFileUploaded);
        m_EventBus.Event<FileFailed>().Subscribe(e => OnBytesUploaded(0));
        m_EventBus.Event<BackupStateChangedEvent>().Subscribe(() => OnBytesUploaded(0));
        m_EventBus.Event<ProtectFileFailed>().Subscribe(e =>
        {
          // For file-and-folder or Exchange sessions a protect failure triggers no refresh; other
          // backup types refresh.
          if (!m_BackupSession.BackupType.HasAny(BackupType.FileAndFolder | BackupType.Exchange))
          {
            OnBytesUploaded(0);
          }
        });
        m_EventBus.Event<UploadedFileFailed>().Subscribe(e => OnBytesUploaded(0));
        m_EventBus.Event<FileProcessed>().Subscribe(OnFileProcessed);
        m_EventBus.Event<FilesUnchanged>().Subscribe(OnFileUnchanged);

        m_EventBus.Event<BackupStarted>().Subscribe(OnBackupStarted);
        m_EventBus.Event<BackupCompleted>().Subscribe(OnBackupCompleted);
        m_EventBus.Event<BackupSummaryEvent>().Subscribe(e => NotifyMonitors(m => m.SetBackupSummary(e)));

        m_EventBus.Event<BytesToProcess>().Subscribe(OnBytesToProcess);
        m_EventBus.Event<DatabaseUploaded>().Subscribe(OnDatabaseUploaded);
        m_EventBus.Event<DatabaseUnavailable>().Subscribe(e => OnBytesUploaded(0));
        m_EventBus.Event<DatabaseFailed>().Subscribe(OnDatabaseFailed);
        m_EventBus.Event<InstantSpeedChanged>().Subscribe(e => NotifyMonitors(m => m.NotifyInstantSpeedChanged(e)));

        m_EventBus.Event<FileProtectedLocally>().Subscribe((e, args) => OnBytesUploaded(0));

        InternetService.Init(new SystemInternetConnection(m_EventBus));


        var player = new BackupPlayer();
        // A cancel on the player stops the upload of whatever session is current at that moment.
        player.CancelRequested += (sender, args) => m_BackupSession?.StopUpload();
        m_Player = player;

        // This is a static event, so the handler outlives this call. `Uninitialize` removes it.
        ThrottlingMessageInspector.OnBeforeRequestSent += OnBeforeRequestSent;
      }
      catch (Exception ex)
      {
        Log.Fatal(ex, "Unhandled exception");
      }
    }

    /// <summary>
    /// Charges each outgoing service request against the current session's throttler, using the
    /// length of the request's string form. Requests made while no session exists are not
    /// throttled.
    /// </summary>
    private void OnBeforeRequestSent(object sender, BeforeRequestSentEventArgrs e)
    {
      IBackupSession session = m_BackupSession;
      if (session != null && e.Request != null)
      {
        session.Throttler.Throttle(e.Request.ToString().Length);
      }
    }

    /// <summary>
    /// Builds a batcher from the configured max chunk size and the fixed sizes 32 KiB and 128 KiB.
    /// It serves as the initial value and as the reset after a low-bandwidth failure.
    /// </summary>
    private static Batcher DefaultTransfer()
    {
      return new ExponentialGrowthBatcher(Config.Instance.MaxChunkSize, 32 * 1024, 128 * 1024, 2);
    }

    /// <summary>
    /// Adds the bytes, then flushes when the stopwatch has never run or more than 1000 ms have
    /// passed. For example, with calls at 0 ms (100 bytes), 400 ms (50) and 1200 ms (30), monitors
    /// get 100 at 0 ms and 80 at 1200 ms. Flushing reads `m_BackupSession`, so a session must
    /// already exist.
    /// </summary>
    private void OnBytesUploaded(long bytesArg)
    {
      m_BytesUploaded += bytesArg;
      if (!m_MonitorSendStopWatch.IsRunning || m_MonitorSendStopWatch.ElapsedMilliseconds > 1000)
      {
        NotifyMonitors(m => m.NotifyBackupStateChanged(m_BackupSession.Statistics.GetCurrentState()));
        NotifyMonitors(m => m.BytesUploaded(m_BytesUploaded));
        m_BytesUploaded = 0;
        m_MonitorSendStopWatch.Restart();
      }
    }

    /// <summary>
    /// Pushes the current session counters to every monitor.
    /// </summary>
    private void ReloadAllStatisticsCore()
    {
      NotifyMonitors(x => x.NotifyBackupStateChanged(m_BackupSession.Statistics.GetCurrentState()));
    }
#endregion

#region Agent

    /// <summary>
    /// Acts only when a file-and-folder or Exchange backup is in progress: it cancels through the
    /// player, then lets the session handle the shutdown itself.
    /// </summary>
    public void ServiceShutDown()
    {
      Log.Debug("Call ServiceShutDown");
      var session = GetSessionForShutDow();
      if (session != null)
      {
        Log.Warn("DorbeVex.SAgent is shut down. The current operation will be cancelled.");
        CancelBackup();
        session.ServiceShutDown();
      }

      Log.Debug("End ServiceShutDown");
    }

    /// <summary>
    /// The job runner is stored and started before the external library and remote control are set
    /// up. Failures in those two are logged, not thrown.
    /// </summary>
    public void Initialize([NotNull]IJobRunner jobRunner)
    {
      Guard.AgainstNull(jobRunner, "jobRunner");

      m_JobRunner = jobRunner;

      Log.Debug("Enter Initialize");

      m_JobRunner.Start();

      InitializeExternalLibrary();
      InitializeRemoteControl();
    }

    /// <summary>
    /// Tears down in reverse order of `Initialize`, then waits for a running file-and-folder or
    /// Exchange session to end. It polls every 500 ms for up to 20 s (about 40 checks) and logs
    /// whether it ended in time.
    /// </summary>
    public void Uninitialize()
    {
      Log.Debug("Enter Uninitialize");

      m_JobRunner.Stop();

      UninitializeExternalLibrary();
      UninitializeRemoteControl();

      if (GetSessionForShutDow() != null)
      {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 20)
        {
          var currentSession = GetSessionForShutDow();
          if (currentSession == null)
            break;

          Thread.Sleep(500);
        }

        if (GetSessionForShutDow() != null)
        {
          Log.Warn("Agent has been shut down. Couldn't wait for the backup completion.");
        }
        else
        {
          Log.Info("Agent has been shut down gracefully.");
        }

      }

      // Detaches the static throttling hook added in the constructor.
      ThrottlingMessageInspector.OnBeforeRequestSent -= OnBeforeRequestSent;
      Log.Debug("Exit Uninitialize");
    }

    /// <summary>
    /// On any failure the error is logged and the manager field stays null, so backups run without
    /// the external library.
    /// </summary>
    private void InitializeExternalLibrary()
    {
      try
      {
        Log.Debug("Enter InitializeExternalLibraryImpl");
        if (Build.UseExternalLibraryCommunicator)
        {
          var manager =
            new ExternalLibraryManager(m_EventBus, CancelBackup);
          manager.Initialize();

          m_ExternalLibraryManager = manager;
          Log.Debug("Exit InitializeExternalLibraryImpl");
        }
        else
        {
          Log.Debug("InitializeExternalLibraryImpl skipping...");
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to InitializeExternalLibraryImpl.");
      }

    }

    /// <summary>
    /// Does nothing when no manager exists. On failure the field keeps its value and the error is
    /// only logged.
    /// </summary>
    private void UninitializeExternalLibrary()
    {
      if (m_ExternalLibraryManager != null)
      {
        try
        {
          Log.Debug("Call UninitializeExternalLibrary");
          m_ExternalLibraryManager.Uninitialize();
          m_ExternalLibraryManager = null;
          Log.Debug("End UninitializeExternalLibrary");
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Failed to UninitializeExternalLibrary.");
        }
      }
    }

    private void InitializeRemoteControl()
    {
      // Does nothing when a manager already exists. When remote control is disabled, the field
      // stays null and a later call checks the setting again.
      if (m_RemoteControlManager == null)
      {
        try
        {
          Log.Debug("Call InitializeRemoteControl");
          if (!ApplicationSettings.EnableRC)
          {
            Log.Info("Remote Control is disabled by system configuration");
            return;
          }

          m_RemoteControlManager = new RemoteControlManager(m_Account, m_Auth, ApplicationSettings.UrlRCHost);
          m_RemoteControlManager.OpenConnections();
          Log.Debug("End InitializeRemoteControl");
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Failed to InitializeRemoteControl.");
        }
      }
    }

    private void UninitializeRemoteControl()
    {
      if (m_RemoteControlManager != null)
      {
        try
        {
          Log.Debug("Call UninitializeRemoteControl");
          m_RemoteControlManager.CloseConnections();
          m_RemoteControlManager = null;
          Log.Debug("End UninitializeRemoteControl");
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Failed to UninitializeRemoteControl.");
        }
      }
    }

    /// <summary>
    /// Registers the calling client's callback. Close and fault handlers are attached only when the
    /// monitor is newly added, so a repeated call on the same session does not attach them twice.
    /// </summary>
    public void Connect()
    {
      try
      {
        var channel = OperationContext.Current.Channel;
        var succes = Connect(OperationContext.Current.GetCallbackChannel<IAgentMonitor>(), channel);
        if (succes)
        {
          channel.Closing += Channel_Closing;
          channel.Faulted += Channel_Faulted;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    /// <summary>
    /// Rejects a null monitor or a channel whose session id is already registered. A monitor
    /// joining while the agent is busy gets status at once, plus session type, login and summary
    /// when a session exists. Returns true only when it adds the entry; exceptions are logged and
    /// give false.
    /// </summary>
    public bool Connect(IAgentMonitor monitor, IContextChannel channel)
    {
      if (monitor != null)
      {
        try
        {
          lock (m_MonitorsSync)
          {
            LocalizationManager.SetAppCultureToCurrentThread();

            if (m_Monitors.Any(e => e.GetChannel().SessionId == channel.SessionId) == false)
            {
              m_Monitors.Add(new MonitorEntry(monitor, channel));

              if (m_Status != AgentStatus.None)
              {
                monitor.StatusChanged(m_Status);
                if (m_BackupSession != null)
                {
                  monitor.BackupSessionRunning(m_BackupSession.BackupType, m_BackupSession.Account.Login);
                  monitor.SetBackupSummary(m_BackupSession.GetSummary());
                }
              }

              return true;
            }
          }
        }
        catch (Exception ex)
        {
          Log.Error(ex);
        }
      }

      return false;
    }

    /// <summary>
    /// Resolves the monitor by the calling session's id and falls back to the current callback
    /// object when no entry matches.
    /// </summary>
    public void Disconnect()
    {
      LocalizationManager.SetAppCultureToCurrentThread();
      try
      {
        // Mono gives each call a callback object of its own, so the session tells which
        // monitor connected.
        MonitorEntry entry;
        lock (m_MonitorsSync)
          entry = m_Monitors.FirstOrDefault(e => e.GetChannel().SessionId == OperationContext.Current.SessionId);
        Disconnect(entry != null ? entry.GetMonitor() : OperationContext.Current.GetCallbackChannel<IAgentMonitor>());
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    /// <summary>
    /// Removes the entry whose callback is the same object. Returns true only when one was found
    /// and removed.
    /// </summary>
    public bool Disconnect(IAgentMonitor monitor)
    {
      try
      {
        lock (m_MonitorsSync)
        {
          if (m_Monitors.Any(e => e.GetMonitor() == monitor))
          {
            var entry = m_Monitors.First(e => e.GetMonitor() == monitor);
            m_Monitors.Remove(entry);
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Unexpected exception occurred while Monitor unregistering procedure.");
      }

      return false;
    }

    public bool IsIdle()
    {
      return this.m_Status == AgentStatus.None;
    }
#endregion

#region UI Commands
    /// <summary>
    /// Returns silently when authentication fails. Otherwise, under the backup lock and
    /// impersonating the requesting user, it loads the account cache and marks each cached file
    /// that still exists and passes the account's cache filter as kept before calling `Cleanup`.
    /// </summary>
    public void CleanupCache([NotNull]CleanupCacheRequest req)
    {
      Guard.AgainstNull(req, "request");
      Client.Library.Core.User.Account account = Authenticate(req.Credo);
      if (account == null)
        return;

      lock (m_LockObject)
      {
        using (WindowsUserContext.ImpersonateToUserIfNecessary(req.WindowsUser, req.CallingProcessName))
        {
          using (var networkManager = new NetworkManager())
          {
            ICache cache = Caching.Cache.Load(m_EventBus, SOS.Client.Core.DB.DB.Config(), networkManager, account, new EmptyCancelation(), new FingerprintCalculator(new Sha256HashCalculator()));

            var cacheFilter = new CacheFilter(account.CacheLevel);
            foreach (
              BackupsetFile file in
                cache.CachedFilenames.Select(e => new BackupsetFile(e)).Where(e => cacheFilter.CanCache(e) && e.Exists()))
              cache.Keep(file, false);

            cache.Cleanup();
          }
        }
      }
    }

    /// <summary>
    /// Gives the request a session id when it has none, stamps its start time and queues it. If the
    /// agent is busy, the call returns after queuing and the running loop handles the request
    /// later. Otherwise this calling thread resumes the player, sets Running and drains the queue
    /// itself.
    /// </summary>
    public void NewBackupRequest([NotNull]Request req)
    {
      using (var operation = this.Operation(log: Log))
      {
        Guard.AgainstNull(req, "request");

        if (req.BackupSessionId == Guid.Empty)
        {
          req.BackupSessionId = Guid.NewGuid();
        }

        lock (m_MonitorsSync)
        {
          req.StartTime = DateTime.Now;
          m_Queue.Enqueue(req);
          m_EventBus.Event<Info>().Raise(string.Format(Resources.Agent_NewBackupRequest_New__0__backup_request_for__1_EventMsg, req.Type.Description(), req.Credo.Login));

          if (m_Status != AgentStatus.None)
            return;

          m_Player.Resume();
          ChangeAndNotifyStatus(AgentStatus.Running);
        }

        try
        {
          while (true)
          {
            Request r;
            lock (m_MonitorsSync)
            {
              // Stops when the queue is empty or the player was cancelled; requests still queued
              // stay for the next loop.
              if (m_Queue.Count == 0 || m_Player.IsCanceled())
                return;

              r = m_Queue.Dequeue();
              // Consecutive duplicates are collapsed. If the next queued request has equal
              // credentials, type and id, the dequeued one is dropped. For example, with [A1, A2,
              // B] where A1 matches A2, A1 is skipped, A2 is handled, then B.
              if (m_Queue.Count > 0)
              {
                Request peek = m_Queue.Peek();
                if (peek.Credo.Equals(r.Credo) && peek.Type == r.Type && peek.Id == r.Id)
                  continue;
              }
            }

            operation.Info(Resources.Agent_NewBackupRequest_Handling_the__0__backup_request, r.Type);
            HandleBackup(r);
          }
        }
        catch (Exception ex)
        {
          // An exception from one request ends the whole loop, and the remaining requests stay
          // queued.
          Log.Fatal(ex);
          m_EventBus.Event<Error>().Raise(ex.Message);
        }
        finally
        {
          // Status always returns to None here, even after cancel or failure, so the next request
          // starts a new loop.
          lock (m_MonitorsSync)
          {
            ChangeAndNotifyStatus(AgentStatus.None);
          }
        }
      }
    }

    /// <summary>
    /// Applies proxy settings, authenticates, creates the statistics, the session and the CSV
    /// reports, then runs the backup under `m_LockObject`. Everything created here is disposed when
    /// the run ends.
    /// </summary>
    private void HandleBackup([NotNull]Request req)
    {
      using (var operation = this.Operation())
      {
        // The instance is cleared and read back at once. If that read yields settings, the proxy
        // is applied inside the requesting user's impersonation context.
        InternetSettings.Instance = null;

        InternetSettings proxySettings = InternetSettings.Instance;
        if (proxySettings != null)
        {
          using (IWindowsUserContext user = WindowsUserContext.GetMultipleImpersonationContext(
            req.WindowsUser, req.CallingProcessName))
          {
            user.Logon();
            proxySettings.ApplyProxy();
          }
        }

        Client.Library.Core.User.Account userAccount = null;
        Exception authException = null;
        // On an MFA failure the callback keeps the exception and fetches the account without
        // authenticating. A session is still built, and `PerformBackup` reports the auth error
        // through `BackupCompleted`.
        Client.Library.Core.User.Account account = Authenticate(req.Credo, exception =>
          {
            authException = exception;
            userAccount = m_Auth.GetAccountForUser(req.Credo);
          });

        // The statistics are created with a flag that is true when the player is cancelled or
        // authentication failed.
        using (IBackupStatistics stat = m_BackupStatisticsFactory.Create(req.Type, m_EventBus, this.m_Player.IsCanceled() || authException != null))
        {
          if (authException != null)
          {
            account = userAccount;
          }
      
          operation.Info("New backup request: Username = '{0}', Session = {1}, Request = {2}, Type = {3}, ExecutionType = {4}",
            req.Credo.Login, req.BackupSessionId, req.Id, req.Type, req.ScheduleType);

          // Without an account no session is created and no `BackupCompleted` event is raised;
          // only a warning is logged.
          if (account == null)
          {
            operation.Warn(
              "Couldn't execute backup request for the '{0}' account: the Auth service doesn't know anything about this account.",
              req.Credo.Login);
            return;
          }

          // Empty placeholders so the using blocks below work even when CSV report setup fails.
          // Retention then keeps everything.
          IDisposable backupSet = CsvFileReport.EmptyReport;
          IDisposable summary = CsvFileReport.EmptyReport;
          ICsvFileReportRetention retention = CsvFileReportRetention.KeepAllways;
          BackupType csvRepoType = req.Type.FinalBackupType();

          TrafficMonitor monitor = null;
          using (var speedCalculator = new InstantSpeedCalculator(m_EventBus))
          {
            using (var throttler = new Throttler(speedCalculator, account.Settings))
            {
              lock (m_MonitorsSync)
              {
                // The session is built and published under `m_MonitorsSync`, so a monitor
                // connecting meanwhile sees either no session or the complete one.
                var backupSession = new OnlineBackupSession(account, req, m_Transfer, m_Player, m_EventBus, new ProtectRepository(SOS.Client.Core.DB.DB.ProtectSync()), stat, speedCalculator, throttler, req.BackupSessionId) {Log = Log, ScheduleType = req.ScheduleType};
                m_BackupSession = backupSession;
                backupSession.AuthentificationException = authException;
                // For ImageStream sessions with an all-digit id, the id is read as a folder id and
                // replaced by that folder's `PathHashId`. For example, id "42" matching
                // `ImageStreamFolderId` 42 becomes that folder's hash id. An unmatched or
                // non-numeric id is left as is.
                if (req.Type.FinalBackupType() == BackupType.ImageStream)
                {
                  m_BackupSession.ImageStreamSettings =  new ImageStreamRepository().GetSettings(account);
            
                  if (!string.IsNullOrWhiteSpace(backupSession.Id) && backupSession.Id.All(char.IsDigit))
                  {
                    var id = int.Parse(backupSession.Id);
                    var folder = m_BackupSession.ImageStreamSettings.ImageStreamFolders.FirstOrDefault(i => i.ImageStreamFolderId == id);
                    if (folder != null)
                    {
                      backupSession.Id = folder.PathHashId;
                      Log.Info("ImageStream ID resolved from {0} to {1}", id, backupSession.Id);
                    }
                  }
                }

                // Any failure in report setup only raises a warning, and the backup proceeds with
                // the empty reports.
                try
                {
                  string username = account.Login;
                  PmuSettings pmuSettings = BuildSettings.IsPmu ? PmuSettings.Load(username) : null;
                  monitor = new TrafficMonitor(username, m_EventBus, m_Player);

                  string reportsFolder = ApplicationSettings.CsvReportsFolderFor(username);
                  if (!Directory.Exists(reportsFolder))
                    Directory.CreateDirectory(reportsFolder);

                  string errorReportsFolder = ApplicationSettings.CsvErrorReportsFolderFor(username);
                  if (!Directory.Exists(errorReportsFolder))
                    Directory.CreateDirectory(errorReportsFolder);

                  // Retention is built from the report files that exist before this run's report
                  // is created.
                  retention = new CsvFileReportRetention(Directory.GetFiles(reportsFolder));
                  backupSet = new CsvFileReport(reportsFolder, SystemClock.Now, csvRepoType,
                    new CsvFileReportWriter(), m_EventBus, pmuSettings);
                  summary = new CsvFileErrorReport(errorReportsFolder, SystemClock.Now, csvRepoType,
                    new CsvFileReportWriter(), m_EventBus, pmuSettings, backupSession.BackupSessionId.ToString());
                }
                catch (Exception ex)
                {
                  m_EventBus.Event<Warn>().Raise(string.Format(Resources.Agent_NewBackupRequest_Failed_to_setup_CSV_file_report___0_EventMsg, ex.Message));
                }
              }

              // The session is disposed when the run ends. The reports and traffic monitor are
              // disposed first, and then old CSV reports are trimmed to the configured
              // `CsvReportsKeepLast` value.
              using (m_BackupSession)
              {
                using (backupSet)
                using (summary)
                using (monitor)
                {
                  // Cache cleanup and permission checks wait on this lock until the backup ends.
                  lock (m_LockObject)
                  {
                    PerformBackup(m_BackupSession);
                  }
                }

                int daysToKeep = ApplicationSettings.CsvReportsKeepLast;
                retention.Keep(csvRepoType, daysToKeep);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Only Running or Suspended move to Cancelling. The player's cancel flag then makes the
    /// request loop stop after the current request.
    /// </summary>
    public void CancelBackup()
    {
      lock (m_MonitorsSync)
      {
        if (m_Status == AgentStatus.Running || m_Status == AgentStatus.Suspended)
        {
          ChangeAndNotifyStatus(AgentStatus.Cancelling);
          m_Player.Cancel();
        }
      }
    }

    /// <summary>
    /// Only Suspended moves back to Running; other states are ignored.
    /// </summary>
    public void ResumeBackup()
    {
      lock (m_MonitorsSync)
      {
        if (m_Status == AgentStatus.Suspended)
        {
          ChangeAndNotifyStatus(AgentStatus.Running);
          m_Player.Resume();
        }
      }
    }

    /// <summary>
    /// Only Running moves to Suspended; other states are ignored.
    /// </summary>
    public void PauseBackup()
    {
      lock (m_MonitorsSync)
      {
        if (m_Status == AgentStatus.Running)
        {
          ChangeAndNotifyStatus(AgentStatus.Suspended);
          m_Player.Pause();
        }
      }
    }
#endregion

#region QUERY
    /// <summary>
    /// Returns null when no session has run yet; otherwise all failed-file groups, with no count
    /// limit.
    /// </summary>
    [CanBeNull]
    public Tuple<string, List<string>>[] GetFailedFiles()
    {
      lock (m_MonitorsSync)
      {
        return m_BackupSession?.Statistics.GetFailedFileGroups(Int32.MaxValue);
      }
    }

    /// <summary>
    /// Determines, whether the specified process (residing in the specified user context)
    /// has write permission for the specified directory
    /// </summary>
    public bool ProcessHasWritePermission(ProcessHasWritePermissionRequest request)
    {
      // Waits for any running backup, because it holds the same lock.
      lock (m_LockObject)
      {
        // The test runs under the account of the process with the given id.
        using (Impersonation.ImpersonateUserViaProcess(request.ProcessId))
        {
          try
          {
            // A new GUID as file name keeps the probe from touching an existing file. Any
            // exception, such as a missing folder or denied access, yields false.
            string testFilePath = Path.Combine(request.DirectoryPath, Guid.NewGuid().ToString());
            File.Create(testFilePath).Dispose();
            File.Delete(testFilePath);
            return true;
          }
          catch (Exception ex)
          {
            Log.Info(
              ex,
              "Username Testing: During test process {0} has not rights for folder {1}. Exception is {2}",
              request.ProcessId, request.DirectoryPath, ex.Message);

            return false;
          }
        }
      }
    }

    /// <summary>
    /// Reloads account settings and pushes them into the current session's throttler, so a running
    /// backup picks up new limits. Does nothing when no session exists.
    /// </summary>
    public void ReloadThrottlingSettings()
    {
      Log.Info("Called ReloadThrottlingSettings...");
      var session = m_BackupSession;
      if (session != null)
      {
        session.Account.ReloadSettings();
        session.Throttler.ReloadUserSettings(session.Account.Settings);
      }
    }

    public AgentStatus GetStatus()
    {
      return m_Status;
    }

    [CanBeNull]
    public BackupStateCounters GetBackupStatistics()
    {
      // Null when no session has run yet.
      return m_BackupSession?.Statistics.GetCurrentState();
    }

#endregion

#region Utils
    /// <summary>
    /// Returns the session only when the agent is busy and its final type is file-and-folder or
    /// Exchange. Because `&amp;&amp;` binds tighter than `||`, a running SQL session gives null,
    /// while a running Exchange session is returned.
    /// </summary>
    private IBackupSession GetSessionForShutDow()
    {
      IBackupSession session = m_BackupSession;
      if (session == null || m_Status == AgentStatus.None || session.BackupType.FinalBackupType() != BackupType.FileAndFolder && session.BackupType.FinalBackupType() != BackupType.Exchange)
        return null;
      return session;
    }

    /// <summary>
    /// Timer callback. It does nothing while a backup runs. Otherwise it polls, for each stored
    /// account, the remote policy and/or advanced settings according to the build flags. An
    /// exception ends the pass for the remaining accounts and is logged, and the timer keeps
    /// firing.
    /// </summary>
    private void CheckRemotePolicies(object state)
    {
      try
      {
        if (m_Status == AgentStatus.None)
        {
          Log.Info("Checking for new remote policies, settings.");

          foreach (Client.Library.Core.User.Account account in m_Account.LoadAll())
          {
            if (BuildSettings.PollRemotePolicy)
              CheckRemotePolicies(account);

            if (BuildSettings.PollAdvRemoteSettings)
              CheckAdvRemoteSetting(account);
          }
          Log.Info("Done checking for remote policies, settings.");
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Unhandled  exception while polling for remote policies.");
      }
    }

    /// <summary>
    /// Applies an ImageStream schedule only when the settings list at least one folder.
    /// </summary>
    private void CheckAdvRemoteSetting(Client.Library.Core.User.Account account)
    {
      Log.Info("RemotePolicy {0} Checking for new advanced remote settings (IS for example).", account.Login);

      var imageStreamRepository = new ImageStreamRepository();
      ImageStreamSettings imageStreamSettings = imageStreamRepository.GetSettings(account);
      if (imageStreamSettings?.ImageStreamFolders != null && imageStreamSettings.ImageStreamFolders.Count > 0)
      {
        ScheduledTaskIdentity schedulingIdentity = GetImageStreamScheduleIdentity(imageStreamSettings);
        var instuctions = new ImageStreamScheduleApplier(account);
        instuctions.ApplySchedule(schedulingIdentity, imageStreamRepository.GetFolders(account.Login, imageStreamSettings));
      }
    }

    /// <summary>
    /// Uses the configured run-as credentials when enabled; otherwise the current identity.
    /// </summary>
    private static ScheduledTaskIdentity GetImageStreamScheduleIdentity(ImageStreamSettings imageStreamSettings)
    {
      ScheduledTaskIdentity schedulingIdentity;
      if (imageStreamSettings.RunAsEnabled)
      {
        var credentials = new WindowsCredentials(
          imageStreamSettings.RunAsUsername,
          imageStreamSettings.RunAsPassword);

        schedulingIdentity =
          ScheduledTaskIdentity.FromCredentials(credentials);
      }
      else
      {
        schedulingIdentity = ScheduledTaskIdentity.Current();
      }
      return schedulingIdentity;
    }

    /// <summary>
    /// When a policy is returned and asks for the system account to scan personal folders but the
    /// account has no SID, it runs the existing scheduled task if that task has a principal user
    /// id, and applies the policy otherwise. Errors on that path are logged. All other policies are
    /// applied directly.
    /// </summary>
    private void CheckRemotePolicies(Client.Library.Core.User.Account account)
    {
      Log.Info("RemotePolicy {0} Checking for new remote policies", account.Login);

      var instructions = new FileFolderRemotePolicyApplier(account);
      AccountBackupPolicyInfo backupPolicy = instructions.RequestRemotePolicy();
      // ReSharper disable once InvertIf
      if (null != backupPolicy)
      {
        if (backupPolicy.UseSystemAccountForScanningUserPersonalFolders
            && string.IsNullOrEmpty(account.SID))
        {
          try
          {
            string name = TaskService.GetOnlineBackupTaskName(account.Login);
            using (SOS.Integration.Scheduler2.Scheduler scheduler = new SOS.Integration.Scheduler2.Scheduler())
            {
              Microsoft.Win32.TaskScheduler.Task task = scheduler.OpenTask(name);
              if (!string.IsNullOrEmpty(task?.Definition?.Principal?.UserId))
              {
                task.Run();
              }
              else
              {
                ApplyRemotePolicy(instructions, backupPolicy);
              }
            }
          }
          catch (Exception ex)
          {
            Log.Error(ex);
          }
        }
        else
        {
          ApplyRemotePolicy(instructions, backupPolicy);
        }
      }
    }

    /// <summary>
    /// Reads the Windows credentials from the policy, then refreshes the scheduled task with them.
    /// </summary>
    internal static void ApplyRemotePolicy(FileFolderRemotePolicyApplier instructions, AccountBackupPolicyInfo backupPolicy)
    {
      WindowsCredentials credentials = instructions.GetCredentialsFrom(backupPolicy);
      instructions.RefreshScheduledTask(backupPolicy, credentials);
    }

    /// <summary>
    /// Calls exist only in DEBUG builds. The name holds the login, type and one plus the count of
    /// queued requests with the same credentials and type, ending in STOP when no end time is set.
    /// All errors are swallowed.
    /// </summary>
    [Conditional("DEBUG")]
    private void SetThreadName(Request request)
    {
      try
      {
        string name = "HandleNextRequest";
        try
        {
          int index = m_Queue.Count == 0
                        ? 0
                        : m_Queue.ToArray().Count(x => x.Credo.Equals(request.Credo) && x.Type == request.Type);

          name = request.EndTime == default(DateTime)
                   ? string.Format("User={0} Type={1} Metric={2} STOP", request.Credo.Login, request.Type.Description(), index + 1)
                   : string.Format("User={0} Type={1} Metric={2} END={3}", request.Credo.Login, request.Type.Description(), index + 1, request.EndTime);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
        }

        Thread.CurrentThread.Name = name;
      }
      catch (Exception)
      {
        //ignore
      }
    }

    /// <summary>
    /// Raises the start events, then fails fast on a stored auth error or over-quota account. Next
    /// it cleans the fingerprint storage and runs the performer chosen for the session's options.
    /// Exceptions do not propagate. They are reported through `BackupCompleted` and `Error` events,
    /// and the last backup date is saved in every case.
    /// </summary>
    private void PerformBackup(IBackupSession session)
    {
      using (var operation = this.Operation())
      {
        operation.WriteStatisticsOnFinished = true;

        Operation.Statistics.Reset();
        Exception toThrowOnEnd = null;
        session.Bus.Event<Info>().Raise(string.Format(Resources.Agent_HandleBackup_Running__0__for__1_EventMsg, session.Name(), session.Account.Login));
        session.Bus.Event<BackupSessionCreated>().Raise(session);

        string selection = GetSelection(session);
        session.Bus.Event<BackupStarted>().Raise(
          new BackupStartedArgs(session.BackupType, session.Account.Login, selection, session.BackupSessionId));

        if (m_ExternalLibraryManager != null)
        {
          m_ExternalLibraryManager.Statistics = session.Statistics;
          m_ExternalLibraryManager.BackupsetId = session.Id;
        }

        try
        {
          if (session.AuthentificationException != null)
          {
            // An MFA device-not-authorized error is replaced by one with the localized message;
            // other auth errors are thrown as stored.
            var e = session.AuthentificationException as MfaAuthException;
            if (e != null && e.AuthState == SOS.Contracts.Infiniscale.DataContracts.Mfa.MfaAuthStateEnum.DeviceNotAuthorized)
              throw new MfaAuthException(Resources.DeviceIsNotAuthorized, SOS.Contracts.Infiniscale.DataContracts.Mfa.MfaAuthStateEnum.DeviceNotAuthorized);
            throw session.AuthentificationException;
          }

          if (session.Account.IsBackupBlockedDueToAccountOverQuota)
          {
            throw new CantBackupDueToOverQuotaException();
          }

          CleanupFingerprintStorage(session);

          var performer = operation.Operation(
            "Get corresponding BackupPerformer",
            () => GetBackupPerformer(session), 0, ReportLogModes.MONITOR);

          operation.Info("Running {0}", performer.GetType().Name);
          performer.RunBackup();

          // Exchange and SQL runs get one extra state push to monitors after the performer
          // finishes.
          if (session.BackupOption.Has(BackupOption.Exchange) || session.BackupOption.Has(BackupOption.Sql))
          {
            NotifyMonitors(m => m.NotifyBackupStateChanged(m_BackupSession.Statistics.GetCurrentState()));
          }

          // Checks monitor connections only after a run that did not throw.
          CheckConnections(null);
        }
        catch (LowBandwidthConnectionException ex)
        {
          // Since the last batching was cancelled due to low bandwidth, we reset the transaction size
          // so the next batching will start with a smaller transaction.
          toThrowOnEnd = ex;
          m_Transfer =  DefaultTransfer();
        }
        catch (Exception ex)
        {
          toThrowOnEnd = ex;
        }
        finally
        {
          new LastBackupDateRepository().Save(session.Account.Login, session.BackupType);

          if (toThrowOnEnd == null)
          {
            session.Bus.Event<BackupCompleted>().Raise(new BackupCompletedArgs(session.Account.Login, session.BackupType));
          }
          else
          {
            // Failed runs are marked as needing a report before completion is announced.
            m_BackupSession.IsReportRequired = true;
            session.Bus.Event<BackupCompleted>().Raise(new BackupCompletedArgs(session.Account.Login, session.BackupType, toThrowOnEnd.AllMessages(), toThrowOnEnd));
            operation.Error(toThrowOnEnd, toThrowOnEnd.Message);
            session.Bus.Event<Error>().Raise(toThrowOnEnd.FriendlyMessage());
          }

          // When the session's end time has passed, the backup is cancelled and all queued
          // requests are dropped.
          if (session.IsEndTimeReached(DateTime.Now))
          {
            CancelBackup();
            lock (m_MonitorsSync)
            {
              m_Queue.Clear();
            }
          }
        }
      }

    }

    /// <summary>
    /// Options are checked in a fixed order: Exchange, SQL, bare metal, then ImageStream. For
    /// example, a session with both Exchange and SQL gets the Exchange performer. A matching option
    /// whose feature is disabled throws `ArgumentException`. ImageStream only requires the
    /// advanced-folder feature and still uses the file performer.
    /// </summary>
    private IBackupPerformer GetBackupPerformer(IBackupSession session)
    {
      var ex = new ArgumentException(Resources.Agent_CantBackupDueToAccountEnabledFeatures);

      if (session.BackupOption.Has(BackupOption.Exchange))
      {
        if (!session.Account.EnabledFeatures.Exchange)
          throw ex;

        return new MSExchangeBackupPerformer(session);
      }

      if (session.BackupOption.Has(BackupOption.Sql))
      {
        if (!session.Account.EnabledFeatures.Sql)
          throw ex;

        return new MSSqlBackupPerformer(session);
      }

      if (session.BackupOption.Has(BackupOption.BareMetal))
      {
        if (!session.Account.EnabledFeatures.BareMetal)
          throw ex;

        return new ParagonBackupPerformer(session);
      }

      if (session.BackupOption.Has(BackupOption.ImageStream))
      {
        if (!session.Account.EnabledFeatures.AdvancedFolder)
          throw ex;
      }

      return new  FileBackupPerformer(session, m_ExternalLibraryManager);
    }

    /// <summary>
    ///   Returns the path of the first selected ImageStream unit, or an empty string.
    /// </summary>
    private static string GetSelection(IBackupSession session)
    {
      if (!session.BackupOption.Has(BackupOption.ImageStream) || session.Account == null)
      {
        return string.Empty;
      }

      // `session.Id` here is the already resolved id, since `HandleBackup` replaces numeric
      // ImageStream folder ids before the run.
      List<ImageStreamFolderUnit> selectedUnits = new ImageStreamRepository().Load(session.Account, session.ImageStreamSettings, session.Id);
      if (selectedUnits == null || selectedUnits.Count == 0)
      {
        return string.Empty;
      }

      DataUnit firstUnit = selectedUnits[0];
      return firstUnit.Path();
    }

    /// <summary>
    /// A cleanup failure is logged and does not stop the backup. The completion message is raised
    /// in either case.
    /// </summary>
    private void CleanupFingerprintStorage([NotNull]IBackupSession session)
    {
      try
      {
        session.Bus.Event<Info>().Raise(Resources.CleanupFingerprintStorage);
        var cleaner = new FingerprintCleaner(session);
        cleaner.CleanDeletedFiles();
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
      finally
      {
        session.Bus.Event<Info>().Raise(Resources.CleanupFingerprintStorageCompleted);
      }
    }

    /// <summary>
    /// Does nothing when the status is unchanged. Each monitor's callback runs on its own task, so
    /// a slow monitor does not hold up the caller. A faulted callback is only logged by the
    /// continuation.
    /// </summary>
    private void ChangeAndNotifyStatus(AgentStatus status)
    {
      if (m_Status != status)
      {
        lock (m_MonitorsSync)
        {
          m_Status = status;
        }

        m_EventBus.Event<AgentStateChanged>().Raise(ToAgentState(status));

        NotifyMonitors(m =>
        {
          Task.Factory.StartNew(() => m.StatusChanged(status))
            .ContinueWith(
              task => Log.Error(task.Exception, "NotifyMonitors statusChanged exception ocurred. "),
              TaskContinuationOptions.OnlyOnFaulted);
        });
      }
    }

    /// <summary>
    /// Any unknown status maps to None.
    /// </summary>
    private static AgentState ToAgentState(AgentStatus status)
    {
      switch (status)
      {
        case AgentStatus.Cancelling:
          return AgentState.Cancelling;
        case AgentStatus.Running:
          return AgentState.Running;
        case AgentStatus.Suspended:
          return AgentState.Suspended;
        case AgentStatus.None:
          return AgentState.None;
        default:
          return AgentState.None;
      }
    }

    /// <summary>
    /// Makes up to 5 attempts, checking for cancel before each one and waiting 3 s after a failed
    /// attempt that leaves retries. An `AuthException` returns null at once with no retry, and so
    /// does an MFA error when a callback is given. Other errors retry: three failures and then a
    /// success return the account after about 9 s. The final warning is raised only when all five
    /// attempts failed.
    /// </summary>
    private Client.Library.Core.User.Account Authenticate(Credentials credo, Action<Exception> errorCallback = null)
    {
      var tries = 5;
      while (tries > 0)
      {
        if (m_Player.IsCanceled())
          return null;

        m_EventBus.Event<Info>().Raise(string.Format(Resources.Agent_Authenticate_Authenticating__0__EventMsg, credo.Login));

        try
        {
          Client.Library.Core.User.Account acc = m_Auth.Auth(credo);
          m_EventBus.Event<Info>().Raise(Resources.Agent_Authenticate_Authentication_is_successful_EventMsg);
          return acc;
        }
        catch (AuthException ex)
        {
          Log.Warn(ex.Message);
          m_EventBus.Event<Warn>().Raise(ex.Message);
          return null;
        }
        catch (Exception ex)
        {
          if (ex is MfaAuthException && errorCallback != null)
          {
            Log.Warn(ex.Message);
            errorCallback(ex);
            m_EventBus.Event<Warn>().Raise(ex.Message);
            return null;
          }

          --tries;

          Log.Error(ex);
          m_EventBus.Event<Error>().Raise(ex.FriendlyMessage());

          if (tries > 0)
          {
            m_EventBus.Event<Warn>().Raise(string.Format(Resources.Agent_Authenticate_Will_try_to_authenticate__0__more_times_EventMsg, tries));
            Thread.Sleep(3000);
          }
        }
      }

      if (tries == 0)
      {
        m_EventBus.Event<Warn>().Raise(Resources.AuthenticationFailed);
      }
      return null;
    }

    /// <summary>
    /// Called by the timer and after successful runs. While a session exists, it pings each monitor
    /// under the lock. If any ping fails, it removes every monitor whose channel is no longer
    /// Opened. Monitors that are not communication objects are never removed here.
    /// </summary>
    private void CheckConnections(object state)
    {
      bool logged = false;
      lock (m_MonitorsSync)
      {
        for (int i = 0; i < m_Monitors.Count; i++)
        {
          try
          {
            if(m_BackupSession != null)
            {
              m_Monitors[i].GetMonitor().Ping(null);
              Log.Debug("Pinging... {0}", i);
            }
          }
          catch (Exception ex)
          {
            logged = true;
            Log.Warn("Connection isn't active. Error: {0}", ex.Message);
          }
        }

        if (logged)
        {
          IAgentMonitor[] monitors = m_Monitors.Select(m => m.GetMonitor()).ToArray();
          for (int i = 0; i < monitors.Length; i++)
          {
            IAgentMonitor monitor = monitors[i];
            var ico = monitor as ICommunicationObject;
            if (ico != null)
            {
              if (ico.State != CommunicationState.Opened)
              {
                MonitorEntry toRemove = m_Monitors.FirstOrDefault(e => e.GetMonitor() == monitor);
                if (toRemove != null)
                  m_Monitors.Remove(toRemove);
                if (Log.IsDebugEnabled)
                  Log.Debug("Connection was closed.  CommunicationState = {0}", ico.State);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Snapshots the monitors under the lock and calls them outside it, so a slow callback does not
    /// block `Connect` or `Disconnect`. When any call fails, monitors whose channel is no longer
    /// Opened are removed. An exception does not stop delivery to the others.
    /// </summary>
    private void NotifyMonitors(Action<IAgentMonitor> action)
    {
      var monitorsCopy = new List<MonitorEntry>();

      lock (m_MonitorsSync)
      {
        monitorsCopy.AddRange(m_Monitors);
      }

      var logged = false;
      foreach (MonitorEntry entry in monitorsCopy)
      {
        try
        {
          action(entry.GetMonitor());
        }
        catch (Exception ex)
        {
          logged = true;
          Log.Error(ex);
        }
      }

      if (logged)
      {
        lock (m_MonitorsSync)
        {
          IAgentMonitor[] monitors = m_Monitors.Select(m => m.GetMonitor()).ToArray();
          for (int i = 0; i < monitors.Length; i++)
          {
            IAgentMonitor monitor = monitors[i];
            var ico = monitor as ICommunicationObject;
            if (ico != null)
            {
              if (ico.State != CommunicationState.Opened)
              {
                MonitorEntry toRemove = m_Monitors.FirstOrDefault(e => e.GetMonitor() == monitor);
                if (toRemove != null)
                  m_Monitors.Remove(toRemove);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Detaches itself and removes the monitor registered with the faulted channel.
    /// </summary>
    private void Channel_Faulted(object sender, EventArgs e)
    {
      var channel = (IContextChannel)sender;
      channel.Faulted -= Channel_Faulted;
      lock (m_MonitorsSync)
      {
        var entry = m_Monitors.FirstOrDefault(x => x.GetChannel() == channel);
        if (entry != null)
          m_Monitors.Remove(entry);
      }

      if (Log.IsWarnEnabled)
        Log.Warn("Connection  {0} was closed and has CommunicationState = '{1}'.", channel.LocalAddress.Uri, channel.State);
    }

    /// <summary>
    /// Detaches itself and removes the monitor registered with the closing channel.
    /// </summary>
    private void Channel_Closing(object sender, EventArgs e)
    {
      var channel = (IContextChannel)sender;
      channel.Closing -= Channel_Closing;
      lock (m_MonitorsSync)
      {
        var entry = m_Monitors.FirstOrDefault(x => x.GetChannel() == channel);
        if (entry != null)
          m_Monitors.Remove(entry);
      }

      if (Log.IsWarnEnabled)
        Log.Warn("Connection  {0} was closed and has CommunicationState = '{1}'.", channel.LocalAddress.Uri, channel.State);
    }
#endregion

#region Properties
    /// <summary>
    /// Null is rejected. The new service is used by later authentications; a remote-control manager
    /// created earlier keeps the instance it was given.
    /// </summary>
    public IAuth AuthService
    {
      get { return m_Auth; }
      set
      {
        Guard.AgainstNull(value, "value");
        m_Auth = value;
      }
    }

    public int MonitorsCount
    {
      get
      {
        lock (m_MonitorsSync)
        {
          return m_Monitors.Count;
        }
      }
    }
#endregion

#region IDisposable
    public void Dispose()
    {
      // Both timers are stopped first so neither callback starts during the rest of disposal.
      m_RemotePolicyTimer?.Dispose();
      m_ConnectionTimer?.Dispose();
      // A session whose run has ended was disposed when it ended.
      if (m_Status != AgentStatus.None)
        m_BackupSession?.Dispose();
    }
#endregion

#region event Handlers
    private void LogWarn(string s)
    {
      Log.Warn(s);
    }

    private void LogError(string s)
    {
      Log.Error(s);
    }

    /// <summary>
    /// Like the file and database handlers below, this ignores its arguments and only triggers the
    /// throttled state refresh.
    /// </summary>
    private void OnBytesProgress(string file, long bytes)
    {
      OnBytesUploaded(0);
    }

    private void OnFileStarted(string file, long bytes, FileStatus status)
    {
      OnBytesUploaded(0);
    }

    private void OnFileStatusChanged(string file, FileStatus status)
    {
      OnBytesUploaded(0);
    }

    private void OnFileUploaded(FileUploadedArgs e)
    {
      OnBytesUploaded(0);
    }

    private void OnFileProcessed(string file, long bytes)
    {
      OnBytesUploaded(0);
    }

    private void OnFileUnchanged(long files, long bytes)
    {
      OnBytesUploaded(0);
    }

    private void OnBackupStarted(BackupStartedArgs e)
    {
      NotifyMonitors(m => m.BackupSessionStarted(e.Type, e.Login));
    }

    /// <summary>
    /// For each monitor, `ReloadAllStatisticsCore` pushes state to all monitors before that monitor
    /// gets the completion. With 3 monitors, each therefore receives the state 3 times.
    /// </summary>
    private void OnBackupCompleted(BackupCompletedArgs e)
    {
      NotifyMonitors(
        m =>
        {
          ReloadAllStatisticsCore();
          m.BackupSessionCompleted(e.Type, e.Username, e.ErrorMessage);
        });
    }

    private void OnWarn(string e)
    {
      NotifyMonitors(m => m.Notify(MessageType.Warn, e));
    }

    private void OnBytesToProcess(long cacheBytesToProcess)
    {
      // Forwards the total number of bytes to process to every monitor.
      NotifyMonitors(m => m.SetBytesToProcess(cacheBytesToProcess));
    }

    private void OnDatabaseUploaded(string login, long uploadCount, long skippedCount)
    {
      OnBytesUploaded(0);
    }

    /// <summary>
    /// Logs the failing login and description at debug level, then refreshes monitors like the
    /// other progress handlers.
    /// </summary>
    private void OnDatabaseFailed(string login, string description)
    {
      Log.Debug("+++++++++++++++DatabaseFailed+++++++++++++login={0} description={1}++++++++++++++++++++++++",
        login, description);
      OnBytesUploaded(0);
    }

    #endregion
  }
}

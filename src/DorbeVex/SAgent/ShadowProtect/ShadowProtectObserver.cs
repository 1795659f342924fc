/*
 * Watches, through WMI process creation and deletion events, for the backup process named by
 * ProcessToTrack, and while it runs reports its backup jobs through per-job watchers. When the
 * process appears, the observer reads the license serial from a new wrapper, finds a stored
 * account holding a matching license, and then polls the wrapper's jobs on a timer (first tick
 * after 2 s, then every 5 s). A running backup job gets a ShadowProtectJobWatcher that raises
 * BackupStarted and progress events, and a job that stops running has its final status set and is
 * completed and disposed. Observation ends once the process is gone and no job is running. Either
 * the stop event or a timer tick can trigger that end, so isObserving and isFinishing are changed
 * under the sync lock.
 */
namespace DorbeVex.SAgent.ShadowProtect
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Threading;
    using SOS.Contracts.Infiniscale.UserAccount;
    using SOS.SharedContext.Logging;
    using DorbeVex.Client.Library.AppServices;
    using DorbeVex.Client.Library.Core.User;
    using DorbeVex.Client.Library.Repositories;
    using DorbeVex.SAgent.ShadowProtect.ImportClassWrappers;

    public class ShadowProtectObserver
    {
        /// <summary>
        /// Both WMI queries poll every 5 seconds (WITHIN 5) for a Win32_Process instance whose Name
        /// equals ProcessToTrack.
        /// </summary>
        private ManagementEventWatcher processStartEvent;
        private ManagementEventWatcher processStopEvent;
        private Timer timer;
        /// <summary>
        /// Keyed by the Guid built from the job's ID; ResetJobWatchers replaces it with an empty
        /// dictionary when an observation starts and when it ends.
        /// </summary>
        private Dictionary<Guid, ShadowProtectJobWatcher> jobWatchers;
        private ShadowProtectWrapper shadowProtect;
        /// <summary>
        /// isObserving becomes true only after a licensed account is found. isFinishing is true
        /// while EndObservationIfRequired tears down, and makes timer ticks return early.
        /// </summary>
        private volatile bool isObserving;
        private volatile bool isFinishing;
        private Client.Library.Core.User.Account account;
        private object sync = new object();

        private static readonly ILog log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        public ShadowProtectObserver() {}

        public void Start()
        {
            try
            {
                processStartEvent = new ManagementEventWatcher(
                    string.Format("SELECT * FROM __InstanceCreationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_process' AND TargetInstance.Name='{0}'",
                        ProcessToTrack));
                processStopEvent = new ManagementEventWatcher(
                    string.Format("SELECT * FROM __InstanceDeletionEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_process' AND TargetInstance.Name='{0}'",
                        ProcessToTrack));

                // Checked before the watchers start, so a backup that is already running when
                // Start is called is observed too; the creation event only reports processes
                // started later.
                if (IsShadowProtectBackupRunning)
                    StartNewObservation();

                processStartEvent.EventArrived += processStartEvent_EventArrived;
                processStartEvent.Start();
                processStopEvent.EventArrived += processStopEvent_EventArrived;
                processStopEvent.Start();
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so Start itself does not throw.
                log.Error(e, "ShadowProtect observer start failed");
            }
        }

        private bool IsShadowProtectBackupRunning
        {
            get
            {
                // GetProcessesByName matches the name without its extension; the Process objects
                // are disposed at once because only their count is used.
                var processes = Process.GetProcessesByName(ProcessToTrack);
                foreach (var process in processes) process.Dispose();
                return processes.Length > 0;
            }
        }

        protected virtual string ProcessToTrack { get { return "SPBackup"; } }

        /// <summary>
        /// WMI events arrive on their own thread, so this handler and the stop handler can run
        /// alongside timer ticks.
        /// </summary>
        private void processStartEvent_EventArrived(object sender, EventArrivedEventArgs e)
        {
            StartNewObservation();
        }

        private void processStopEvent_EventArrived(object sender, EventArrivedEventArgs e)
        {
            EndObservationIfRequired();
        }

        /// <summary>
        /// Start events that arrive while already observing are ignored. If the wrapper is invalid,
        /// the serial is empty, or no account matches, the method returns with isObserving still
        /// false, so the next start event tries again from scratch.
        /// </summary>
        protected virtual void StartNewObservation()
        {
            if (isObserving)
            {
                log.Info("ShadowProtect backup new job start detection skipped - already observing");
                return;
            }

            log.Info("ShadowProtect backup process detected - observer is starting");

            ResetJobWatchers();
            // Each observation uses a new wrapper; its Jobs list is what ObserveJobs and
            // EndObservationIfRequired read.
            shadowProtect = new ShadowProtectWrapper();
            if (!shadowProtect.IsValid)
                return;

            var serial = shadowProtect.GetSerial();
            if (string.IsNullOrEmpty(serial))
            {
                log.Error("ShadowProtect license to agent association has failed - backup jobs will not be registered on Central Management");
                return;
            }

            // Kept in a field because every job watcher created in ObserveJobs is given this
            // account.
            account = GetLicensedAccount(serial);
            if (account == null)
            {
                log.Info("ShadowProtect license was not found on any of logged accounts - backup jobs will not be registered on Central Management");
                return;
            }

            lock (sync)
                isObserving = true;

            // A timer left from an earlier observation was stopped with Timeout.Infinite, so it is
            // re-armed with Change rather than replaced.
            if (timer == null)
                timer = new Timer(ObserveJobs, null, 2000, 5000);
            else
                timer.Change(2000, 5000);
        }

        /// <summary>
        /// Runs from the process stop event and at the end of every timer tick. It finishes only
        /// when the process is gone, an observation is active and not already finishing, and no job
        /// reports IsRunning.
        /// </summary>
        private void EndObservationIfRequired()
        {
            if (IsShadowProtectBackupRunning)
                return;

            if (!isObserving || isFinishing)
                return;

            if (shadowProtect.Jobs.Any(job => job.IsRunning))
                return;

            // Checked again under the lock, so the WMI stop event and a timer tick cannot both
            // finish the same observation.
            lock (sync)
            {
                if (!isObserving || isFinishing)
                    return;
                isFinishing = true;
            }

            try
            {
                log.Info("ShadowProtect backup process shutdown detected - observer is finishing");
                // Stopping the timer first keeps new ticks from starting while the remaining
                // watchers are completed.
                timer.Change(Timeout.Infinite, Timeout.Infinite);

                // A job that stopped between the last tick and now still has its watcher
                // registered, so it gets its final status and a completion here.
                foreach (var job in shadowProtect.Jobs)
                {
                    ShadowProtectJobWatcher jobWatcher;
                    if (jobWatchers.TryGetValue(new Guid(job.ID), out jobWatcher))
                    {
                        jobWatcher.Job.Status = (ShadowProtectJobStatus)job.Status;
                       BackupCompleted(jobWatcher);
                    }
                }

                ResetJobWatchers();
            }
            finally
            {
                // Clearing both flags in finally lets a later start event begin a new observation
                // even if completing a watcher threw.
                lock (sync)
                {
                    isObserving = false;
                    isFinishing = false;
                }
            }
        }

        /// <summary>
        /// Virtual, so a subclass can supply its own repository and auth service to
        /// GetLicensedAccount.
        /// </summary>
        protected virtual IAccountRepository GetAccountRepository()
        {
            return new AccountRepository(SOS.Client.Core.DB.DB.Config());
        }

        protected virtual IAuth GetAuthService()
        {
            return new AuthService();
        }

        /// <summary>
        /// Loads every stored account and asks the auth service for each one's licenses. The first
        /// account that holds an SBE or SPE license whose serial equals the given one, ignoring
        /// case, is refreshed and returned. An account whose check throws is logged and skipped,
        /// and null means no account matched.
        /// </summary>
        protected Client.Library.Core.User.Account GetLicensedAccount(string serial)
        {
            var accountRepository = GetAccountRepository();
            var authService = GetAuthService();

            var accounts = accountRepository.LoadAll();
            foreach(var account in accounts)
            {
                try
                {
                    var licenses = authService.GetLicenses(account.Credentials);
                    if (licenses.Any(l => (l.Product == Products.SBE || l.Product == Products.SPE) &&
                            l.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase)))
                    {
                        account.RefreshInformation(authService, false);
                        return account;
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, "ShadowProtect Failed to check licenses for login '{0}'", account.Login);
                }
            }
            return null;
        }

        /// <summary>
        /// Disposes every current watcher before swapping in an empty dictionary; on the first call
        /// the field is still null and is simply created.
        /// </summary>
        private void ResetJobWatchers()
        {
            if (jobWatchers != null)
            {
                foreach (var jobWatcher in jobWatchers.Values)
                    jobWatcher.Dispose();
                jobWatchers.Clear();
            }
            jobWatchers = new Dictionary<Guid, ShadowProtectJobWatcher>();
        }

        /// <summary>
        /// Timer callback. For each running backup job it sums the progress of all tasks and
        /// reports the average, creating a watcher the first time one of the job's tasks is
        /// running. For a job that is no longer running, it completes and removes the job's
        /// watcher. Errors are logged and do not stop the closing EndObservationIfRequired call.
        /// </summary>
        private void ObserveJobs(object state)
        {
            if (isFinishing)
                return;

            try
            {
                foreach (var job in shadowProtect.Jobs)
                {
                    var jobGuid = new Guid(job.ID);

                    if (job.IsRunning)
                    {
                        if (!job.IsBackup)
                            continue; //ignore other then backup jobs

                        var tasks = job.Tasks;
                        int jobProgress = 0; //aggregated progress of all tasks for one job
                        int tasksCount = 0;

                        foreach (var task in tasks)
                        {
                            tasksCount++;

                            if (task.IsRunning)
                            {
                                // A watcher is created only once a task is actually running, so a
                                // job whose tasks are all idle gets no watcher and no progress
                                // events.
                                if (!jobWatchers.ContainsKey(jobGuid))
                                {
                                    var backupJob = shadowProtect.GetBackupJobById(job.ID);
                                    // When the wrapper finds no backup job for the ID, the watcher
                                    // gets an empty volume list.
                                    var volumes = backupJob == null ? new string[] {} : backupJob.Volumes;

                                    var jobWatcher = new ShadowProtectJobWatcher(new ShadowProtectJob(jobGuid, job.Description, volumes), account);
                                    if (!jobWatchers.ContainsKey(jobGuid))
                                    {
                                        jobWatchers.Add(jobGuid, jobWatcher);
                                        // Raised only when the watcher is first added, so
                                        // BackupStarted fires once per job per observation.
                                        jobWatcher.EventBus.Event<Client.Library.Events.BackupStarted>().Raise(
                                            new Client.Library.Events.BackupStartedArgs(jobWatcher.Job.BackupType, string.Empty, jobWatcher.Job.Name, Guid.Empty));
                                    }
                                }
                            }

                            // Progress is summed over every task, running or not; image names are
                            // recorded only once the job has a watcher.
                            jobProgress += task.Progress;
                            if (jobWatchers.ContainsKey(jobGuid))
                                jobWatchers[jobGuid].Job.AddImageName(task.ImageName);
                        }

                        // Integer average: tasks at 40 and 80 give 120 / 2 = 60. The tasksCount >
                        // 0 check avoids dividing by zero for a job with no tasks.
                        if (tasksCount > 0 && jobWatchers.ContainsKey(jobGuid))
                            jobWatchers[jobGuid].EventBus.Event<Client.Library.Events.ProgressPercent>().Raise(jobProgress / tasksCount);
                    }
                    else
                    {
                        ShadowProtectJobWatcher jobWatcher;
                        if (jobWatchers.TryGetValue(jobGuid, out jobWatcher))
                        {
                            jobWatcher.Job.Status = (ShadowProtectJobStatus)job.Status;
                            BackupCompleted(jobWatcher);
                            // Removing the watcher keeps EndObservationIfRequired from completing
                            // the same job a second time.
                            jobWatchers.Remove(jobGuid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            EndObservationIfRequired();
        }

        /// <summary>
        /// Completion is signalled before disposal, so the watcher can still raise its events.
        /// </summary>
        private void BackupCompleted(ShadowProtectJobWatcher jobWatcher)
        {
            jobWatcher.BackupCompleted();
            jobWatcher.Dispose();
        }
    }
}

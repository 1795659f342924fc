/*
 * Reports the progress and outcome of a backup to central management as a stream of events. A
 * BackupStarted message on the event bus stores the session id, job name and backup type, and
 * loads the settings. When event sending is enabled with a positive ping interval, it also starts
 * a timer that emits ProgressPulse events and a background worker that drains a queue. SendEvent
 * builds each event from the shared statistics and queues it, and Work forwards queued events
 * until it takes a null end marker. Dispose comes last: it queues the outcome event and the end
 * marker, then waits for the worker.
 */
namespace DorbeVex.SAgent.CM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using JetBrains.Annotations;

    using SOS.Client.Core.EventBus;
    using SOS.Client.DebugLogging;
    using SOS.Contracts.CentralManagement.DataContracts;

    using DorbeVex.Client.Library;
    using DorbeVex.Client.Library.CM;
    using DorbeVex.Client.Library.Core.User;
    using DorbeVex.Client.Library.Events;
    using DorbeVex.Client.Library.Tools;
    using DorbeVex.SAgent.Contracts;

    using SettingsType = SOS.Contracts.CentralManagement.DataContracts.Settings;

    public sealed class CentralManagementBackupEventSender : CentralManagementEventSender, IDisposable
    {
        /// <summary>
        /// Guards eventQueue between its producers (bus handler, timer callback, Dispose) and the
        /// worker; Enqueue pulses it and Work waits on it while the queue is empty.
        /// </summary>
        private readonly object eventQueueLocker = new object();
        private readonly IBackupStatistics statistics;
        /// <summary>
        /// Serializes the BackupStarted handler with Dispose, so setup cannot interleave with
        /// shutdown.
        /// </summary>
        private readonly object isDisposedLocker = new object();
        private Queue<Event> eventQueue = new Queue<Event>();

        private Guid backupSessionId = Guid.Empty;
        /// <summary>
        /// MinValue means no BackupStarted has been sent yet; while it holds, SendEvent leaves
        /// BackupDuration unset.
        /// </summary>
        private DateTime backupStartTime = DateTime.MinValue;
        private bool isDisposed;
        private EventBackupType eventBackupType;
        private bool isScheduled;
        /// <summary>
        /// Gate checked by SendEvent: set true once a start is sent, and set false by the worker at
        /// the end marker, after which later SendEvent calls return without queuing. It is read
        /// from the timer callback and worker threads, hence volatile.
        /// </summary>
        private volatile bool canRun;
        private string jobName;
        private Thread sendEventThread;
        private SettingsType settings;
        private Timer sendPeriodic;

        public CentralManagementBackupEventSender(
            [NotNull] Account account,
            [NotNull] IBackupStatistics statistics,
            [NotNull] IEventBus eventBus)
            : base(account)
        {
            Guard.AgainstNull(statistics, "statistics");
            Guard.AgainstNull(eventBus, "eventBus");

            this.statistics = statistics;

            // Each BackupStarted resets the session id, and the queue unless a previous backup is
            // still sending; a missing session id is replaced by a new one.
            eventBus.Event<BackupStarted>()
                .Subscribe(
                    e =>
                    {
                        lock (this.isDisposedLocker)
                        {
                            // A start that arrives after Dispose is dropped, so no timer or worker
                            // is created that Dispose would no longer stop.
                            if (this.isDisposed)
                            {
                                return;
                            }

                            // If a previous backup is still running in this sender, it is reported
                            // successful under its own id and name before the new start is sent,
                            // and the queue, timer and worker are reused.
                            var wasRunning = this.canRun;
                            if (wasRunning)
                            {
                                this.SendEvent(EventType.BackupSuccessful);
                            }

                            // These fields are set before any BackupStarted event is built,
                            // because SendEvent copies them into every event.
                            this.isScheduled = e.Type.HasAll(BackupType.Scheduled);
                            this.eventBackupType = e.Type.ToEventBackupType();
                            // Example: a start carrying Guid.Empty gets a fresh Guid, so every
                            // event and file-level detail of that run shares one non-empty
                            // BackupId.
                            this.backupSessionId = e.BackupSessionId == Guid.Empty
                                                   ? Guid.NewGuid()
                                                   : e.BackupSessionId;
                            this.jobName = e.JobName;

                            if (wasRunning)
                            {
                                this.SendEvent(EventType.BackupStarted);
                                return;
                            }

                            this.eventQueue = new Queue<Event>();

                            // Without settings the sender stays idle: canRun is never set, so
                            // SendEvent returns early on every later call, including the final one
                            // from Dispose.
                            this.settings = this.GetSettings();
                            if (this.settings == null)
                            {
                                return;
                            }

                            var interval = this.settings.PingInterval;

                            if (this.Log.IsInfoEnabled)
                            {
                                this.Log.Info("LogClientDebugStatistics: {0}, LogClientDebugStatisticsInterval {1} sec", this.settings.DoSendEvents, interval);
                            }

                            if (this.settings.DoSendEvents)
                            {
                                // A non-positive interval returns before canRun is set, so no
                                // events at all are sent for this backup, not just the pulses.
                                if (interval <= 0)
                                {
                                    this.Log.Warn("Event sending is enabled, but the interval is set to zero or a negative value. Skipping periodic event sending.");
                                    return;
                                }

                                // The due time and the period are both the ping interval in
                                // milliseconds; e.g. PingInterval 30 gives the first ProgressPulse
                                // after 30000 ms and then one every 30000 ms. The callback runs on
                                // a thread-pool thread outside both locks.
                                this.sendPeriodic = new Timer(
                                    f => this.SendEvent(EventType.ProgressPulse),
                                    null,
                                    interval * 1000,
                                    interval * 1000);

                                // As a background thread the worker cannot keep the process alive;
                                // Dispose joins it after queuing the end marker.
                                this.sendEventThread = new Thread(this.Work) { IsBackground = true };
                                this.sendEventThread.Start();
                            }

                            // canRun must be true before this BackupStarted, or SendEvent would
                            // discard it. When DoSendEvents is false it is still set, but
                            // SendEvent returns on the settings check.
                            this.canRun = true;
                            this.SendEvent(EventType.BackupStarted);
                        } // lock (isDisposedLocker)
                    });
        }

        public void Dispose()
        {
            lock (this.isDisposedLocker)
            {
                this.isDisposed = true;

                if (this.sendPeriodic != null)
                {
                    this.sendPeriodic.Dispose(); // no more periodic events after this point
                }

                if (this.eventQueue != null)
                {
                    // Failure is checked last, so it wins: a backup flagged both canceled and
                    // failed reports BackupFailed, and neither flag gives BackupSuccessful.
                    var type = EventType.BackupSuccessful;
                    if (this.statistics.IsBackupCanceled)
                    {
                        type = EventType.BackupCanceled;
                    }

                    if (this.statistics.IsBackupFailed)
                    {
                        type = EventType.BackupFailed;
                    }

                    this.SendEvent(type);
                }

                // The end marker follows the outcome event in the queue, so the worker forwards
                // that event before it stops, and Join returns only after both are taken.
                this.Enqueue(null); // send end marker

                if (this.sendEventThread != null)
                {
                    this.sendEventThread.Join(); // at this point, a worker could send a scheduled ping event after the end queue event
                }
            } // lock (isDisposedLocker)
        }

        private void SendEvent(EventType eventType)
        {
            // All three conditions must hold; before a start, after the end marker, or with
            // sending disabled, the call is a no-op.
            if (this.settings == null || !this.settings.DoSendEvents || !this.canRun)
            {
                return;
            }

            var e = this.BuildBaseEvent();
            e.EventType = eventType;
            e.IsScheduled = this.isScheduled;
            e.EventBackupType = this.eventBackupType;
            e.BackupId = this.backupSessionId.ToString();
            e.BackupSummary = this.statistics.BackupSummary;
            e.JobName = this.jobName;
            e.Progress = this.statistics.ProgressPercent;

            // Duration is whole seconds from the last BackupStarted to the event's ClientDate,
            // truncated by the cast; e.g. 0.4 s truncates to 0 and is raised to 1.
            if (this.backupStartTime != DateTime.MinValue)
            {
                e.BackupDuration = (long)(e.ClientDate - this.backupStartTime).TotalSeconds;
                if (e.BackupDuration == 0)
                {
                    e.BackupDuration = 1; // Prevent division by zero errors in CM.
                }
            }

            switch (eventType)
            {
                case EventType.BackupStarted:
                     // The start time is recorded after the duration step. So the first
                     // BackupStarted carries no duration, and a restart while running carries the
                     // previous run's duration before the clock is reset.
                     this.backupStartTime = DateTime.Now;
                     break;

                case EventType.ProgressPulse:
                case EventType.BackupCanceled:
                case EventType.BackupFailed:
                case EventType.BackupSuccessful:
                    {
                        // detailed summaries only on progress or final events
                        var dbstat = this.statistics as IDatabaseBackupStatistics;
                        if (dbstat != null)
                        {
                            // For database backups the error count is failed plus unavailable
                            // databases, e.g. 2 failed and 1 unavailable gives 3, while the size
                            // still comes from FailedFilesSize.
                            e.ErrorFilesCount = dbstat.FailedDatabaseCount + dbstat.UnavailableDatabasesCount;
                            e.ErrorFilesSize = this.statistics.FailedFilesSize;
                        }
                        else
                        {
                            e.ErrorFilesCount = this.statistics.FailedFilesCount;
                            e.ErrorFilesSize = this.statistics.FailedFilesSize;
                        }

                        e.UploadedFilesCount = this.statistics.UploadedFilesCount;
                        e.UploadedFilesSize = this.statistics.UploadedFilesSize;
                        e.UnchangedFilesCount = this.statistics.UnchangedFilesCount;
                        e.UnchangedFilesSize = this.statistics.UnchangedFilesSize;
                        e.TotalFilesCount = this.statistics.TotalFilesCount;
                        e.TotalFilesSize = this.statistics.TotalFilesSize;
                        // Each detail list holds at most 100 error descriptions, each with up to
                        // 1000 affected items.
                        e.FileLevelErrorsDetails = this.BuildFileLevelErrorDetails(1000);
                        e.FileLevelWarningDetails = this.BuildFileLevelWarningDetails(1000);

                        e.ModifiedFilesCount = this.statistics.ModifiedFilesCount;
                        e.ModifiedFilesSize = this.statistics.ModifiedFilesSize;
                    }

                    break;

                default:
                    // Any other type is logged and nothing is queued.
                    this.Log.Warn("Unexpected EventType from implementation code: {0}", eventType);
                    return; // unknown event type
            }

            this.Enqueue(e);
        }

        private void Work()
        {
            while (true)
            {
                Event e;
                lock (this.eventQueueLocker)
                {
                    // The count is rechecked after each wakeup before dequeuing; the Pulse in
                    // Enqueue releases this Wait.
                    while (this.eventQueue.Count == 0)
                    {
                        Monitor.Wait(this.eventQueueLocker);
                    }

                    e = this.eventQueue.Dequeue();
                }

                // Clearing canRun at the end marker makes any later SendEvent, such as a timer
                // callback still in progress, return without queuing.
                if (e == null)
                { // empty event, break
                    this.canRun = false; // stop creating events
                    break;
                }

                // Events queued ahead of the marker go to the SendEvent overload that takes an
                // Event, outside the queue lock, so producers are not blocked while it runs.
                if (this.canRun)
                { // Always gets one now...if stopping, abort sends
                    this.SendEvent(e);
                }
            } // while
        }

        /// <summary>
        /// Adds an event or the null end marker and pulses the lock so a worker blocked in Work
        /// wakes up; without a worker thread the items stay queued.
        /// </summary>
        private void Enqueue(Event e)
        {
            if (this.eventQueue == null)
            {
                return;
            }

            lock (this.eventQueueLocker)
            {
                this.eventQueue.Enqueue(e);
                Monitor.Pulse(this.eventQueueLocker);
            }
        }

        /// <summary>
        /// Uses only the first 100 failed-file descriptions from the statistics.
        /// </summary>
        private FileLevelErrorDetails[] BuildFileLevelErrorDetails(int maxColumnLen)
        {
            return this.BuildFileLevelErrorDetails(maxColumnLen, this.statistics.GetFailedFilesDetails().Take(100)).ToArray();
        }

        private FileLevelErrorDetails[] BuildFileLevelWarningDetails(int maxColumnLen)
        {
            return this.BuildFileLevelErrorDetails(maxColumnLen, this.statistics.GetWarningFilesDetails().Take(100)).ToArray();
        }

        /// <summary>
        /// Turns each description-to-items pair into one detail record tagged with the current
        /// session id. TopItemsAffected keeps at most maxColumnLen items and TotalItemsAffected the
        /// full count; e.g. 2500 items with a limit of 1000 give 1000 listed and a total of 2500.
        /// </summary>
        private List<FileLevelErrorDetails> BuildFileLevelErrorDetails(int maxColumnLen, IEnumerable<KeyValuePair<string, FailedItemsDetails>> failedFiles)
        {
            return failedFiles.Aggregate(
                new List<FileLevelErrorDetails>(),
                (list, pair) =>
                {
                    list.Add(new FileLevelErrorDetails
                    {
                        BackupId = this.backupSessionId.ToString(),
                        BackupScopeErrorId = pair.Value.BackupScopeErrorId,
                        ErrorDescription = pair.Key,
                        TopItemsAffected = pair.Value.AffectedItems.Take(maxColumnLen).ToArray(),
                        TotalItemsAffected = pair.Value.AffectedItems.Count,
                    });

                    return list;
                });
        }
    }
}

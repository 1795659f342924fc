/*
 * Wraps one ShadowProtect job in its own event bus, statistics object and central-management
 * sender, so each job's progress and completion are reported separately. The constructor wires the
 * statistics and the sender to the private bus. BackupCompleted maps the job's final status to an
 * optional error, raises a last 100 percent progress only for a clean, uncancelled finish, raises
 * BackupCompleted with a details string and then releases the sender. Dispose and BackupCompleted
 * share one locked release, so calling both, in either order, disposes the sender once.
 */
namespace DorbeVex.SAgent.ShadowProtect
{
    using System;
    using SOS.Client.Core.EventBus;
	using DorbeVex.SAgent.CM;
    using DorbeVex.Common;


    public class ShadowProtectJobWatcher
    {
        /// <summary>
        /// Subscribes to this watcher's bus in its own constructor, so it must be built after
        /// EventBus is assigned.
        /// </summary>
        protected readonly ShadowProtectBackupStatistics Statistics;
        private CentralManagementBackupEventSender communicator;
        private string username;
        /// <summary>
        /// Guards the sender so that concurrent Dispose and BackupCompleted calls cannot both
        /// dispose it.
        /// </summary>
        private object sync = new object();

        public ShadowProtectJobWatcher(ShadowProtectJob job, Client.Library.Core.User.Account account)
        {
            if (job == null) throw new ArgumentNullException("job");
            if (account == null) throw new ArgumentNullException("account");
            username = account.Login;

            Job = job;
            // Each watcher gets its own bus, so events raised for one job reach only the
            // subscribers of that job's bus.
            EventBus = new EventBus(null);
            Statistics = new ShadowProtectBackupStatistics(EventBus);
            // Receives the statistics created on the line above, so these two steps must stay in
            // this order.
            communicator = new CentralManagementBackupEventSender(account, Statistics, EventBus);
        }

        public IEventBus EventBus { get; private set; }
        public ShadowProtectJob Job { get; private set; }
        public bool IsCompleted { get; private set; }

        public void BackupCompleted()
        {
            string error = null;
            // Aborting and Aborted mark the statistics as cancelled and set no error. The
            // in-progress and completed statuses leave the error null. Any value not listed gets
            // the generic undefined-error message.
            switch (Job.Status)
            {
                case ShadowProtectJobStatus.Aborting:
                case ShadowProtectJobStatus.Aborted:
                    Statistics.SetCancelled();
                    break;
                case ShadowProtectJobStatus.Failed:
                    error = "ShadowProtect has encountered an error";
                    break;
                case ShadowProtectJobStatus.Failedqueued:
                    error = "ShadowProtect has encountered an error - job will resume at the next scheduled time";
                    break;
                case ShadowProtectJobStatus.Deleted:
                    error = "ShadowProtect job has been deleted";
                    break;
                case ShadowProtectJobStatus.Expired:
                    error = "ShadowProtect job has expired";
                    break;
                case ShadowProtectJobStatus.Disabled:
                    error = "ShadowProtect job is disabled";
                    break;
                case ShadowProtectJobStatus.Init:
                case ShadowProtectJobStatus.Initialized:
                case ShadowProtectJobStatus.Queued:
                case ShadowProtectJobStatus.Running:
                case ShadowProtectJobStatus.Completed:
                case ShadowProtectJobStatus.Completedqueued:
                    break;
                default:
                    error = "ShadowProtect has encountered an undefined error";
                    break;
            }

            var ex = string.IsNullOrEmpty(error) ? null : new Exception(error);
            // For example, Completed with no cancel raises 100 percent before completion. Failed,
            // or a cancelled job, skips this and keeps the last reported percent.
            if (ex == null && !Statistics.IsBackupCanceled)
                EventBus.Event<Client.Library.Events.ProgressPercent>().Raise(100);

            // Holds the numeric status, its name, and the volumes and image names joined with
            // semicolons, so two volumes A and B appear as A;B.
            var details = string.Format(
                Resources.ShadowProtectJobWatcher_BackupCompleted_Job_status___0____1____Volumes___2___ImageNames___3_,
                (int)Job.Status, Job.Status.Name(), string.Join(";", Job.Volumes), string.Join(";", Job.ImageNames));
            EventBus.Event<Client.Library.Events.BackupCompleted>()
                .Raise(new Client.Library.Events.BackupCompletedArgs(username, Job.BackupType, details, ex));

            // The sender is released only after the completion event has been raised on the bus.
            DisposeCommunicator();
            // Set last, after the completion event and the release.
            IsCompleted = true;
        }

        public void Dispose()
        {
            DisposeCommunicator();
        }

        private void DisposeCommunicator()
        {
            lock (sync)
            {
                // The null check and clearing the field turn every call after the first into a
                // no-op.
                if (communicator != null)
                {
                    communicator.Dispose();
                    communicator = null;
                }
            }
        }
    }
}

/*
 * Enforces a per-user daily upload limit taken from the user's settings. When throttling is
 * enabled, BytesUploaded events add to an unsaved count. That count is written into the day's
 * total in the statistics repository every 10 MB, or sooner if it would push the total past the
 * limit. Once the saved total exceeds the limit, an error notification and a state change are
 * raised and the backup player is cancelled. Totals are kept per calendar date and reloaded when
 * the date changes, and Dispose flushes whatever is still unsaved.
 */
namespace DorbeVex.SAgent
{
    using System;
    using System.Reflection;
    using SOS.Client.Core;
    using SOS.Client.Core.EventBus;
    using SOS.SharedContext.Logging;
    using SOS.SharedEverywhere;
    using DorbeVex.Client.Library.Repositories;
    using DorbeVex.Common;
    using DorbeVex.Common.Events;
    using Client.Library.Events;
    using DorbeVex.SAgent.Contracts;

    public class TrafficMonitor : IDisposable
    {
        private static readonly ILog log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object mutex = new object();
        private readonly string login;
        private readonly IEventBus eventBus;
        private readonly IBackupPlayer backupPlayer;
        private readonly IUserSettings settings;

        /// <summary>
        /// Unsaved bytes are written to the repository in steps of at least 10 MB to limit
        /// repository writes.
        /// </summary>
        private readonly long saveStepBytes = LongExtensions.MB(10);
        /// <summary>
        /// How much bytes were uploaded but not saved yet.
        /// </summary>
        private long unsavedBytes;
        /// <summary>
        /// Is dispose was called.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// How many bytes were already uploaded.
        /// </summary>
        private long total;
        /// <summary>
        /// Starting at MinValue makes the first UpdateTotalAndCurrentDate see a date change and
        /// load today's total from the repository.
        /// </summary>
        private DateTime currentDate = DateTime.MinValue;
        private IBackupStatisticsRepository repository;

        public TrafficMonitor(string username, IEventBus bus, IBackupPlayer player)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException("username");
            if (bus == null) throw new ArgumentNullException("bus");
            if (player == null) throw new ArgumentNullException("player");

            settings = UserSettings.Load(username);
            // When throttling is off or the limit is 0, nothing is set up; OnBytesUploaded is never
            // subscribed, so the unset fields are never used.
            if (!settings.ThrottlingEnabled || settings.ThrottlingMbPerDay == 0)
                return; // Disabled
            Repository = new BackupStatisticsRepository();

            login = username;
            eventBus = bus;
            backupPlayer = player;

            // Tells the user the limit and how much has already been uploaded today.
            bus.Event<Client.Library.Events.Notifications.Info>().Raise(
                string.Format(Resources.TrafficMonitor_TrafficMonitor_Daily_upload_limit_is__0_MB__current_usage_is__1_,
                    settings.ThrottlingMbPerDay,
                    repository.GetUploads(username, DateTime.Now).ToSizeString()));
            
            // Loads today's total and checks it at once, so a backup started after the limit was
            // already reached is cancelled before any upload.
            UpdateTotalAndCurrentDate();
            CheckThreshold();

            bus.Event<BytesUploaded>().Subscribe(OnBytesUploaded);
        }

        /// <summary>
        /// Example with a 100 MB limit and 95 MB already saved: a 6 MB chunk is below the 10 MB
        /// step, but 95 + 6 &gt; 100, so it is saved. The total becomes 101 MB and CheckThreshold
        /// cancels the backup.
        /// </summary>
        private void OnBytesUploaded(long bytes)
        {
            UpdateTotalAndCurrentDate();
            unsavedBytes += bytes;

            if (unsavedBytes >= saveStepBytes || total + unsavedBytes > LongExtensions.MB(settings.ThrottlingMbPerDay))
                Save();
        }

        private void Save()
        {
            lock (mutex)
            {
                // A zero total is taken to mean no row exists yet for the day, so the row is
                // inserted; otherwise it is updated.
                var insert = total == 0;
                total += unsavedBytes;

                if (insert)
                    Repository.InsertData(login, currentDate, total);
                else
                    Repository.UpdateData(login, currentDate, total);

                unsavedBytes = 0;
            }
            // Called after the lock is released, using the total just saved.
            CheckThreshold();
        }

        private void UpdateTotalAndCurrentDate()
        {
            var date = GetCurrentDate();
            // Pending bytes are saved under the old date before currentDate moves on; saving after
            // the change would count them toward the new day.
            if (currentDate != date)
            {
                log.Info("Date has changed");
                if(unsavedBytes > 0)
                    Save();
                currentDate = date;
                // The new day's total comes from the repository, so earlier uploads on that date
                // by this login are counted.
                total = Repository.GetUploads(login, currentDate);
            }
        }

        /// <summary>
        /// Virtual, so a subclass can control the date used for the daily total.
        /// </summary>
        protected virtual DateTime GetCurrentDate()
        {
            return DateTime.Now.Date;
        }

        public IBackupStatisticsRepository Repository
        {
            get { return repository; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                repository = value;
            }
        }

        private void CheckThreshold()
        {
            // Does nothing once the player is already cancelled, so the notifications are not
            // repeated. The limit is exceeded only when the total is strictly greater than the
            // limit in bytes.
            if (backupPlayer.IsCanceled() || total <= LongExtensions.MB(settings.ThrottlingMbPerDay)) return;
                
            var message = string.Format(Resources.TrafficMonitor_CheckThreshold_Daily_upload_limit_of__0_MB_reached, settings.ThrottlingMbPerDay);
            log.Error(message);
            eventBus.Event<Client.Library.Events.Notifications.Error>().Raise(message);
            eventBus.Event<AgentStateChanged>().Raise(AgentState.WaitingForInternetCompleting);
            backupPlayer.Cancel();
        }

        /// <summary>
        /// Flushes bytes below the save step so they are counted for the day. When throttling is
        /// disabled, eventBus was never assigned and is null, and unsavedBytes stays 0.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                // Dispose only once even for multiple calls
                if (unsavedBytes > 0)
                    Save();
                eventBus?.Unsubscribe(this);
            }

            isDisposed = true;
        }
    }
}

/*
 * Keeps per-backup file counters fed by event bus events and writes Windows event log entries
 * through the injected ISystemEntryWriter. An entry is written when a backup starts, when it
 * completes (with a status and the counts and sizes), and when the internet connection has stayed
 * lost past a due time. All subscriptions are made in the constructor. BackupStarted resets every
 * counter, so each completion entry covers only the files since the last start. Counters and flags
 * are plain fields updated by the handlers without locking.
 */
namespace DorbeVex.SAgent.SystemLogging
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using SOS.Client.Core.EventBus;
    using SOS.SharedEverywhere;
    using DorbeVex.Client.Library.Events;
    using DorbeVex.Client.Library.Events.FileFolder;
    using DorbeVex.Common;
    using DorbeVex.Common.Events;
    using DorbeVex.SAgent.Contracts;

    public class SystemEventLogger
    {
        private readonly ISystemEntryWriter entryWriter;
        private readonly string application;
        private DateTime startDate;
        private BackupType startType;
        private DateTime errorStartDate;
        private Exception completedError;
        /// <summary>
        /// FileFailed feeds the error counters, FileUnchanged the unsuccessful ones, and
        /// FileUploaded the successful ones, which UploadedFileFailed reduces again.
        /// </summary>
        private long filesErrorsCount;
        private long filesErrorsSize;
        private bool isCanceled;
        private Timer timer;
        private long filesUnsuccessfulCount;
        private long filesUnsuccessfulSize;
        private long filesSuccessfulCount;
        private long filesSuccessfulSize;
        private string login;

        public SystemEventLogger(IEventBus eventBus, ISystemEntryWriter entryWriter)
        {
            this.entryWriter = entryWriter;
            application = ApplicationSettings.ApplicationCaptionBranded;

            // Records who started which type of backup and when; startType and startDate are
            // reused by the no-internet warning.
            eventBus.Event<BackupStarted>().Subscribe(e =>
            {
                login = e.Login;
                startDate = DateTime.Now;
                startType = e.Type;

                filesErrorsCount = 0;
                filesErrorsSize = 0;
                filesSuccessfulCount = 0;
                filesSuccessfulSize = 0;
                filesUnsuccessfulCount = 0;
                filesUnsuccessfulSize = 0;
                isCanceled = false;
                completedError = null;
                // A default DateTime stands for "no connection loss under way".
                errorStartDate = new DateTime();

                // The event source is created on demand before every write, since the log writes
                // need it to exist.
                if (!entryWriter.SourceExists(application))
                    entryWriter.CreateEventSource(application);
                entryWriter.WriteEntry(application, string.Format(
                      Resources.SystemEventLogger_Start_OSO_,
                      Resources.SystemEventLogger_Start,
                      login, Environment.MachineName, startType, startDate, ApplicationSettings.LogsFolder),
                    EventLogEntryType.Information,
                    SystemEventId.StartId);
            });

            eventBus.Event<BackupCompleted>().Subscribe(Complete);
            eventBus.Event<FileUploaded>().Subscribe(HandleFileSucceeded);
            eventBus.Event<FileFailed>().Subscribe(HandleFileFailed);
            eventBus.Event<FileUnchanged>().Subscribe(HandleFileUnchanged);
            eventBus.Event<UploadedFileFailed>().Subscribe(HandleUploadedFileFailed);
            eventBus.Event<AgentStateChanged>().Subscribe(HandleAgentStateChanged);
            eventBus.Event<InternetConnectionLost>().Subscribe(StartNoInternetTimer);
            eventBus.Event<InternetConnectionUp>().Subscribe(DestroyNoInternetTimer);
        }

        /// <summary>
        /// Status precedence is cancel, then error, then file errors, then success. A cancelled
        /// backup that also reports an error is logged as a cancel at Information level. A backup
        /// with no error but 3 failed files is logged as CompletedWithErrors at Warning level.
        /// </summary>
        private void Complete(BackupCompletedArgs e)
        {
            completedError = e.Error;
            EventLogEntryType type;
            SystemEventId eventId;
            string statusText;
            if (isCanceled)
            {
                statusText = Resources.SystemEventLogger_Cancel;
                type = EventLogEntryType.Information;
                eventId = SystemEventId.CancelId;
            }
            else if (completedError != null)
            {
                statusText = Resources.SystemEventLogger_Fail;
                type = EventLogEntryType.Error;
                eventId = SystemEventId.FailId;
            }
            else if (filesErrorsCount > 0)
            {
                statusText = Resources.SystemEventLogger_CompletedWithErrors;
                type = EventLogEntryType.Warning;
                eventId = SystemEventId.CompletedWithErrorsId;
            }
            else
            {
                statusText = Resources.SystemEventLogger_Success;
                type = EventLogEntryType.Information;
                eventId = SystemEventId.SuccessId;
            }

            var status = Resources.SystemEventLogger_Status_OSO_ + statusText;

            if (!entryWriter.SourceExists(application))
                entryWriter.CreateEventSource(application);

            // The three count/size pairs share one format resource; sizes are turned into text
            // with ToSizeString.
            var successSize = string.Format(Resources.SystemEventLogger_Counts, filesSuccessfulCount, filesSuccessfulSize.ToSizeString());
            var unsuccessSize = string.Format(Resources.SystemEventLogger_Counts, filesUnsuccessfulCount, filesUnsuccessfulSize.ToSizeString());
            var errorsSize = string.Format(Resources.SystemEventLogger_Counts, filesErrorsCount, filesErrorsSize.ToSizeString());

            var message = string.Format(
                Resources.SystemEventLogger_Message,
                status, login, Environment.MachineName, e.Type, successSize, unsuccessSize, errorsSize, startDate, DateTime.Now);

            // The exception text is appended only for a backup that completed with an error; the
            // logs folder line is always added.
            if (completedError != null)
                message += Environment.NewLine + Resources.SystemEventLogger_Exception + completedError.Message;
            message += Environment.NewLine + Resources.LogsFolder + ApplicationSettings.LogsFolder;
            entryWriter.WriteEntry(application, message, type, eventId);
        }

        private void HandleFileSucceeded(FileUploadedArgs e)
        {
            filesSuccessfulCount += 1;
            filesSuccessfulSize += e.Size;
        }

        private void HandleFileFailed(FileArgs e)
        {
            filesErrorsCount += 1;
            filesErrorsSize += e.Size;
        }

        /// <summary>
        /// Only the size is used; path and last write time are ignored.
        /// </summary>
        private void HandleFileUnchanged(string path, long size, DateTime lwt)
        {
            filesUnsuccessfulCount += 1;
            filesUnsuccessfulSize += size;
        }

        /// <summary>
        /// Takes back a file already counted as uploaded. The size is clamped at zero, but the
        /// count is not.
        /// </summary>
        private void HandleUploadedFileFailed(long size)
        {
            filesSuccessfulCount -= 1;
            filesSuccessfulSize -= size;
            if (filesSuccessfulSize < 0)
                filesSuccessfulSize = 0;
        }

        /// <summary>
        /// Only these two states set the flag; it is cleared again only by the next BackupStarted.
        /// </summary>
        private void HandleAgentStateChanged(AgentState e)
        {
            // A user cancel, and the state the traffic monitor raises when the daily limit is hit,
            // are logged as cancelled rather than failed.
            if (e == AgentState.WaitingForInternetCompleting || e == AgentState.Cancelling)
                isCanceled = true;
        }

        private void StartNoInternetTimer()
        {
            errorStartDate = DateTime.Now;
            // One-shot timer; a warning is written only if the connection is still down after the
            // due time. A timer left from an earlier loss goes first.
            timer?.Dispose();
            timer = new Timer(NoInternetTimerFinished, null, GetNoInternetDueTime(), Timeout.Infinite);
        }

        /// <summary>
        /// 1800000 ms is 30 minutes; virtual so a subclass can shorten the wait.
        /// </summary>
        protected virtual int GetNoInternetDueTime()
        {
            return 1800000;
        }

        /// <summary>
        /// Runs on a timer thread once the due time passes without InternetConnectionUp. It reports
        /// the start data of the last backup together with the moment the connection was lost.
        /// </summary>
        private void NoInternetTimerFinished(object state)
        {
            if (!entryWriter.SourceExists(application))
                entryWriter.CreateEventSource(application);

            entryWriter.WriteEntry(application, string.Format(
                    Resources.SystemEventLogger_NoInternet_OS_O_S_,
                    Resources.SystemEventLogger_NoInternetConnection, login, Environment.MachineName, startType, startDate, errorStartDate),
                EventLogEntryType.Warning,
                SystemEventId.NoInternetId);
        }

        /// <summary>
        /// Disposing the timer before it fires means no warning is written when the connection
        /// returns within the due time.
        /// </summary>
        private void DestroyNoInternetTimer()
        {
            errorStartDate = new DateTime();
            if (timer != null)
                timer.Dispose();
        }
    }
}

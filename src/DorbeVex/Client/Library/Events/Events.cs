using DorbeVex.Client.Library.Events.FileFolder;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Events
{
    public static class Args
    {
        public static FileArgs FileFailed(DataUnit unit, string reason)
        {
            return FileArgs.FromUnit(unit, reason);
        }
    }

    /// <summary>
    /// Bytes the upload server confirmed.
    /// </summary>
    public class BytesUploaded : Event<long>
    {
    }
}

namespace DorbeVex.Client.Library.Events
{
    using System;
    using DorbeVex.SAgent.Contracts;
    using SOS.Client.Core;

    /// <summary>
    /// A backup run started: its type, login, what it backs up and its session.
    /// </summary>
    public class BackupStartedArgs
    {
        public BackupStartedArgs(BackupType type, string login, string jobName, Guid backupSessionId)
        {
            Type = type;
            Login = login;
            JobName = jobName;
            BackupSessionId = backupSessionId;
        }

        public BackupType Type { get; private set; }

        public string Login { get; private set; }

        public string JobName { get; private set; }

        public Guid BackupSessionId { get; private set; }
    }

    /// <summary>
    /// A backup run ended: its type and login, and why it failed if it did.
    /// </summary>
    public class BackupCompletedArgs
    {
        public BackupCompletedArgs(string username, BackupType type)
            : this(username, type, null, null)
        {
        }

        public BackupCompletedArgs(string username, BackupType type, string errorMessage, Exception error)
        {
            Username = username;
            Type = type;
            ErrorMessage = errorMessage;
            Error = error;
        }

        public BackupType Type { get; private set; }

        public string Username { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The words the run ended with, as its summary.
        /// </summary>
        public string Summary
        {
            get { return ErrorMessage; }
        }

        public Exception Error { get; private set; }
    }

    public class BackupStarted : Event<BackupStartedArgs>
    {
    }

    public class BackupCompleted : Event<BackupCompletedArgs>
    {
    }

    public class BackupSessionCreated : Event<IBackupSession>
    {
    }

    /// <summary>
    /// The counters of the run changed.
    /// </summary>
    public class BackupStateChangedEvent : Event
    {
    }

    /// <summary>
    /// The bytes the current step of the run has to process.
    /// </summary>
    public class BytesToProcess : Event<long>
    {
    }

    /// <summary>
    /// The current upload speed, bytes per second.
    /// </summary>
    public class InstantSpeedChanged : Event<long>
    {
    }

    /// <summary>
    /// An uploaded file the server could not register: its size.
    /// </summary>
    public class UploadedFileFailed : Event<long>
    {
    }

    /// <summary>
    /// A server policy was applied to the run.
    /// </summary>
    public class PolicyApplied : Event
    {
    }

    /// <summary>
    /// How far the run is, in percent, where the run itself knows.
    /// </summary>
    public class ProgressPercent : Event<int>
    {
    }

    public class DatabaseBackupStarted : Event<string, long>
    {
    }

    public class DatabaseUploadStarted : Event<string, long>
    {
    }

    /// <summary>
    /// A database was uploaded: its name, its size and the bytes sent.
    /// </summary>
    public class DatabaseUploaded : Event<string, long, long>
    {
    }

    public class DatabaseUnavailable : Event<string>
    {
    }

    /// <summary>
    /// A database failed: its name and why.
    /// </summary>
    public class DatabaseFailed : Event<string, string>
    {
    }

    public class DatabaseCancelled : Event<string>
    {
    }

    /// <summary>
    /// Bytes of a database backup file written: its name and the bytes so far.
    /// </summary>
    public class PreparingBytesProgress : Event<string, long>
    {
    }
}

namespace DorbeVex.Client.Library
{
    public class BackupSummaryEvent : Event<DorbeVex.SAgent.Contracts.BackupSummary>
    {
    }
}

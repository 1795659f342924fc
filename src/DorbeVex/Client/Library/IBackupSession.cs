using System;
using System.Threading;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.ImageStream;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// One backup run: its account, request, event bus, cancelations and the services it uses.
    /// </summary>
    public interface IBackupSession : IDisposable
    {
        Guid BackupSessionId { get; }

        /// <summary>
        /// The backup set of the run where a type has several (an Advanced Folder, say).
        /// </summary>
        string Id { get; set; }

        Account Account { get; }

        BackupType BackupType { get; }

        BackupOption BackupOption { get; }

        ScheduleTypes ScheduleType { get; }

        DateTime StartTime { get; }

        /// <summary>
        /// The end of the run's window; default when it has none.
        /// </summary>
        DateTime EndTime { get; }

        bool IgnorePolicy { get; }

        string CurrentOSUser { get; }

        string CallingProcessName { get; }

        ImageStreamSettings ImageStreamSettings { get; set; }

        bool IsReportRequired { get; set; }

        /// <summary>
        /// Why the account could not be signed in for the run, if it could not.
        /// </summary>
        Exception AuthentificationException { get; set; }

        IEventBus Bus { get; }

        IBackupStatistics Statistics { get; }

        IBackupServer BackupServer { get; }

        IInfiniscaleServer InfiniscaleServer { get; }

        IProtectRepository ProtectRepository { get; }

        INetworkManager NetworkManager { get; }

        IFileReader FileReader { get; }

        IFingerprintCalculator FingerprintCalculator { get; }

        IInstantSpeedCalculator InstantSpeedCalculator { get; }

        IThrottler Throttler { get; }

        IBatcher Batcher { get; }

        /// <summary>
        /// Canceled by the user.
        /// </summary>
        ICancelation UserCancelation { get; }

        /// <summary>
        /// Canceled by the agent (the upload was stopped).
        /// </summary>
        ICancelation AppCancelation { get; }

        /// <summary>
        /// Canceled by the user or by the agent.
        /// </summary>
        ICancelation SessionCancelation { get; }

        bool IsUserCanceled { get; }

        /// <summary>
        /// Canceled when the run ends early; cancels the calls to the servers.
        /// </summary>
        CancellationToken BackupTerminationToken { get; set; }

        event EventHandler OnServiceShutDown;

        string Name();

        BackupSummary GetSummary();

        /// <summary>
        /// Whether that many more bytes would go past the account's storage space.
        /// </summary>
        bool Exceeds(long additional = 0);

        bool IsEndTimeReached(DateTime when);

        TimeSpan EndTimeLeft(DateTime when);

        /// <summary>
        /// Stops the uploads of the run.
        /// </summary>
        void StopUpload();

        /// <summary>
        /// A new agent cancelation for what follows.
        /// </summary>
        void ResetCancellationToken();

        void ServiceShutDown();
    }
}

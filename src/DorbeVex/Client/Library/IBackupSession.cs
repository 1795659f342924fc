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

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// One backup run: its account, request, event bus, cancelations and the services it uses.
    /// </summary>
    public interface IBackupSession : IDisposable
    {
        Account Account { get; }

        IEventBus Bus { get; }

        INetworkManager NetworkManager { get; }

        IFingerprintCalculator FingerprintCalculator { get; }

        BackupType BackupType { get; }

        BackupOption BackupOption { get; }

        IBackupStatistics Statistics { get; }

        IBackupServer BackupServer { get; }

        IProtectRepository ProtectRepository { get; }

        IFileReader FileReader { get; }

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
        CancellationToken BackupTerminationToken { get; }

        /// <summary>
        /// Whether that many more bytes would go past the account's storage space.
        /// </summary>
        bool Exceeds(long additional = 0);
    }
}

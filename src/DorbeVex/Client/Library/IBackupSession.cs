using System;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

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

        /// <summary>
        /// Canceled by the user or by the agent.
        /// </summary>
        ICancelation SessionCancelation { get; }
    }
}

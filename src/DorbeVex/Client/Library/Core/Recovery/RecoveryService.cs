using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Secure;
using SOS.Contracts.BackupServer.Recovery;

namespace DorbeVex.Client.Library.Core.Recovery
{
    /// <summary>
    /// Keeps an account's recovery index up to date: a refresh reads the versions of the account's
    /// files from the backup server and stores the latest of each file. Its progress and end are
    /// published on Events; one refresh of an account runs at a time.
    /// </summary>
    public class RecoveryService
    {
        private static readonly ConcurrentDictionary<string, RecoveryService> Services =
            new ConcurrentDictionary<string, RecoveryService>(StringComparer.OrdinalIgnoreCase);

        private readonly object sync = new object();
        private Account account;
        private Task refresh = Task.FromResult(0);
        private CancellationTokenSource stop = new CancellationTokenSource();

        private RecoveryService()
        {
            Events = new EventAggregator();
        }

        /// <summary>
        /// The service of the account's login, which from now on calls the server as this account.
        /// </summary>
        public static RecoveryService Get(Account account)
        {
            var service = Services.GetOrAdd(account.Login, login => new RecoveryService());
            service.account = account;
            return service;
        }

        public IEventAggregator Events { get; private set; }

        /// <summary>
        /// Refreshes the account's index, each try stopped after the timeout, trying again after a
        /// failure until that many tries were made; whether a refresh succeeded.
        /// </summary>
        public static bool TryRefresh(Account account, TimeSpan timeout, int tries)
        {
            var service = Get(account);
            for (var attempt = 0; attempt < tries; attempt++)
            {
                var outcome = new RefreshOutcome();
                service.Events.Subscribe(outcome);
                try
                {
                    service.StartRefresh(timeout).Wait();
                }
                finally
                {
                    service.Events.Unsubscribe(outcome);
                }
                if (outcome.Succeeded)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a refresh, or gives the one running; a timeout given stops it after that long.
        /// The task ends when the refresh does, failed or not: the finished message tells how.
        /// </summary>
        public Task StartRefresh(TimeSpan? timeout)
        {
            lock (sync)
            {
                if (!refresh.IsCompleted)
                    return refresh;
                stop = new CancellationTokenSource();
                if (timeout.HasValue)
                    stop.CancelAfter(timeout.Value);
                var token = stop.Token;
                var forAccount = account;
                return refresh = Task.Run(() => Refresh(forAccount, token));
            }
        }

        /// <summary>
        /// Stops the running refresh; the task ends when it has stopped.
        /// </summary>
        public Task StopRefresh()
        {
            lock (sync)
            {
                stop.Cancel();
                return refresh;
            }
        }

        private void Refresh(Account forAccount, CancellationToken token)
        {
            try
            {
                List<FileVersionInfo> versions;
                using (var service = WS.Init<IRecoveryService>(600))
                using (token.Register(service.Abort))
                    versions = AuthHelper.CallWithTokenRenew(c => AuthHelper.ThrowIfTokenRefused(() => service.Channel.GetFileVersions(c.Login, c.AuthToken)),
                        forAccount, token, "Get file versions");
                token.ThrowIfCancellationRequested();
                var latest = versions.GroupBy(v => RecoveryPaths.Join(v.ClientFolderPath, v.ClientFileName), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(v => v.Id).Last())
                    .ToList();
                new RecoveryStore(forAccount).Replace(latest, count => Events.Publish(new RecoveryServiceProgressMessage
                {
                    OperationType = RecoveryServiceProgressMessage.OperationTypes.Refresh,
                    Count = count
                }));
                Finished(RecoveryServiceFinishedMessage.OperationTypes.Refresh, null);
            }
            catch (Exception e) when (token.IsCancellationRequested && (e is OperationCanceledException || e is CommunicationException))
            {
                Finished(RecoveryServiceFinishedMessage.OperationTypes.Canceled, null);
            }
            catch (Exception e)
            {
                Finished(RecoveryServiceFinishedMessage.OperationTypes.Error, e.Message);
            }
        }

        private sealed class RefreshOutcome : IHandle<RecoveryServiceFinishedMessage>
        {
            public bool Succeeded { get; private set; }

            public void Handle(RecoveryServiceFinishedMessage message)
            {
                Succeeded = message.OperationType == RecoveryServiceFinishedMessage.OperationTypes.Refresh;
            }
        }

        private void Finished(RecoveryServiceFinishedMessage.OperationTypes type, string error)
        {
            Events.Publish(new RecoveryServiceFinishedMessage { OperationType = type, Error = error });
        }
    }

    public class RecoveryServiceProgressMessage
    {
        public enum OperationTypes
        {
            Refresh
        }

        public OperationTypes OperationType { get; set; }

        /// <summary>
        /// How many items of the index are written so far.
        /// </summary>
        public long Count { get; set; }
    }

    public class RecoveryServiceFinishedMessage
    {
        public enum OperationTypes
        {
            /// <summary>
            /// The refresh is done.
            /// </summary>
            Refresh,
            Canceled,
            Error
        }

        public OperationTypes OperationType { get; set; }

        public string Error { get; set; }
    }
}

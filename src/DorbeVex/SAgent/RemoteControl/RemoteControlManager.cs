/*
 * Registers the machine name with the remote-control host for each stored account, and unregisters
 * the same accounts later. OpenConnections refreshes each account's information and then registers
 * it through Call. Only accounts that succeed go into the registered list, which CloseConnections
 * walks and then empties. Call opens a channel to the configured url for each call, wrapped in the
 * token-renewing helper.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using SOS.Client.Core.Secure;
using SOS.Contracts.RemoteControl;
using SOS.SharedContext.Logging;

namespace DorbeVex.SAgent.RemoteControl
{
    /// <summary>
    /// Registers this computer for each account with the remote-control host, and takes it off
    /// again.
    /// </summary>
    public class RemoteControlManager : Logged, IRemoteControlManager
    {
        private readonly IAccountRepository accounts;
        private readonly IAuth auth;
        private readonly string url;
        private readonly List<Account> registered = new List<Account>();

        public RemoteControlManager(IAccountRepository accounts, IAuth auth, string url)
        {
            this.accounts = accounts;
            this.auth = auth;
            this.url = url;
        }

        public void OpenConnections()
        {
            foreach (var account in accounts.LoadAll())
            {
                try
                {
                    // A failure for one account, in the refresh or the registration, is logged and
                    // skipped. The other accounts are still tried, and the failed one is not
                    // unregistered later.
                    account.RefreshInformation(auth, true);
                    Call(account, (h, c) => h.Register(c.Login, c.AuthToken, Environment.MachineName));
                    registered.Add(account);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Cannot register {0} for remote control", account.Login);
                }
            }
        }

        public void CloseConnections()
        {
            foreach (var account in registered)
            {
                try
                {
                    Call(account, (h, c) => h.Unregister(c.Login, c.AuthToken, Environment.MachineName));
                }
                catch (Exception e)
                {
                    Log.Error(e, "Cannot unregister {0} from remote control", account.Login);
                }
            }
            // Cleared even where an unregistration failed, so a second CloseConnections call sends
            // nothing.
            registered.Clear();
        }

        /// <summary>
        /// Calls the host with the account's token; a refused token is renewed and the call made
        /// once more.
        /// </summary>
        private void Call(Account account, Action<IRemoteControlHost, Credentials> call)
        {
            AuthHelper.CallWithTokenRenew(c => AuthHelper.ThrowIfTokenRefused(() =>
            {
                // Each call gets a new factory. It is closed after success and aborted after a
                // failure, so a faulted factory is never closed; the exception goes on to the
                // token helpers.
                var factory = new ChannelFactory<IRemoteControlHost>(new BasicHttpBinding(), new EndpointAddress(url));
                try
                {
                    call(factory.CreateChannel(), c);
                    factory.Close();
                }
                catch
                {
                    factory.Abort();
                    throw;
                }
                return true;
            }), account, "Remote control");
        }
    }
}

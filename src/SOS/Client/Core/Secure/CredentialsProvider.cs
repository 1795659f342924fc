using System;
using System.Threading;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Exceptions;

namespace SOS.Client.Core.Secure
{
    /// <summary>
    /// The current credentials of an account, renewed by signing in again.
    /// </summary>
    public class CredentialsProvider : ICredentialsProvider
    {
        private readonly Account account;

        public CredentialsProvider(Account account)
        {
            this.account = account;
        }

        public Credentials Credentials
        {
            get { return account.Credentials; }
        }

        public void Renew()
        {
            account.RefreshInformation(true);
        }
    }

    public static class AuthHelper
    {
        public static TResult CallWithTokenRenew<TResult>(Func<Credentials, TResult> call, ICredentialsProvider provider, string operationName)
        {
            return CallWithTokenRenew(call, provider, CancellationToken.None, operationName);
        }

        /// <summary>
        /// Makes the call with the account's credentials; when the server refuses the token, once
        /// more after signing in again.
        /// </summary>
        public static TResult CallWithTokenRenew<TResult>(Func<Credentials, TResult> call, ICredentialsProvider provider, CancellationToken token, string operationName)
        {
            try
            {
                return call(provider.Credentials);
            }
            catch (InvalidAuthTokenException)
            {
                token.ThrowIfCancellationRequested();
                provider.Renew();
                return call(provider.Credentials);
            }
        }
    }
}

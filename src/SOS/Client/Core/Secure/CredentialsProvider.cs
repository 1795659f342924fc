using System;
using System.ServiceModel;
using System.Threading;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Exceptions;
using SOS.Contracts.CentralManagement.Faults;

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

        public void Renew(CancellationToken token)
        {
            account.Renew(token);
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
                provider.Renew(token);
                return call(provider.Credentials);
            }
        }

        /// <summary>
        /// Gives a service's refusal of the token as the exception on which CallWithTokenRenew
        /// renews it.
        /// </summary>
        public static TResult ThrowIfTokenRefused<TResult>(Func<TResult> call)
        {
            try
            {
                return call();
            }
            catch (FaultException<InvalidAuthenticationTokenFault>)
            {
                throw new InvalidAuthTokenException();
            }
        }
    }
}

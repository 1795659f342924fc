/*
 * Signs an account in through the account web service and keeps the result. Auth sends the
 * credentials, with any one-time password and device name. On success it saves a new Account,
 * built from the returned token and information, in AccountRepository and sets it as
 * Global.Account. GetLicenses asks the same service for licences by login and token.
 * GetAccountForUser reads stored accounts from the local configuration database without a network
 * call. Each service call opens its own channel through WS.Init and disposes it before the answer
 * is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Client.Library.Repositories;
using SOS.Client.Core.DB;
using SOS.Contracts.Infiniscale.UserAccount;

namespace DorbeVex.Client.Library.AppServices
{
    public interface IAuth
    {
        Account Auth(Credentials credentials, string oneTimePassword = null, string deviceName = null);

        /// <summary>
        /// The account as the agent last knew it, without signing in.
        /// </summary>
        Account GetAccountForUser(Credentials credentials);

        /// <summary>
        /// The licences of other products that the account holds.
        /// </summary>
        IEnumerable<License> GetLicenses(Credentials credentials);
    }

    /// <summary>
    /// Signs accounts in at the account service; a signed-in account becomes the global account and
    /// is remembered in the local database.
    /// </summary>
    public class AuthService : IAuth
    {
        public Account Auth(Credentials credentials, string oneTimePassword = null, string deviceName = null)
        {
            AuthenticateResult result;
            using (var service = WS.Init<IUserAccountService>())
            {
                result = service.Channel.Authenticate(new AuthenticateRequest
                {
                    Login = credentials.Login,
                    Password = credentials.Password,
                    AuthToken = credentials.AuthToken,
                    OneTimePassword = oneTimePassword,
                    DeviceName = deviceName
                });
            }
            // A refused sign-in throws with status OK, while an authenticated account whose status
            // is not OK throws with that status, so the exception's status tells the two cases
            // apart.
            if (!result.Authenticated)
                throw new AuthException(result.Message, UserAccountStatus.OK);
            if (result.Status != UserAccountStatus.OK)
                throw new AuthException(result.Message, result.Status);

            // The token the service returned replaces the caller's token; the login and password
            // are carried over as given.
            var signedIn = new Credentials { Login = credentials.Login, Password = credentials.Password, AuthToken = result.AuthToken };
            var account = new Account(signedIn, result.Info, this);
            // Saved before it becomes global, so a failing save throws and leaves Global.Account
            // unchanged.
            AccountRepository.Save(account);
            Global.Account = account;
            return account;
        }

        public IEnumerable<License> GetLicenses(Credentials credentials)
        {
            List<License> licenses;
            using (var service = WS.Init<IUserAccountService>())
                licenses = service.Channel.GetLicenses(credentials.Login, credentials.AuthToken);
            // Only a null answer counts as a rejected token; an empty list is returned as it is.
            if (licenses == null)
                throw new AuthException("Invalid authentication token.", UserAccountStatus.OK);
            return licenses;
        }

        public Account GetAccountForUser(Credentials credentials)
        {
            // The login match ignores case; with no stored account for that login the result is
            // null.
            return new AccountRepository(DB.Config()).LoadAll()
                .FirstOrDefault(a => string.Equals(a.Login, credentials.Login, StringComparison.OrdinalIgnoreCase));
        }
    }
}

// Part of the stand-in for the backup provider's servers: sign-in and account information.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOS.Contracts.Infiniscale.UserAccount;

namespace CloudServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UserAccountService : IUserAccountService
    {
        private readonly AccountStore accounts;

        public UserAccountService(AccountStore accounts)
        {
            this.accounts = accounts;
        }

        /// <summary>
        /// Signs in by password, or by a token the service gave; the account's token is kept until
        /// the next password sign-in.
        /// </summary>
        public AuthenticateResult Authenticate(AuthenticateRequest request)
        {
            var account = accounts.Find(request.Login);
            var byPassword = account != null && request.Password != null && account.Password == request.Password;
            var byToken = account != null && request.AuthToken != null && account.AuthToken == request.AuthToken;
            if (!byPassword && !byToken)
                return new AuthenticateResult { Message = "Invalid username or password." };
            if (account.Status != UserAccountStatus.OK)
                return new AuthenticateResult { Authenticated = true, Status = account.Status, Message = "The account is " + account.Status.ToString().ToLowerInvariant() + "." };
            if (byPassword)
            {
                account.AuthToken = Guid.NewGuid().ToString("N");
                accounts.Save();
            }
            return new AuthenticateResult { Authenticated = true, Status = UserAccountStatus.OK, AuthToken = account.AuthToken, Info = account.Info };
        }

        /// <summary>
        /// No account holds a licence of another product here.
        /// </summary>
        public List<License> GetLicenses(string login, string authToken)
        {
            return accounts.FindSignedIn(login, authToken) == null ? null : new List<License>();
        }
    }
}

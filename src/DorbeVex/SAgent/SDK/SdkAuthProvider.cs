/*
 * Tracks SDK sessions by pairing a freshly generated identity token with an authenticated account,
 * and turns authentication outcomes into WCF typed faults. SignIn authenticates through the
 * injected IAuth service under a lock and stores the account. When a server token was supplied,
 * SignIn then pushes it to every stored account with the same login and publishes a renewal event.
 * GetAccountInfo and GetUserSettings resolve the identity through GetAccount and copy account data
 * into contract objects. SignOut removes the pairing. Both GetAccount and SignOut raise a
 * NotSignedIn fault for a null or unknown identity.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using JetBrains.Annotations;
using SOS.Contracts.Infiniscale.UserAccount;
using SOS.Operations;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Contracts.Faults;
using SOS.SharedEverywhere.Exstensions;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent.SDK
{
    public class SdkAuthProvider
    {
        private readonly IAuth _authService;

        /// <summary>
        /// Sessions exist only in memory. SignIn adds entries and only SignOut removes them, so
        /// several identities can map to accounts sharing one login.
        /// </summary>
        private readonly ConcurrentDictionary<IdentityContract, Account> _accounts =
            new ConcurrentDictionary<IdentityContract, Account>();

        /// <summary>
        /// Only SignIn takes this lock; lookups, sign-out and token updates rely on the concurrent
        /// dictionary alone.
        /// </summary>
        private readonly object _signInLock = new object();

        public SdkAuthProvider([NotNull] IAuth authService)
        {
            _authService = authService;
        }

        public SignInResponse SignIn(CredentialsContract credentials)
        {
            lock (_signInLock)
            {
                try
                {
                    // If this call throws, nothing is stored, and the catch blocks below convert
                    // the exception into a fault.
                    var account = _authService.Auth(new Credentials
                    {
                        Login = credentials.Login,
                        Password = credentials.Password,
                        AuthToken = credentials.ServerAuthToken
                    }, null, null);

                    // Each sign-in gets a new GUID, so signing in twice with the same credentials
                    // yields two independent sessions, each needing its own SignOut.
                    var identity = new IdentityContract
                    {
                        SdkToken = Guid.NewGuid().ToString()
                    };
                    _accounts.TryAdd(identity, account);

                    // This runs after the new account is stored, so the update loop reaches this
                    // session as well as older sessions for the same login.
                    if (!credentials.ServerAuthToken.IsNullOrEmpty())
                    {
                        UpdateServerAuthToken(new UpdateServerAuthTokenRequest
                        {
                            AccountLogin = credentials.Login,
                            NewServerAuthToken = credentials.ServerAuthToken
                        });
                    }

                    // The returned token is read from the authenticated account, not echoed from
                    // the request.
                    return new SignInResponse
                    {
                        Identity = identity,
                        ServerAuthToken = account.AuthToken
                    };
                }
                catch (AuthException ex)
                {
                    // Any status other than OK means the account itself is unusable; only an OK
                    // status is reported as bad credentials.
                    if (ex.AccountStatus != UserAccountStatus.OK)
                    {
                        throw new FaultException<AccountNotActive>(
                            new AccountNotActive(), new FaultReason(ex.Message));
                    }
                    throw new FaultException<InvalidUsernameOrPassword>(
                        new InvalidUsernameOrPassword(), new FaultReason(ex.Message));
                }
                catch (SOS.Client.Core.Web.Impl.MfaAuthException ex)
                {
                    // This catch must stay ahead of the general Exception catch, otherwise it
                    // would never be reached; both currently yield the same fault shape.
                    throw new FaultException<MethodCallFailed>(
                        new MethodCallFailed
                        {
                            Message = ex.Message
                        });
                }
                catch (Exception ex)
                {
                    throw new FaultException<MethodCallFailed>(
                        new MethodCallFailed
                        {
                            Message = ex.Message
                        });
                }
            }
        }

        public GetAccountInfoResponse GetAccountInfo(GetAccountInfoRequest accountInfoRequest)
        {
            var account = GetAccount(accountInfoRequest.Identity);

            // Refresh is optional. An AuthException during refresh is reported as an expired
            // server token rather than as a sign-in failure.
            if (accountInfoRequest.Refresh)
            {
                try
                {
                    account.RefreshInformation(_authService, false);
                }
                catch (AuthException ex)
                {
                    throw new FaultException<ServerAuthTokenExpiredContract>(
                        new ServerAuthTokenExpiredContract(), ex.Message);
                }
            }

            var response = new GetAccountInfoResponse();
            // The converter casts the Security and CacheLevel values to their contract enum types
            // and passes other properties through unchanged. Login is assigned explicitly
            // afterwards.
            var accountInfo = account.CloneData<AccountInfoContract>(
                property => false,
                (property, value) =>
                {
                    switch (property.Name)
                    {
                        case "Security":
                            return (SecurityTypeContract) value;
                        case "CacheLevel":
                            return (CacheLevelContract) value;
                        default:
                            return value;
                    }
                });
            accountInfo.Login = account.Login;
            response.AccountInfo = accountInfo;
            return response;
        }

        public GetUserSettingsResponse GetUserSettings(GetUserSettingsRequest userSettingsRequest)
        {
            var account = GetAccount(userSettingsRequest.Identity);

            var response = new GetUserSettingsResponse();
            response.UserSettings = account.Settings.CloneData<UserSettingsContract>();
            // The nested settings contracts are each cloned from the same Settings object and
            // assigned after the top-level clone.
            response.UserSettings.ExclusionFilesSettings =
                account.Settings.CloneData<ExclusionFilesSettingsContract>();
            response.UserSettings.OnlineBackupFilter =
                account.Settings.CloneData<OnlineBackupFilterContract>();
            response.UserSettings.ThrottlingSettings =
                account.Settings.CloneData<ThrottlingSettingsContract>();
            return response;
        }

        public Account GetAccount(IdentityContract identityContract)
        {
            Account account;
            // The null check must come first because ConcurrentDictionary throws
            // ArgumentNullException for a null key.
            if (identityContract == null || !_accounts.TryGetValue(identityContract, out account))
            {
                throw new FaultException<NotSignedIn>(new NotSignedIn());
            }
            return account;
        }

        public Account SignOut(IdentityContract identityContract)
        {
            Account account;
            // A second SignOut with the same identity finds nothing to remove and faults with
            // NotSignedIn.
            if (identityContract == null || !_accounts.TryRemove(identityContract, out account))
            {
                throw new FaultException<NotSignedIn>(new NotSignedIn());
            }
            return account;
        }

        public void UpdateServerAuthToken(UpdateServerAuthTokenRequest request)
        {
            // Logins match ignoring case under the invariant culture, so sessions for "User1" and
            // "user1" both receive the new token.
            foreach (
                var item in
                    _accounts.Where(
                        e =>
                            string.Compare(e.Value.Login, request.AccountLogin,
                                StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                item.Value.Credentials.AuthToken = request.NewServerAuthToken;
            }

            // The event is published even when no stored session matched the login.
            CaliburnExt.PublishOnCurrentThread(
                new SOS.Client.Core.Web.RenewServerAuthTokenEvent(request.AccountLogin,
                    request.NewServerAuthToken));
        }
    }
}

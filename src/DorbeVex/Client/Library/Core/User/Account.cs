using System;
using System.Collections.Generic;
using System.Threading;
using Caliburn.Micro;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.SAgent;
using SOS.Client.Core;
using SOS.Client.Core.Secure;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.UserAccount;

namespace DorbeVex.Client.Library.Core.User
{
    public enum CacheLevel
    {
        Off,
        Full,
        /// <summary>
        /// Files whose size lies within the account's cache thresholds.
        /// </summary>
        Bounded
    }

    /// <summary>
    /// A signed-in account: its credentials, what the account service said of it, and the user's
    /// own settings.
    /// </summary>
    public class Account : ICredentialsProvider
    {
        private UserAccountInfo info;
        private DateTime refreshed;

        public Account(Credentials credentials, UserAccountInfo info, IAuth auth)
        {
            Credentials = credentials;
            Auth = auth;
            Update(info);
            Settings = UserSettings.Load(Login);
        }

        public Credentials Credentials { get; private set; }

        public string Login
        {
            get { return Credentials.Login; }
        }

        public string Password
        {
            get { return Credentials.Password; }
        }

        public string AuthToken
        {
            get { return Credentials.AuthToken; }
        }

        public IUserSettings Settings { get; private set; }

        public IAuth Auth { get; private set; }

        public string Email
        {
            get { return info.Email; }
        }

        public IEnumerable<string> Emails
        {
            get { return info.Emails; }
        }

        public bool HasEmail
        {
            get { return !string.IsNullOrEmpty(Email); }
        }

        public bool SendEmailReport
        {
            get { return info.SendEmailReport; }
        }

        public long AccountSize
        {
            get { return info.AccountSize; }
        }

        public bool IsBackupBlockedDueToAccountOverQuota
        {
            get { return info.IsBackupBlockedDueToAccountOverQuota; }
        }

        /// <summary>
        /// Set for a run that may go past the account size (a database backup, say).
        /// </summary>
        public bool AllowUploadOverAccountSize { get; set; }

        public int ThreadsCount
        {
            get { return Math.Max(1, info.ThreadsCount); }
        }

        public bool IsLocalBackupOn
        {
            get { return info.IsLocalBackupOn; }
        }

        public CacheLevel CacheLevel
        {
            get { return (CacheLevel)info.CacheLevel; }
        }

        public int IntlCacheFloorThresholdInMb
        {
            get { return info.IntlCacheFloorThresholdInMb; }
        }

        public int IntlCacheCeilingThresholdInMb
        {
            get { return info.IntlCacheCeilingThresholdInMb; }
        }

        public string SID
        {
            get { return info.SID; }
        }

        public string ExchangeUser
        {
            get { return info.ExchangeUser; }
        }

        public string ExchangePassword
        {
            get { return info.ExchangePassword; }
        }

        public AccountFeatures EnabledFeatures
        {
            get { return info.EnabledFeatures ?? new AccountFeatures(); }
        }

        public DateTime LastBackupTime { get; set; }

        public IBackupServer BackupServer
        {
            get { return new BackupServer(this); }
        }

        public IInfiniscaleServer InfiniscaleServer
        {
            get { return new SOS.Client.Core.Web.Impl.InfiniscaleServer(Credentials); }
        }

        /// <summary>
        /// The key the account's data is encrypted with.
        /// </summary>
        public IEncKey GetEncKey()
        {
            return new EncKey(info.EncryptionKey);
        }

        /// <summary>
        /// Reads the account again from the account service, unless it was read within the last
        /// minute and no refresh is forced.
        /// </summary>
        public void RefreshInformation(bool force)
        {
            RefreshInformation(Auth, force);
        }

        public void RefreshInformation(IAuth auth, bool force)
        {
            if (!force && DateTime.UtcNow - refreshed < TimeSpan.FromMinutes(1))
                return;
            var fresh = auth.Auth(Credentials);
            Credentials.AuthToken = fresh.AuthToken;
            Update(fresh.info);
        }

        /// <summary>
        /// Signs in again for a new token. An account signed in with a server token alone cannot:
        /// given a token that can be cancelled, it asks for a new one
        /// (WaitingForRenewServerAuthTokenEvent) and waits until one comes for its login
        /// (RenewServerAuthTokenEvent) or the token is cancelled.
        /// </summary>
        public void Renew(CancellationToken token)
        {
            try
            {
                RefreshInformation(true);
            }
            catch (AuthException) when (string.IsNullOrEmpty(Password) && token.CanBeCanceled)
            {
                var renewal = new ServerAuthTokenRenewal(Login);
                Context.I.LogManager.EventAggregator.Subscribe(renewal);
                try
                {
                    CaliburnExt.PublishOnCurrentThread(new WaitingForRenewServerAuthTokenEvent { AccountLogin = Login });
                    renewal.Renewed.Wait(token);
                    Credentials.AuthToken = renewal.NewToken;
                }
                finally
                {
                    Context.I.LogManager.EventAggregator.Unsubscribe(renewal);
                }
            }
        }

        /// <summary>
        /// Reads the user's settings again.
        /// </summary>
        public void ReloadSettings()
        {
            Settings = UserSettings.Load(Login);
        }

        internal UserAccountInfo Info
        {
            get { return info; }
        }

        private void Update(UserAccountInfo accountInfo)
        {
            info = accountInfo ?? new UserAccountInfo();
            refreshed = DateTime.UtcNow;
        }

        private sealed class ServerAuthTokenRenewal : IHandle<RenewServerAuthTokenEvent>
        {
            private readonly string login;

            public ServerAuthTokenRenewal(string login)
            {
                this.login = login;
                Renewed = new ManualResetEventSlim();
            }

            public ManualResetEventSlim Renewed { get; private set; }

            public string NewToken { get; private set; }

            public void Handle(RenewServerAuthTokenEvent message)
            {
                if (string.Equals(message.AccountLogin, login, StringComparison.OrdinalIgnoreCase))
                {
                    NewToken = message.NewServerAuthToken;
                    Renewed.Set();
                }
            }
        }
    }
}

using System.Collections.Generic;
using System.ServiceModel;

namespace SOS.Contracts.Infiniscale.UserAccount
{
    /// <summary>
    /// The account service: signs a login in and answers what the account may do.
    /// </summary>
    [ServiceContract]
    public interface IUserAccountService
    {
        [OperationContract]
        AuthenticateResult Authenticate(AuthenticateRequest request);

        /// <summary>
        /// The licences of other products that the account holds; null for an invalid token.
        /// </summary>
        [OperationContract]
        List<License> GetLicenses(string login, string authToken);
    }

    /// <summary>
    /// Products whose licences an account can hold.
    /// </summary>
    public enum Products
    {
        /// <summary>
        /// ShadowProtect Server Edition.
        /// </summary>
        SPE,

        /// <summary>
        /// ShadowProtect Small Business Edition.
        /// </summary>
        SBE
    }

    public class License
    {
        public Products Product { get; set; }

        public string SerialNumber { get; set; }
    }

    public enum UserAccountStatus
    {
        OK,
        Inactive,
        Suspended
    }

    public class AuthenticateRequest
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public string AuthToken { get; set; }

        public string OneTimePassword { get; set; }

        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Authenticated is false for an unknown login or a wrong password; an account that may not be
    /// used is authenticated with a Status other than OK.
    /// </summary>
    public class AuthenticateResult
    {
        public bool Authenticated { get; set; }

        public UserAccountStatus Status { get; set; }

        public string Message { get; set; }

        public string AuthToken { get; set; }

        public UserAccountInfo Info { get; set; }
    }

    public class UserAccountInfo
    {
        public string Email { get; set; }

        public string[] Emails { get; set; }

        public bool SendEmailReport { get; set; }

        public long AccountSize { get; set; }

        public bool IsBackupBlockedDueToAccountOverQuota { get; set; }

        public int ThreadsCount { get; set; }

        public bool IsLocalBackupOn { get; set; }

        public int CacheLevel { get; set; }

        public int IntlCacheFloorThresholdInMb { get; set; }

        public int IntlCacheCeilingThresholdInMb { get; set; }

        public string SID { get; set; }

        public string ExchangeUser { get; set; }

        public string ExchangePassword { get; set; }

        /// <summary>
        /// The account's data key, base64.
        /// </summary>
        public string EncryptionKey { get; set; }

        public AccountFeatures EnabledFeatures { get; set; }
    }

    /// <summary>
    /// The paid features the account has.
    /// </summary>
    public class AccountFeatures
    {
        public bool Exchange { get; set; }

        public bool Sql { get; set; }

        public bool BareMetal { get; set; }

        public bool AdvancedFolder { get; set; }
    }
}

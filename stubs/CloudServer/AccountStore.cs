// Part of the stand-in for the backup provider's servers: the accounts, kept in accounts.xml in
// the server's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Serialization;
using SOS.Contracts.CentralManagement.DataContracts;
using SOS.Contracts.CentralManagement.Faults;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.Contracts.Infiniscale.UserAccount;

namespace CloudServer
{
    public class StoredAccount
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public UserAccountStatus Status { get; set; }

        public string AuthToken { get; set; }

        public UserAccountInfo Info { get; set; }

        public RansomwareSettings Ransomware { get; set; }

        public ImageStreamSettings ImageStream { get; set; }

        public AccountBackupPolicyInfo Policy { get; set; }

        public BareMetalSettings BareMetal { get; set; }

        public Settings CentralManagement { get; set; }
    }

    public class AccountStore
    {
        private readonly string path;
        private readonly List<StoredAccount> accounts;

        public AccountStore(string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            path = Path.Combine(dataFolder, "accounts.xml");
            accounts = File.Exists(path) ? Read() : new List<StoredAccount>();
        }

        public string DataFolder { get; private set; }

        /// <summary>
        /// Adds or replaces an account; one without a data key gets a new one, one without a
        /// storage space gets 10 GB, and paid features stay off unless the info turns them on.
        /// </summary>
        public StoredAccount Add(string login, string password, UserAccountInfo info = null, UserAccountStatus status = UserAccountStatus.OK)
        {
            info = info ?? new UserAccountInfo();
            info.EnabledFeatures = info.EnabledFeatures ?? new AccountFeatures();
            if (info.AccountSize == 0)
                info.AccountSize = 10L << 30;
            if (string.IsNullOrEmpty(info.EncryptionKey))
            {
                var key = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(key);
                info.EncryptionKey = Convert.ToBase64String(key);
            }
            var account = new StoredAccount { Login = login, Password = password, Status = status, Info = info };
            lock (accounts)
            {
                accounts.RemoveAll(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
                accounts.Add(account);
                Save();
            }
            return account;
        }

        public StoredAccount Find(string login)
        {
            lock (accounts)
                return accounts.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The account, when the token is the one it holds; else null.
        /// </summary>
        public StoredAccount FindSignedIn(string login, string authToken)
        {
            var account = Find(login);
            return account != null && account.AuthToken != null && account.AuthToken == authToken ? account : null;
        }

        /// <summary>
        /// The account, when the token is the one it holds; else the fault of a refused token.
        /// </summary>
        public StoredAccount CheckSignedIn(string login, string authToken)
        {
            var account = FindSignedIn(login, authToken);
            if (account == null)
                throw new FaultException<InvalidAuthenticationTokenFault>(new InvalidAuthenticationTokenFault(), "Invalid authentication token.");
            return account;
        }

        public StoredAccount FindByToken(string authToken)
        {
            lock (accounts)
                return accounts.FirstOrDefault(a => a.AuthToken != null && a.AuthToken == authToken);
        }

        public void Save()
        {
            lock (accounts)
            {
                using (var stream = File.Create(path))
                    new XmlSerializer(typeof(List<StoredAccount>)).Serialize(stream, accounts);
            }
        }

        private List<StoredAccount> Read()
        {
            using (var stream = File.OpenRead(path))
                return (List<StoredAccount>)new XmlSerializer(typeof(List<StoredAccount>)).Deserialize(stream);
        }
    }
}

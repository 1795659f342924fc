/*
 * Reads and writes the accounts table. LoadAll builds one Account per row of the instance's
 * database, from its credentials, stored info XML and last backup time, and all of them share one
 * AuthService. The static Save writes through DB.Config() instead: it updates the row with the
 * account's login and inserts one when none matched. Info is stored as XML by one shared
 * serializer, so ReadInfo reads back what Save wrote.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.DB;
using SOS.Contracts.Infiniscale.UserAccount;

namespace DorbeVex.Client.Library.Repositories
{
    public interface IAccountRepository
    {
        IEnumerable<Account> LoadAll();
    }

    /// <summary>
    /// The accounts that signed in on this machine, with what the account service last said of
    /// them, in the accounts table.
    /// </summary>
    public class AccountRepository : IAccountRepository
    {
        private static readonly XmlSerializer InfoSerializer = new XmlSerializer(typeof(UserAccountInfo));
        private readonly IDatabase database;

        public AccountRepository(IDatabase database)
        {
            this.database = database;
        }

        public IEnumerable<Account> LoadAll()
        {
            var auth = new AuthService();
            // ToList reads every row now, so enumerating the result again does not query the table
            // again.
            return database.ExecuteReader("SELECT login, password, auth_token, info, last_backup_time FROM accounts")
                .Select(row => new Account(
                    new Credentials { Login = row.As<string>("login"), Password = row.As<string>("password"), AuthToken = row.As<string>("auth_token") },
                    ReadInfo(row.As<string>("info")), auth)
                {
                    LastBackupTime = row.As<System.DateTime>("last_backup_time")
                })
                .ToList();
        }

        public static void Save(Account account)
        {
            var info = new StringWriter();
            InfoSerializer.Serialize(info, account.Info);
            var database = DB.Config();
            // The login comes last in both statements, so one argument array fits the UPDATE's
            // WHERE and the INSERT's column order.
            var args = new object[] { account.Password, account.AuthToken, info.ToString(), account.LastBackupTime, account.Login };
            // When the UPDATE changes 0 rows, the login has no row yet and the INSERT adds it.
            if (database.ExecuteNonQuery("UPDATE accounts SET password = ?, auth_token = ?, info = ?, last_backup_time = ? WHERE login = ?", args) == 0)
                database.ExecuteNonQuery("INSERT INTO accounts (password, auth_token, info, last_backup_time, login) VALUES (?, ?, ?, ?, ?)", args);
        }

        private static UserAccountInfo ReadInfo(string xml)
        {
            // A null or empty info column yields null info instead of a deserialization error.
            return string.IsNullOrEmpty(xml) ? null : (UserAccountInfo)InfoSerializer.Deserialize(new StringReader(xml));
        }
    }
}

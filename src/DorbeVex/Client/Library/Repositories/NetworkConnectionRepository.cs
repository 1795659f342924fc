using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorbeVex.Client.Library.Core;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Repositories
{
    /// <summary>
    /// What a share connection of a login is for.
    /// </summary>
    public enum NetworkConnectionType
    {
        /// <summary>
        /// A share the login's backup reads from.
        /// </summary>
        Protect
    }

    /// <summary>
    /// The shares of the logins with the credentials to connect them, in the network_connections
    /// table; a share saved again replaces what was saved of it.
    /// </summary>
    public class NetworkConnectionRepository
    {
        public void Save(NetworkConnection connection, string login, NetworkConnectionType type)
        {
            DB.Config().ExecuteNonQuery("INSERT OR REPLACE INTO network_connections (login, type, remote_name, user, password) VALUES (?, ?, ?, ?, ?)",
                login, type, connection.RemoteName, connection.Login, connection.Password);
        }

        public IEnumerable<NetworkConnection> Load(string login, NetworkConnectionType type)
        {
            return DB.Config().ExecuteReader("SELECT remote_name, user, password FROM network_connections WHERE login = ? AND type = ? ORDER BY remote_name", login, type)
                .Select(row => new NetworkConnection(row.As<string>("remote_name"), new NetworkCredential(row.As<string>("user"), row.As<string>("password"))))
                .ToList();
        }
    }
}

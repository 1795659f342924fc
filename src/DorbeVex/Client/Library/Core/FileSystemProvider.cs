using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.Client.Library.Core
{
    public class FileSystemProvider
    {
        /// <summary>
        /// The shares the login's backup reads from, with the credentials saved for them when
        /// asked.
        /// </summary>
        public IEnumerable<NetShare> GetSharesForAccount(string login, bool withCredentials)
        {
            return new NetworkConnectionRepository().Load(login, NetworkConnectionType.Protect)
                .Select(c => new NetShare
                {
                    RemoteName = c.RemoteName,
                    LocalName = c.LocalName,
                    Credo = withCredentials ? new Credentials { Login = c.Login, Password = c.Password } : null
                })
                .ToList();
        }
    }
}

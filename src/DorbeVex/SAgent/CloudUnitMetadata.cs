/*
 * Builds Base64 text from the UTF-8 bytes of a data unit's name, path and parent path and of an
 * account's login, computing each value on its first read and caching it in a field for later
 * reads.
 */
using System.Text;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Core;
using System;

namespace DorbeVex.SAgent
{
    public class CloudUnitMetadata
    {
        private readonly Account account;
        private readonly DataUnit unit;
        private string login64;
        private string name64;
        private string parentPath64;
        private string path64;

        public CloudUnitMetadata(Account account, DataUnit unit)
        {
            this.account = account;
            this.unit = unit;
        }

        public string Name64
        {
            // A null field means the value has not been built yet; the ?? expression stores the
            // encoded value and returns it in one step.
            get { return name64 ?? (name64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(unit.Name))); }
        }

        public string Path64
        {
            get { return path64 ?? (path64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(unit.Path))); }
        }

        public string Login64
        {
            get { return login64 ?? (login64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(account.Login))); }
        }

        public string ParentPath64
        {
            get
            {
                // The parent path gets a trailing backslash before encoding, so a parent path
                // C:\Data is encoded as C:\Data\ instead.
                return parentPath64 ??
                       (parentPath64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(unit.Parent.Path + "\\")));
            }
        }
    }
}

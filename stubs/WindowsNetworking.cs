// Stand-in for the Windows share connection API (WNetAddConnection2 / WNetCancelConnection2 in
// mpr.dll), which does not exist here. Connections are only recorded: a share path is then used
// as it is.
using System.Collections.Generic;

namespace Windows.Networking
{
    public static class ShareConnections
    {
        private static readonly Dictionary<string, string> Connected = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Connects the share, mapped to the local name when one is given; 0 on success.
        /// </summary>
        public static int AddConnection(string remoteName, string localName, string userName, string password)
        {
            lock (Connected)
                Connected[localName ?? remoteName] = userName;
            return 0;
        }

        public static int CancelConnection(string name)
        {
            lock (Connected)
                Connected.Remove(name);
            return 0;
        }
    }
}

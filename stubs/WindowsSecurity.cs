// Stand-in for Windows logon and impersonation (LogonUser / ImpersonateLoggedOnUser in
// advapi32.dll), which do not exist here: the agent goes on as the account it runs as.
using System;

namespace Windows.Security
{
    public static class Logons
    {
        /// <summary>
        /// Logs the user on and acts as them until the result is disposed.
        /// </summary>
        public static IDisposable LogonUser(string user, string callingProcessName)
        {
            return new Impersonation();
        }

        private sealed class Impersonation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

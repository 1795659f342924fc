using System;
using System.Security.Principal;
using Windows.Security;

namespace DorbeVex.Client.Library.Core.Impersonation
{
    /// <summary>
    /// A Windows logon the agent acts as: Logon starts acting as the user, Logout and Dispose stop.
    /// </summary>
    public interface IWindowsUserContext : IDisposable
    {
        void Logon();

        void Logout();
    }

    public static class WindowsUserContext
    {
        private const string LocalSystemSid = "S-1-5-18";
        private const string NetworkServiceSid = "S-1-5-20";

        /// <summary>
        /// A context of the Windows user that asked for the work, known by name or by the process
        /// that called; with neither, the agent's own account.
        /// </summary>
        public static IWindowsUserContext GetMultipleImpersonationContext(string windowsUser, string callingProcessName)
        {
            return new UserContext(() => Logons.LogonUser(windowsUser, callingProcessName));
        }

        /// <summary>
        /// Acts as the Windows user that asked for the work, when one is known, until the result
        /// is disposed.
        /// </summary>
        public static IDisposable ImpersonateToUserIfNecessary(string windowsUser, string callingProcessName)
        {
            var context = GetMultipleImpersonationContext(windowsUser, callingProcessName);
            if (!string.IsNullOrEmpty(windowsUser) || !string.IsNullOrEmpty(callingProcessName))
                context.Logon();
            return context;
        }

        public static IWindowsUserContext LogonAsNetworkService()
        {
            var context = new UserContext(() => Logons.LogonUser(@"NT AUTHORITY\NetworkService", null));
            context.Logon();
            return context;
        }

        public static bool AmILocalSystem()
        {
            return CurrentSid() == LocalSystemSid;
        }

        public static bool AmINetworkService()
        {
            return CurrentSid() == NetworkServiceSid;
        }

        private static string CurrentSid()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                try
                {
                    return identity.User == null ? null : identity.User.Value;
                }
                catch (NotImplementedException)
                {
                    // No SIDs outside Windows: there the system account is root.
                    return identity.Name == "root" ? LocalSystemSid : null;
                }
            }
        }

        private sealed class UserContext : IWindowsUserContext
        {
            private readonly Func<IDisposable> logon;
            private IDisposable impersonation;

            public UserContext(Func<IDisposable> logon)
            {
                this.logon = logon;
            }

            public void Logon()
            {
                if (impersonation == null)
                    impersonation = logon();
            }

            public void Logout()
            {
                if (impersonation != null)
                    impersonation.Dispose();
                impersonation = null;
            }

            public void Dispose()
            {
                Logout();
            }
        }
    }
}

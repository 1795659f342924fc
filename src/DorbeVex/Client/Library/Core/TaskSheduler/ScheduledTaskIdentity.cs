using System;
using DorbeVex.Common;
using Microsoft.Win32.TaskScheduler;

namespace DorbeVex.Client.Library.Core.TaskSheduler
{
    /// <summary>
    /// The Windows account a scheduled task runs as.
    /// </summary>
    public class ScheduledTaskIdentity
    {
        private ScheduledTaskIdentity(string userId, string password, TaskLogonType logonType)
        {
            UserId = userId;
            Password = password;
            LogonType = logonType;
        }

        public string UserId { get; private set; }

        public string Password { get; private set; }

        public TaskLogonType LogonType { get; private set; }

        /// <summary>
        /// A user that is logged on with its password when the task runs.
        /// </summary>
        public static ScheduledTaskIdentity FromCredentials(WindowsCredentials credentials)
        {
            return new ScheduledTaskIdentity(credentials.DomainAndLogin, credentials.Password, TaskLogonType.Password);
        }

        /// <summary>
        /// A service account (SYSTEM, NETWORK SERVICE, ...), which needs no password.
        /// </summary>
        public static ScheduledTaskIdentity FromPrincipalName(string principalName)
        {
            return new ScheduledTaskIdentity(principalName, null, TaskLogonType.ServiceAccount);
        }

        /// <summary>
        /// The account the program runs as, when it is logged on.
        /// </summary>
        public static ScheduledTaskIdentity Current()
        {
            return new ScheduledTaskIdentity(Environment.UserDomainName + "\\" + Environment.UserName, null, TaskLogonType.InteractiveToken);
        }
    }
}

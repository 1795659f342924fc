using System;
using Windows.Security;

namespace DorbeVex.Client.Library
{
    public static class Impersonation
    {
        /// <summary>
        /// Acts as the Windows user that runs the process until the result is disposed.
        /// </summary>
        public static IDisposable ImpersonateUserViaProcess(int processId)
        {
            return Logons.LogonUser(null, "pid:" + processId);
        }
    }
}

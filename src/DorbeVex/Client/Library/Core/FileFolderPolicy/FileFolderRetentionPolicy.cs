using System.Collections.Generic;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Core.FileFolderPolicy
{
    public static class FileFolderRetentionPolicy
    {
        /// <summary>
        /// Files that changed again are no longer up for removal as unchanged.
        /// </summary>
        public static void ResetRemoveUnchangedPolicy(List<string> paths)
        {
            PolicyNotifications.Reset(PolicyNotifications.RemoveUnchanged, paths);
        }
    }
}

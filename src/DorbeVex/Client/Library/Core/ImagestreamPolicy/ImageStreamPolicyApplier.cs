using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.ImagestreamPolicy
{
    public static class ImageStreamPolicyApplier
    {
        /// <summary>
        /// Files of the Advanced Folders that are not in the cloud yet are up for moving there:
        /// the date they were first found so is kept until they are uploaded.
        /// </summary>
        public static void Apply(IBackupSession session, IProtectRepository protectRepository, IEnumerable<DataUnit> folders)
        {
            using (var reader = protectRepository.OpenFingerprintReader())
            {
                var notInCloud = folders.Where(f => f.IsContainer && Directory.Exists(f.Path()))
                    .SelectMany(f => Directory.EnumerateFiles(f.Path(), "*", SearchOption.AllDirectories))
                    .Where(p => reader.ReadWithCache(new Backup.BackupsetFile(p)) == null)
                    .ToList();
                PolicyNotifications.Notify(PolicyNotifications.MoveToCloud, notInCloud);
            }
        }

        /// <summary>
        /// Files that were just uploaded are no longer up for moving to the cloud.
        /// </summary>
        public static void ResetMoveToCloudNotificationDateForFiles(string[] paths)
        {
            PolicyNotifications.Reset(PolicyNotifications.MoveToCloud, paths);
        }
    }
}

using System.Collections.Generic;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using SOS.Contracts.Infiniscale.ImageStream;

namespace DorbeVex.Client.Library.Core.PolicyAppliers
{
    /// <summary>
    /// Keeps a scheduled task for each Advanced Folder backup of the account.
    /// </summary>
    public class ImageStreamScheduleApplier
    {
        private readonly Account account;

        public ImageStreamScheduleApplier(IBackupSession session)
            : this(session.Account)
        {
        }

        public ImageStreamScheduleApplier(Account account)
        {
            this.account = account;
        }

        /// <summary>
        /// Schedules the folders of the settings, as the account the settings name or else the
        /// current one.
        /// </summary>
        public void ApplyPolicy(ImageStreamSettings settings, string osUser)
        {
            if (settings == null || settings.ImageStreamFolders == null || settings.ImageStreamFolders.Count == 0)
                return;
            var identity = settings.RunAsEnabled
                ? ScheduledTaskIdentity.FromCredentials(new WindowsCredentials(settings.RunAsUsername, settings.RunAsPassword))
                : ScheduledTaskIdentity.Current();
            ApplySchedule(identity, new ImageStreamRepository().GetFolders(account.Login, settings));
        }

        /// <summary>
        /// One daily task per folder with a backup time, in place of the account's earlier ones.
        /// </summary>
        public void ApplySchedule(ScheduledTaskIdentity identity, IEnumerable<ImageStreamFolder> folders)
        {
            TaskService.DeleteImageStreamTasks(account.Login);
            foreach (var folder in folders)
            {
                if (folder.BackupTime != null)
                    TaskService.SaveImageStreamTask(account.Login, new TaskTime { Frequency = TaskFrequency.Daily, StartTime = folder.BackupTime.Value }, identity, folder.ImageStreamFolderId);
            }
        }
    }
}

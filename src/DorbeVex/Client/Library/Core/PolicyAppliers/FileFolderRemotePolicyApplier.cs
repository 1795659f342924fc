using System;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Contracts.Infiniscale.BackupPolicy;

namespace DorbeVex.Client.Library.Core.PolicyAppliers
{
    /// <summary>
    /// The files-and-folders backup an administrator set for the account at the provider.
    /// </summary>
    public class FileFolderRemotePolicyApplier
    {
        private readonly Account account;
        private readonly IEventBus bus;

        public FileFolderRemotePolicyApplier(IBackupSession session)
            : this(session.Account)
        {
            bus = session.Bus;
        }

        public FileFolderRemotePolicyApplier(Account account)
        {
            this.account = account;
        }

        /// <summary>
        /// The account's policy, or null when it has none.
        /// </summary>
        public AccountBackupPolicyInfo RequestRemotePolicy()
        {
            return account.InfiniscaleServer.GetBackupPolicy(() => account.AuthToken, () => account.RefreshInformation(true), CancellationToken.None);
        }

        /// <summary>
        /// Makes the policy's selection (with the user's personal folders when it asks for them)
        /// the account's backup set; null when the account has no policy.
        /// </summary>
        public AccountBackupPolicyInfo RequestAndApplyRemotePolicy(OsUserInfo osUserInfo)
        {
            var policy = RequestRemotePolicy();
            if (policy == null)
                return null;
            var fileset = new Fileset();
            fileset.IncludedDirs.AddRange(policy.Folders ?? Enumerable.Empty<string>());
            if (policy.BackupPersonalFolders && osUserInfo.PersonalFolders != null)
                fileset.IncludedDirs.AddRange(osUserInfo.PersonalFolders.Except(fileset.IncludedDirs));
            fileset.Exclusions.AddRange(policy.Exclusions ?? Enumerable.Empty<string>());
            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, true);
            if (bus != null)
                bus.Event<PolicyApplied>().Raise();
            return policy;
        }

        /// <summary>
        /// The Windows account the policy's backup runs as, if it names one.
        /// </summary>
        public WindowsCredentials GetCredentialsFrom(AccountBackupPolicyInfo policy)
        {
            return string.IsNullOrEmpty(policy.RunAsUsername) ? null : new WindowsCredentials(policy.RunAsUsername, policy.RunAsPassword);
        }

        /// <summary>
        /// Makes the account's scheduled backup task what the policy says: run as the credentials
        /// (else as the system account when the policy scans the user's folders from there, else
        /// as the current account), or no task when the policy has no schedule.
        /// </summary>
        public void RefreshScheduledTask(AccountBackupPolicyInfo policy, WindowsCredentials credentials)
        {
            if (policy.ScheduleStartTime == null)
            {
                TaskService.DeleteTask(TaskService.GetOnlineBackupTaskName(account.Login));
                return;
            }
            var days = policy.ScheduleDays ?? new DayOfWeek[0];
            var time = new TaskTime { Frequency = days.Length == 0 ? TaskFrequency.Daily : TaskFrequency.Weekly, StartTime = policy.ScheduleStartTime.Value, DaysOfWeek = days };
            var identity = credentials != null ? ScheduledTaskIdentity.FromCredentials(credentials)
                : policy.UseSystemAccountForScanningUserPersonalFolders ? ScheduledTaskIdentity.FromPrincipalName("SYSTEM")
                : ScheduledTaskIdentity.Current();
            TaskService.SaveOnlineBackupTask(account.Login, time, identity, false);
        }
    }
}

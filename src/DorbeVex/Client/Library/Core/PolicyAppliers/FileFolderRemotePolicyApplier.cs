using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Repositories;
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
    }
}

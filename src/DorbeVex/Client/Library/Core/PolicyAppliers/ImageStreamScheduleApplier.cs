using DorbeVex.Client.Library.Core.User;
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

        public void ApplyPolicy(ImageStreamSettings settings, string osUser)
        {
        }
    }
}

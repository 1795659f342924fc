using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.Backup
{
    public static class BackupsetSweeper
    {
        /// <summary>
        /// Empties the login's files-and-folders selection, unless a policy set it: then it stays,
        /// with a warning.
        /// </summary>
        public static void RemoveFileFolderBackupset(Account account, out bool isWarning, out string warningDetails)
        {
            isWarning = BackupsetRepository.IsSetByPolicy(account.Login, BackupOption.Files);
            warningDetails = isWarning ? Strings.BackupsetSweeper_SetByPolicy : null;
            if (!isWarning)
                BackupsetRepository.Save(account.Login, BackupOption.Files, new Fileset(), false);
        }
    }
}

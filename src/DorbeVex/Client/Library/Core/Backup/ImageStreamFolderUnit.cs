/*
 * Turns an Advanced Folder entry from the service contract into a backup-set folder with its hash
 * id, optional age limit and share credentials.
 */
using System.Net;
using SOS.Contracts.Infiniscale.ImageStream;

namespace DorbeVex.Client.Library.Core.Backup
{
    /// <summary>
    /// The folder of an Advanced Folder backup, with its own period and share credentials.
    /// </summary>
    public class ImageStreamFolderUnit : BackupsetFolder
    {
        public ImageStreamFolderUnit(ImageStreamFolder folder)
            : base(folder.Path)
        {
            PathHashId = folder.PathHashId;
            UseBackupWithinDays = folder.BackupWithinDays.HasValue;
            // With no period set, the flag is false and the number is 0, so check
            // UseBackupWithinDays before using BackupWithinDays.
            BackupWithinDays = folder.BackupWithinDays ?? 0;
            // Credentials stay null unless a user name is given; a password without a user name is
            // ignored.
            if (!string.IsNullOrEmpty(folder.UserName))
                Credentials = new NetworkCredential(folder.UserName, folder.Password);
        }

        public string PathHashId { get; private set; }

        public bool UseBackupWithinDays { get; private set; }

        public int BackupWithinDays { get; private set; }

        public NetworkCredential Credentials { get; private set; }
    }
}

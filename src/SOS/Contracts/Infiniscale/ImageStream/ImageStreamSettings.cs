using System;
using System.Collections.Generic;

namespace SOS.Contracts.Infiniscale.ImageStream
{
    /// <summary>
    /// The account's Advanced Folder (ImageStream) backups and the Windows account they run as.
    /// </summary>
    public class ImageStreamSettings
    {
        public List<ImageStreamFolder> ImageStreamFolders { get; set; }

        public bool RunAsEnabled { get; set; }

        public string RunAsUsername { get; set; }

        public string RunAsPassword { get; set; }
    }

    public class ImageStreamFolder
    {
        public int ImageStreamFolderId { get; set; }

        /// <summary>
        /// The id of the folder's backup set.
        /// </summary>
        public string PathHashId { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Only files changed within that many days are backed up; null for all.
        /// </summary>
        public int? BackupWithinDays { get; set; }

        /// <summary>
        /// The share account for a folder on a share.
        /// </summary>
        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The folder is backed up every day at this time; not on a schedule when none.
        /// </summary>
        public DateTime? BackupTime { get; set; }
    }
}

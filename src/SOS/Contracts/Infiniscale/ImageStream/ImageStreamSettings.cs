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
    }
}

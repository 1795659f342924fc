using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.Backup;
using SOS.Client.Core;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core
{
    /// <summary>
    /// Which files of a backup set are backed up.
    /// </summary>
    public interface IBackupsetFilter
    {
        /// <summary>
        /// What the filter leaves out, for the user; empty when it leaves out nothing.
        /// </summary>
        string Description();

        bool IsAllowed(DataUnit file);
    }
}

namespace DorbeVex.Client.Library.Core.BackupsetFilter
{
    public class NullBackupFilter : IBackupsetFilter
    {
        public string Description()
        {
            return string.Empty;
        }

        public bool IsAllowed(DataUnit file)
        {
            return true;
        }
    }

    /// <summary>
    /// Files the server asked to have again: all of them.
    /// </summary>
    public class ReuploadFilter : NullBackupFilter
    {
    }

    /// <summary>
    /// The user's settings and the selection's exclusions: excluded paths and extensions, hidden
    /// and system files when the settings say so, and files over the size limit.
    /// </summary>
    public class OnlineBackupFilter : IBackupsetFilter
    {
        private readonly IUserSettings settings;
        private readonly List<string> exclusions;

        public OnlineBackupFilter(IUserSettings settings, IEnumerable<string> exclusions)
        {
            this.settings = settings;
            this.exclusions = (exclusions ?? Enumerable.Empty<string>()).ToList();
        }

        public string Description()
        {
            return settings.MaxFileSizeMb > 0 ? string.Format("Files larger than {0} MB are not backed up.", settings.MaxFileSizeMb) : string.Empty;
        }

        public bool IsAllowed(DataUnit file)
        {
            var path = file.Path();
            if (exclusions.Any(e => PathUtils.IsAtOrUnder(path, e)))
                return false;
            if ((settings.ExcludedExtensions ?? new string[0]).Any(x => string.Equals(x.StartsWith(".") ? x : "." + x, file.Extension, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (settings.MaxFileSizeMb > 0 && file.Size > settings.MaxFileSizeMb * 1024 * 1024)
                return false;
            if (settings.ExcludeHiddenFiles || settings.ExcludeSystemFiles)
            {
                var attributes = File.GetAttributes(path);
                if ((settings.ExcludeHiddenFiles && attributes.HasFlag(FileAttributes.Hidden)) || (settings.ExcludeSystemFiles && attributes.HasFlag(FileAttributes.System)))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// An Advanced Folder backup: files changed within the last days when a period is set, and
    /// Outlook offline (.ost) files only when the settings back them up.
    /// </summary>
    public class AdvancedFolderBackupFilter : IBackupsetFilter
    {
        private readonly int? backupWithinDays;
        private readonly bool backupOstFiles;

        public AdvancedFolderBackupFilter(int? backupWithinDays, bool backupOstFiles)
        {
            this.backupWithinDays = backupWithinDays;
            this.backupOstFiles = backupOstFiles;
        }

        public AdvancedFolderBackupFilter(bool backupOstFiles)
            : this(null, backupOstFiles)
        {
        }

        public string Description()
        {
            return backupWithinDays.HasValue ? string.Format("Files changed within the last {0} day(s) are backed up.", backupWithinDays) : string.Empty;
        }

        public bool IsAllowed(DataUnit file)
        {
            if (!backupOstFiles && string.Equals(file.Extension, ".ost", StringComparison.OrdinalIgnoreCase))
                return false;
            return !backupWithinDays.HasValue || file.ModificationTimeUtc() >= DateTime.UtcNow.AddDays(-backupWithinDays.Value);
        }
    }
}

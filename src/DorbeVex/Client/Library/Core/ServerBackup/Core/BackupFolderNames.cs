using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorbeVex.Client.Library.Core.ServerBackup.Core
{
    /// <summary>
    /// The folders a database's backups are staged in: one per run, named by the time the run
    /// began (UTC), under the database's folder in its temp folder. The folder names travel to the
    /// cloud with the files.
    /// </summary>
    public static class BackupFolderNames
    {
        private const string Format = "yyyyMMddHHmmss";

        public static string New(string suffix = "")
        {
            return DateTime.UtcNow.ToString(Format, CultureInfo.InvariantCulture) + suffix;
        }

        public static bool IsRun(string name)
        {
            return name != null && name.Length >= Format.Length && name.Take(Format.Length).All(char.IsDigit);
        }

        /// <summary>
        /// A path relative to the temp folder, beginning with a separator.
        /// </summary>
        public static string Relative(params string[] parts)
        {
            return Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}

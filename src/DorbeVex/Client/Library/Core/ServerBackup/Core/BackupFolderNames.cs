using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorbeVex.Client.Library.Core.ServerBackup.Core
{
    /// <summary>
    /// The names of a database's backups (runs): "MACHINE__", the time the run began (UTC,
    /// yyyyMMddHHmmss), and "__T" for a full backup. They name the staging folders in the temp
    /// folder and go to the cloud with the files, where retention reads the times back. Paths of
    /// backups are relative to the temp folder (and the cloud's root).
    /// </summary>
    public static class BackupFolderNames
    {
        public const string Prefix = "MACHINE__";
        public const string FullSuffix = "__T";
        private const string Format = "yyyyMMddHHmmss";

        public static string New(bool full)
        {
            return Prefix + DateTime.UtcNow.ToString(Format, CultureInfo.InvariantCulture) + (full ? FullSuffix : string.Empty);
        }

        public static bool IsRun(string name)
        {
            return name != null && name.StartsWith(Prefix, StringComparison.Ordinal) && name.Length >= Prefix.Length + Format.Length
                && name.Skip(Prefix.Length).Take(Format.Length).All(char.IsDigit);
        }

        public static string Relative(params string[] parts)
        {
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}

using System;
using System.IO;

namespace DorbeVex.Client.Library.Core.Backup
{
    public static class PathUtils
    {
        /// <summary>
        /// Whether the path names a network share (\\server\share\...).
        /// </summary>
        public static bool IsUnc(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal));
        }

        /// <summary>
        /// Whether the path is on this machine: rooted and not a share.
        /// </summary>
        public static bool IsLocal(string path)
        {
            return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && !IsUnc(path);
        }

        /// <summary>
        /// Whether the folder exists and its entries can be read.
        /// </summary>
        public static bool CanAccessFolder(string path)
        {
            try
            {
                Directory.GetFileSystemEntries(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}

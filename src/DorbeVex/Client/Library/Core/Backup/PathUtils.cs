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

        /// <summary>
        /// Whether the item lies inside the folder (the folder itself is not inside).
        /// </summary>
        public static bool IsInside(string item, string folder)
        {
            var root = folder.TrimEnd('\\', '/');
            return item.Length > root.Length + 1 && item.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (item[root.Length] == '\\' || item[root.Length] == '/');
        }

        /// <summary>
        /// Whether the path is the folder or lies inside it.
        /// </summary>
        public static bool IsAtOrUnder(string path, string folder)
        {
            return string.Equals(path.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) || IsInside(path, folder);
        }

        /// <summary>
        /// Whether the path is on a drive letter mapped to a share.
        /// </summary>
        public static bool IsMapped(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
                return false;
            try
            {
                return new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the folder's entries, so that a folder that cannot be read fails with its error.
        /// </summary>
        public static void AccessFolder(string path)
        {
            Directory.GetFileSystemEntries(path);
        }
    }
}

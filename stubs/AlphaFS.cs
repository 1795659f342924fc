// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), the Win32 long-path file system library,
// whose calls need Windows. The members the agent calls, over System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static System.IO.DirectoryInfo CreateDirectory(string path)
        {
            return System.IO.Directory.CreateDirectory(path);
        }

        public static System.Collections.Generic.IEnumerable<string> EnumerateFiles(string path, string searchPattern, System.IO.SearchOption searchOption)
        {
            return System.IO.Directory.EnumerateFiles(path, searchPattern, searchOption);
        }
    }

    public static class File
    {
        /// <summary>
        /// Whether the file exists; unlike File.Exists a path with a trailing separator is not one.
        /// </summary>
        public static bool ExistsEx(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static System.IO.FileAttributes GetAttributes(string path)
        {
            return System.IO.File.GetAttributes(path);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }
    }

    public static class Path
    {
        private const string LongPathPrefix = @"\\?\";

        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// The path in the form that lifts the length limit; here paths have no such limit, so the
        /// path itself.
        /// </summary>
        public static string GetLongPath(string path)
        {
            return path;
        }

        public static bool IsLongPath(string path)
        {
            return path != null && path.StartsWith(LongPathPrefix, System.StringComparison.Ordinal);
        }

        public static string GetRegularPath(string path)
        {
            return IsLongPath(path) ? path.Substring(LongPathPrefix.Length) : path;
        }

        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Whether the path is a share path (\\server\share...).
        /// </summary>
        public static bool IsUnc(string path)
        {
            return path != null && (path.StartsWith(@"\\", System.StringComparison.Ordinal) || path.StartsWith("//", System.StringComparison.Ordinal));
        }
    }

    public class FileInfo
    {
        private readonly System.IO.FileInfo info;

        public FileInfo(string fileName)
        {
            info = new System.IO.FileInfo(fileName);
        }

        public bool Exists
        {
            get { return info.Exists; }
        }

        public System.IO.FileStream Create()
        {
            return info.Create();
        }
    }
}

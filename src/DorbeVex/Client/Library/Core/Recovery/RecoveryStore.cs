using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;
using SOS.Contracts.BackupServer.Recovery;

namespace DorbeVex.Client.Library.Core.Recovery
{
    /// <summary>
    /// The recovery index of an account: the latest version of each file it has on the server, as
    /// the last refresh found them, in the recovery_items table. Folders are the folders of those
    /// files; a path's top is its root ("/", a drive, a share).
    /// </summary>
    public class RecoveryStore
    {
        private readonly string login;

        /// <summary>
        /// The index of the account, or of the account signed in last.
        /// </summary>
        public RecoveryStore(Account account = null)
        {
            login = (account ?? Global.Account).Login;
        }

        /// <summary>
        /// Replaces the index with these versions, telling stored how many are written so far.
        /// </summary>
        public long Replace(IList<FileVersionInfo> versions, Action<long> stored)
        {
            var database = DB.Config();
            using (var connection = database.NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    command.CommandText = "DELETE FROM recovery_items WHERE login = ?";
                    database.ExecuteNonQuery(command, login);
                    command.CommandText = "INSERT OR REPLACE INTO recovery_items (login, folder, name, size, modified, version_id) VALUES (?, ?, ?, ?, ?, ?)";
                    long count = 0;
                    foreach (var version in versions)
                    {
                        database.ExecuteNonQuery(command, login, version.ClientFolderPath, version.ClientFileName, version.Size, version.ModifyDateUtc, version.Id);
                        if (++count % 100 == 0)
                            stored(count);
                    }
                    transaction.Commit();
                    stored(count);
                    return count;
                }
            }
        }

        /// <summary>
        /// The files of the index.
        /// </summary>
        public IList<RecoveryUnit> Files()
        {
            return DB.Config().ExecuteReader("SELECT folder, name, size, modified, version_id FROM recovery_items WHERE login = ? ORDER BY folder, name", login)
                .Select(row => RecoveryUnit.File(RecoveryPaths.Join(row.As<string>("folder"), row.As<string>("name")), row.As<long>("size"),
                    row.As<DateTime>("modified"), row.As<long>("version_id"), this))
                .ToList();
        }

        /// <summary>
        /// The folders and files right under the folder, or the tops with no folder given.
        /// </summary>
        public IList<RecoveryUnit> List(string folder)
        {
            var files = Files();
            if (string.IsNullOrEmpty(folder))
                return files.Select(f => RecoveryPaths.Top(f.Path())).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(top => RecoveryUnit.Folder(top, this)).ToList();
            return Under(folder, false, files);
        }

        /// <summary>
        /// The backed-up systems: this machine, holding the tops of the index, when it has files.
        /// </summary>
        public IEnumerable<DataUnit> GetSystems()
        {
            return Files().Any() ? new DataUnit[] { new RecoverySystem(Environment.MachineName, this) } : new DataUnit[0];
        }

        /// <summary>
        /// The backed-up system of that name, or all of them with no name given.
        /// </summary>
        public IEnumerable<DataUnit> GetSystems(string name)
        {
            return GetSystems(false, name);
        }

        /// <summary>
        /// Like GetSystems(name); with includeEmpty, this machine is given even when the index holds
        /// no file of it.
        /// </summary>
        public IEnumerable<DataUnit> GetSystems(bool includeEmpty, string name)
        {
            var systems = includeEmpty ? new DataUnit[] { new RecoverySystem(Environment.MachineName, this) } : GetSystems();
            return systems.Where(s => name == null || string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal IList<RecoveryUnit> Under(string folder, bool recursive, IList<RecoveryUnit> files = null)
        {
            var root = RecoveryPaths.Trim(folder);
            var below = (files ?? Files()).Where(f => RecoveryPaths.IsUnder(f.Path(), root)).ToList();
            var folders = below.SelectMany(f => RecoveryPaths.FoldersBetween(root, f.Path(), recursive))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(path => RecoveryUnit.Folder(path, this));
            var filesHere = recursive ? below : below.Where(f => string.Equals(RecoveryPaths.Trim(RecoveryPaths.Parent(f.Path())), root, StringComparison.OrdinalIgnoreCase));
            return folders.Concat(filesHere).ToList();
        }

        private sealed class RecoverySystem : ContainerDataUnit
        {
            private readonly RecoveryStore store;

            public RecoverySystem(string name, RecoveryStore store)
                : base(name)
            {
                this.store = store;
            }

            public override IEnumerable<DataUnit> Children(bool recursive = false)
            {
                var tops = store.List(null);
                return recursive ? tops.Concat(tops.SelectMany(t => t.Children(true))) : tops;
            }
        }
    }

    /// <summary>
    /// A file or folder of the recovery index, by its full path as it was backed up.
    /// </summary>
    public class RecoveryUnit : DataUnit
    {
        private readonly RecoveryStore store;
        private readonly bool isFolder;

        private RecoveryUnit(string path, bool isFolder, RecoveryStore store)
            : base(path)
        {
            this.isFolder = isFolder;
            this.store = store;
        }

        public override bool IsContainer
        {
            get { return isFolder; }
        }

        /// <summary>
        /// The last part of the path.
        /// </summary>
        public override string Name
        {
            get { return RecoveryPaths.Name(this.Path()); }
        }

        /// <summary>
        /// The folder the item chosen for a restore lies in; what is restored keeps its path below
        /// it.
        /// </summary>
        public string SelectionFolder { get; internal set; }

        public override IEnumerable<DataUnit> Children(bool recursive = false)
        {
            return isFolder ? store.Under(this.Path(), recursive) : Enumerable.Empty<DataUnit>();
        }

        internal static RecoveryUnit Folder(string path, RecoveryStore store)
        {
            return new RecoveryUnit(path, true, store);
        }

        internal static RecoveryUnit File(string path, long size, DateTime modifiedUtc, long versionId, RecoveryStore store)
        {
            return new RecoveryUnit(path, false, store) { Size = size, ModificationTime = modifiedUtc.ToLocalTime(), ID = versionId };
        }
    }

    /// <summary>
    /// Paths as the backed-up machine wrote them, with either separator.
    /// </summary>
    internal static class RecoveryPaths
    {
        private static readonly char[] Separators = { '\\', '/' };

        public static string Join(string folder, string name)
        {
            return Trim(folder) + Separator(folder) + name;
        }

        /// <summary>
        /// The path without its trailing separators; "/" gives "".
        /// </summary>
        public static string Trim(string path)
        {
            return (path ?? string.Empty).TrimEnd(Separators);
        }

        public static string Parent(string path)
        {
            var trimmed = Trim(path);
            var last = trimmed.LastIndexOfAny(Separators);
            return last <= 0 ? trimmed.Substring(0, Math.Max(last + 1, 0)) : trimmed.Substring(0, last);
        }

        public static string Name(string path)
        {
            var trimmed = Trim(path);
            return trimmed.Length == 0 ? path : trimmed.Substring(trimmed.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// The root a path starts from: "/", a share (\\server\share) or a drive ("C:").
        /// </summary>
        public static string Top(string path)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var parts = path.Substring(2).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                return @"\\" + string.Join(@"\", parts.Take(2));
            }
            if (path.StartsWith("/", StringComparison.Ordinal))
                return "/";
            var first = path.IndexOfAny(Separators);
            return first < 0 ? path : path.Substring(0, first);
        }

        /// <summary>
        /// Whether the path lies inside the folder (given trimmed).
        /// </summary>
        public static bool IsUnder(string path, string folder)
        {
            return path.Length > folder.Length + 1 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && Array.IndexOf(Separators, path[folder.Length]) >= 0;
        }

        /// <summary>
        /// The folders between a folder (given trimmed) and a file inside it: the first only, or
        /// all of them.
        /// </summary>
        public static IEnumerable<string> FoldersBetween(string folder, string file, bool all)
        {
            var parent = Trim(Parent(file));
            var found = new List<string>();
            while (parent.Length > folder.Length && IsUnder(parent, folder))
            {
                found.Add(parent);
                parent = Trim(Parent(parent));
            }
            return all ? found : found.Skip(found.Count - 1);
        }

        private static char Separator(string folder)
        {
            return folder.IndexOf('\\') >= 0 && folder.IndexOf('/') < 0 ? '\\' : '/';
        }
    }
}

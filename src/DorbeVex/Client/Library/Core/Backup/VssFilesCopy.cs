/*
 * Reads files from volume shadow copies into a new VssCopy_ folder under a given location, so
 * locked files can still be read. Create groups the units by path root, takes one snapshot per
 * volume, and copies each unit into a file named by a running counter. The resulting CopiedFile
 * units keep the original path, backup option and modification time, but read from the copy. Units
 * that fail with an I/O or access error go to Failes, and the rest carry on. Disposing deletes the
 * folder; CleanupOldVssCopies clears folders left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOS.Client.Core.Domain;
using VssSnapshot = Vss.ShadowCopy;

namespace DorbeVex.Client.Library.Core.Backup
{
    /// <summary>
    /// Copies of locked files taken from shadow copies of their volumes into a folder of their
    /// own; each copy stands for its file under the file's path. Disposing removes the copies.
    /// </summary>
    public sealed class VssFilesCopy : IDisposable
    {
        private const string FolderPrefix = "VssCopy_";
        private readonly string folder;
        private readonly List<DataUnit> copies = new List<DataUnit>();
        private readonly List<KeyValuePair<DataUnit, Exception>> failes = new List<KeyValuePair<DataUnit, Exception>>();

        private VssFilesCopy(string folder)
        {
            this.folder = folder;
        }

        public IEnumerable<DataUnit> Copies
        {
            get { return copies; }
        }

        public IEnumerable<KeyValuePair<DataUnit, Exception>> Failes
        {
            get { return failes; }
        }

        /// <summary>
        /// Removes the copies an earlier run left in the folder.
        /// </summary>
        public static void CleanupOldVssCopies(string copyLocation)
        {
            if (string.IsNullOrEmpty(copyLocation) || !Directory.Exists(copyLocation))
                return;
            // Only folders with the VssCopy_ prefix are deleted, so other content in the location
            // is left alone.
            foreach (var old in Directory.GetDirectories(copyLocation, FolderPrefix + "*"))
                Directory.Delete(old, true);
        }

        public static VssFilesCopy Create(DataUnit[] units, string copyLocation)
        {
            // A fresh GUID per instance gives each run its own folder, apart from any left over.
            var result = new VssFilesCopy(Path.Combine(copyLocation, FolderPrefix + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(result.folder);
            // Roots are grouped ignoring case, so C:\a and c:\b share one snapshot.
            foreach (var volume in units.GroupBy(u => Path.GetPathRoot(u.Path()), StringComparer.OrdinalIgnoreCase))
            {
                using (var snapshot = VssSnapshot.Create(volume.Key))
                {
                    foreach (var unit in volume)
                    {
                        try
                        {
                            // Named by the number of successful copies so far: the first is 0, the
                            // next 1. A failed unit does not advance the count, so the next file
                            // reuses and overwrites that name.
                            var copyPath = Path.Combine(result.folder, result.copies.Count.ToString());
                            using (var source = snapshot.OpenRead(unit.Path()))
                            using (var target = File.Create(copyPath))
                                source.CopyTo(target);
                            result.copies.Add(new CopiedFile(unit, copyPath));
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            result.failes.Add(new KeyValuePair<DataUnit, Exception>(unit, e));
                        }
                    }
                }
            }
            return result;
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private sealed class CopiedFile : BackupsetFile, ITemporary
        {
            private readonly string copyPath;

            public CopiedFile(DataUnit original, string copyPath)
                : base(original.Path())
            {
                this.copyPath = copyPath;
                BackupOption = original.BackupOption;
                // The size is read from the copy on disk, not taken from the original unit.
                Size = new FileInfo(copyPath).Length;
                ModificationTime = original.ModificationTime;
            }

            /// <summary>
            /// Implemented explicitly, so ITemporary.Path gives the copy's location while the
            /// unit's own path stays that of the original file.
            /// </summary>
            string ITemporary.Path
            {
                get { return copyPath; }
            }

            public override Stream OpenRead()
            {
                return new FileStream(copyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }
    }
}

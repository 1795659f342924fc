/*
 * Keeps a Fileset of included folders, included files and exclusions, and edits it as items are
 * added or removed. Paths are compared ignoring case and trailing separators, so C:\Data and
 * c:\data\ count as one entry and are never added twice. Adding an item clears a matching
 * exclusion. Removing an item drops it from the includes, and if it was not included itself,
 * records it as an exclusion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.FileSet;

namespace DorbeVex.Client.Library.Core.Backup
{
    /// <summary>
    /// Edits a backup selection: adding a folder or file includes it, removing an item excludes
    /// it (or drops it when it was included itself).
    /// </summary>
    public class ProtectManager
    {
        public ProtectManager()
        {
            Fileset = new Fileset();
        }

        public Fileset Fileset { get; private set; }

        public IEnumerable<string> IncludedDirs
        {
            get { return Fileset.IncludedDirs; }
        }

        public IEnumerable<string> IncludedFiles
        {
            get { return Fileset.IncludedFiles; }
        }

        public IEnumerable<string> Exclusions
        {
            get { return Fileset.Exclusions; }
        }

        /// <summary>
        /// Includes the folder; with replaceContained, included items inside it are dropped.
        /// </summary>
        public void AddProtectDir(string path, bool replaceContained)
        {
            Add(Fileset.IncludedDirs, path);
            if (replaceContained)
            {
                // Only strict descendants are dropped; the folder just added survives because
                // IsInside does not count a folder as inside itself.
                Fileset.IncludedDirs.RemoveAll(d => PathUtils.IsInside(d, path));
                Fileset.IncludedFiles.RemoveAll(f => PathUtils.IsInside(f, path));
            }
            // Only an exclusion of this exact folder is cleared; exclusions of items inside it
            // stay in force.
            Fileset.Exclusions.RemoveAll(e => Same(e, path));
        }

        public void AddProtectFile(string path, bool replaceContained)
        {
            Add(Fileset.IncludedFiles, path);
            Fileset.Exclusions.RemoveAll(e => Same(e, path));
        }

        public void RemoveProtectItem(string path)
        {
            // Both removals always run, because + does not short-circuit; the exclusion is added
            // only when neither list held the path.
            if (Fileset.IncludedDirs.RemoveAll(d => Same(d, path)) + Fileset.IncludedFiles.RemoveAll(f => Same(f, path)) == 0)
                Add(Fileset.Exclusions, path);
        }

        private static void Add(List<string> list, string path)
        {
            if (!list.Any(p => Same(p, path)))
                list.Add(path);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}

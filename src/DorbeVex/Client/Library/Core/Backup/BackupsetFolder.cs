/*
 * A backup-set folder that lists its contents straight from the disk each time it is asked.
 * Subfolders come first, sorted by path, then files. Each child is built from its bare name with
 * this folder as parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.Backup
{
    /// <summary>
    /// A folder of a backup set, by its full path; its children are read from the disk.
    /// </summary>
    public class BackupsetFolder : ContainerDataUnit
    {
        public BackupsetFolder(string path)
            : base(path)
        {
        }

        private BackupsetFolder(string name, DataUnit parent)
            : base(name, parent)
        {
        }

        public override IEnumerable<DataUnit> Children(bool recursive = false)
        {
            var path = this.Path();
            // A missing folder yields no children instead of throwing.
            if (!Directory.Exists(path))
                yield break;
            foreach (var folder in Directory.EnumerateDirectories(path).OrderBy(d => d))
            {
                var child = new BackupsetFolder(System.IO.Path.GetFileName(folder), this);
                yield return child;
                // Depth-first: for subfolders b and c, the order is b, everything under b, c,
                // everything under c, then this folder's files.
                if (recursive)
                    foreach (var descendant in child.Children(true))
                        yield return descendant;
            }
            foreach (var file in Directory.EnumerateFiles(path).OrderBy(f => f))
                yield return new ChildFile(System.IO.Path.GetFileName(file), this);
        }

        /// <summary>
        /// Files found on disk become plain terminal units; only folders get the BackupsetFolder
        /// type, so only they can list children.
        /// </summary>
        private sealed class ChildFile : TerminalDataUnit
        {
            public ChildFile(string name, DataUnit parent)
                : base(name, parent)
            {
            }
        }
    }
}

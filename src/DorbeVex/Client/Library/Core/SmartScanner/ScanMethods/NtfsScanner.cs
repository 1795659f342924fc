/*
 * Builds a browsable tree of a volume from its NTFS master file table. Scan reads each record
 * once, keeps the root record aside and groups all the others by parent reference number in one
 * dictionary that every folder shares. ScannedFolder builds its children from that dictionary only
 * when they are asked for, and ScannedFile carries the size and modification time. ScannedVolume
 * walks the folders depth first. The scanner holds the opened volume until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOS.Client.Core.Domain;
using Windows.Ntfs;

namespace DorbeVex.Client.Library.Core.SmartScanner.ScanMethods
{
    /// <summary>
    /// Scans a volume by its master file table rather than folder by folder: the table's records
    /// are read once and joined into a tree by their parent references. The volume stays open until
    /// the scanner is disposed.
    /// </summary>
    public sealed class NtfsScanner : IDisposable
    {
        private NtfsVolume volume;

        public void Scan(VolumeScanSession session)
        {
            volume = NtfsVolume.Open(session.VolumeName);
            var children = new Dictionary<ulong, List<MftRecord>>();
            MftRecord root = null;
            foreach (var record in volume.ReadRecords())
            {
                // Cancellation is checked once per record, so a cancelled scan throws
                // OperationCanceledException and session.Volume is never set.
                session.Token.ThrowIfCancellationRequested();
                // The root record is kept out of the dictionary, so it never shows up as a child
                // of any folder.
                if (record.FileReferenceNumber == NtfsVolume.RootReferenceNumber)
                {
                    root = record;
                    continue;
                }
                List<MftRecord> siblings;
                // Groups records under their parent's reference number. For example, records 40
                // and 41 that both have parent 5 end up as children[5] = [40, 41].
                if (!children.TryGetValue(record.ParentFileReferenceNumber, out siblings))
                    children[record.ParentFileReferenceNumber] = siblings = new List<MftRecord>();
                siblings.Add(record);
            }
            // The root must have been found. If no record had the root's reference number, root is
            // still null here and the ScannedFolder constructor fails when it reads
            // LastWriteTimeUtc.
            session.Volume = new ScannedVolume(new ScannedFolder(session.VolumeName, null, root, children));
        }

        public void Dispose()
        {
            if (volume != null)
                volume.Dispose();
            volume = null;
        }
    }

    /// <summary>
    /// The tree of a scanned volume.
    /// </summary>
    public class ScannedVolume
    {
        internal ScannedVolume(DataUnit root)
        {
            Root = root;
        }

        public DataUnit Root { get; private set; }

        /// <summary>
        /// Hands each folder, the root first and each before the folders in it, to visit until it
        /// answers false.
        /// </summary>
        public void Enumerate(Func<DataUnit, bool> visit)
        {
            // An explicit stack gives a depth-first, parent-first walk without recursion.
            var folders = new Stack<DataUnit>();
            folders.Push(Root);
            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                // A false answer ends the whole walk, not just the descent below this folder.
                if (!visit(folder))
                    return;
                // Child folders are pushed in reverse, so the first child in Children order is
                // popped and visited first.
                foreach (var child in folder.Children(false).Where(c => c.IsContainer).Reverse())
                    folders.Push(child);
            }
        }
    }

    internal sealed class ScannedFolder : ContainerDataUnit
    {
        private readonly MftRecord record;
        private readonly Dictionary<ulong, List<MftRecord>> children;

        public ScannedFolder(string name, DataUnit parent, MftRecord record, Dictionary<ulong, List<MftRecord>> children)
            : base(name, parent)
        {
            this.record = record;
            this.children = children;
            ModificationTime = record.LastWriteTimeUtc.ToLocalTime();
        }

        /// <summary>
        /// Reads the shared dictionary on each call, so every call builds new ScannedFolder and
        /// ScannedFile objects.
        /// </summary>
        public override IEnumerable<DataUnit> Children(bool recursive = false)
        {
            List<MftRecord> records;
            if (!children.TryGetValue(record.FileReferenceNumber, out records))
                yield break;
            // Folders sort before files, because false orders before true, and then by name
            // ignoring case. For example, folder "b", file "a.txt" and folder "A" come out as A,
            // b, a.txt.
            foreach (var child in records.OrderBy(r => !r.IsDirectory).ThenBy(r => r.FileName, StringComparer.OrdinalIgnoreCase))
            {
                if (!child.IsDirectory)
                {
                    yield return new ScannedFile(child, this);
                    continue;
                }
                var folder = new ScannedFolder(child.FileName, this, child, children);
                yield return folder;
                // With recursive set, a folder's descendants follow it straight away, before its
                // next sibling.
                if (recursive)
                    foreach (var descendant in folder.Children(true))
                        yield return descendant;
            }
        }
    }

    internal sealed class ScannedFile : TerminalDataUnit
    {
        public ScannedFile(MftRecord record, DataUnit parent)
            : base(record.FileName, parent)
        {
            Size = record.Size;
            ModificationTime = record.LastWriteTimeUtc.ToLocalTime();
        }
    }
}

/*
 * Walks the units of a backup set depth-first and lazily yields every file the filter allows, then
 * cuts that stream into batches. CalculateTotal and NextFiles share the same Files and Walk chain.
 * CalculateTotal only counts files, bytes and failures into interlocked fields. NextFiles also
 * stores the folder links it meets in a list kept on the instance, and that list only fills as the
 * batches are consumed. ReparsePointEnumerator walks such links afterwards, and
 * FileEnumeratorWithSelectingForwardGroup reorders batches so picked files come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.BackupsetFilter;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Core.Enumerators
{
    public interface IFileEnumerator
    {
        /// <summary>
        /// The files in batches of at most count files and maxBytes bytes; a file of at least
        /// maxBytes / bigFileShare bytes makes a batch of its own.
        /// </summary>
        IEnumerable<IReadOnlyCollection<DataUnit>> NextFiles(int count, long maxBytes, int bigFileShare, IFileErrorHandler errorHandler);
    }

    /// <summary>
    /// Walks the folders and files of a backup set that the filter allows. Links to other places
    /// (reparse points) inside the selected folders are not followed but collected; errors go to
    /// the error handler.
    /// </summary>
    public class FileEnumerator : IFileEnumerator
    {
        private readonly IReadOnlyCollection<DataUnit> units;
        private readonly IBackupsetFilter filter;
        /// <summary>
        /// Each NextFiles enumeration appends to this list and nothing clears it, so enumerating
        /// twice lists a link twice.
        /// </summary>
        private readonly List<DataUnit> reparsePoints = new List<DataUnit>();
        /// <summary>
        /// These totals are updated and read only through Interlocked, so a read during
        /// CalculateTotal sees a whole 64-bit value.
        /// </summary>
        private long totalCount;
        private long totalFailedCount;
        private long totalSize;

        public FileEnumerator(IReadOnlyCollection<DataUnit> units, IBackupsetFilter filter, IEventBus bus)
        {
            this.units = units;
            this.filter = filter;
            Bus = bus;
        }

        protected IEventBus Bus { get; private set; }

        public long TotalCount
        {
            get { return Interlocked.Read(ref totalCount); }
        }

        public long TotalFailedCount
        {
            get { return Interlocked.Read(ref totalFailedCount); }
        }

        public long TotalSize
        {
            get { return Interlocked.Read(ref totalSize); }
        }

        /// <summary>
        /// The links found by NextFiles.
        /// </summary>
        public IReadOnlyCollection<DataUnit> ReparsePoints
        {
            get { return reparsePoints; }
        }

        /// <summary>
        /// Counts the files, their size and the entries that could not be read.
        /// </summary>
        public void CalculateTotal(IFileErrorHandler errorHandler)
        {
            // Failures are counted by wrapping the caller's handler, and links are not collected
            // here, so counting leaves ReparsePoints unchanged. Calling it again adds to the
            // totals already there.
            foreach (var file in Files(new CountingHandler(this, errorHandler), false))
            {
                Interlocked.Increment(ref totalCount);
                Interlocked.Add(ref totalSize, file.Size);
            }
        }

        public virtual IEnumerable<IReadOnlyCollection<DataUnit>> NextFiles(int count, long maxBytes, int bigFileShare, IFileErrorHandler errorHandler)
        {
            // Nothing is read until the result is enumerated, and links go into ReparsePoints as
            // the walk reaches them.
            return Batches(Files(errorHandler, true), count, maxBytes, bigFileShare);
        }

        protected static IEnumerable<IReadOnlyCollection<DataUnit>> Batches(IEnumerable<DataUnit> files, int count, long maxBytes, int bigFileShare)
        {
            var batch = new List<DataUnit>();
            long bytes = 0;
            // Files of at least this size go out alone: maxBytes 100 and bigFileShare 4 give 25. A
            // share of zero or less counts as 1, and a maxBytes of 0 sends every file, even an
            // empty one, alone.
            var big = maxBytes / Math.Max(1, bigFileShare);
            foreach (var file in files)
            {
                if (file.Size >= big)
                {
                    // The open batch is sent first so files keep their walk order. A fresh list is
                    // started after the big file so the list already yielded is not changed later.
                    if (batch.Count > 0)
                        yield return batch;
                    yield return new[] { file };
                    batch = new List<DataUnit>();
                    bytes = 0;
                    continue;
                }
                batch.Add(file);
                bytes += file.Size;
                // The file that crosses maxBytes stays in this batch. With maxBytes 100 and big
                // 25, five 24-byte files make a 120-byte batch. A count of zero or less sends each
                // small file alone.
                if (batch.Count >= count || bytes >= maxBytes)
                {
                    yield return batch;
                    batch = new List<DataUnit>();
                    bytes = 0;
                }
            }
            // Leftover small files form a last, smaller batch, and an empty walk yields no batch
            // at all.
            if (batch.Count > 0)
                yield return batch;
        }

        protected virtual IEnumerable<DataUnit> Files(IFileErrorHandler errorHandler, bool collectReparsePoints)
        {
            foreach (var unit in units)
            {
                // A unit that is not a container is a single file. It is yielded only if it still
                // exists and the filter allows it, and no error is reported when it is missing.
                if (!unit.IsContainer)
                {
                    if (unit.Exists() && filter.IsAllowed(unit))
                        yield return unit;
                    continue;
                }
                // Walked files take the container's backup option and mapping through Copy.
                foreach (var file in Walk(unit, unit.Path(), errorHandler, collectReparsePoints))
                    yield return file;
            }
        }

        protected IEnumerable<DataUnit> Walk(DataUnit root, string folder, IFileErrorHandler errorHandler, bool collectReparsePoints)
        {
            // The walk uses a stack instead of recursion. Subfolders are pushed in ordinal order
            // and so visited in reverse ordinal order, while the files of one folder come out in
            // ordinal order.
            var folders = new Stack<string>();
            folders.Push(folder);
            while (folders.Count > 0)
            {
                var current = folders.Pop();
                string[] entries;
                try
                {
                    // The starting folder is never tested, so a link passed in as the root is
                    // walked into. Any deeper link is recorded instead of entered when collecting,
                    // and just skipped otherwise.
                    if (current != folder && IsReparsePoint(current))
                    {
                        if (collectReparsePoints)
                            reparsePoints.Add(Copy(root, new BackupsetFolder(current)));
                        continue;
                    }
                    entries = Directory.GetFileSystemEntries(current);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A folder whose attributes or entries can't be read is reported to the
                    // handler and skipped, and the walk goes on with the rest of the stack.
                    errorHandler.OnFailed(current, e);
                    continue;
                }
                foreach (var entry in entries.OrderBy(e => e, StringComparer.Ordinal))
                {
                    // Links to folders also pass this test and are pushed, to be caught by the
                    // link check when popped. Folders are never passed to the filter here, only
                    // files.
                    if (Directory.Exists(entry))
                    {
                        folders.Push(entry);
                        continue;
                    }
                    var file = Copy(root, new BackupsetFile(entry));
                    if (filter.IsAllowed(file))
                        yield return file;
                }
            }
        }

        private static bool IsReparsePoint(string path)
        {
            // Throws for a path that no longer exists. Walk calls this inside its try, so the
            // exception lands in the error handler.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        /// <summary>
        /// Mutates and returns the new unit, giving it the root's backup option and, when the root
        /// is mapped, the same local and remote roots.
        /// </summary>
        private static DataUnit Copy(DataUnit root, DataUnit unit)
        {
            unit.BackupOption = root.BackupOption;
            if (root.IsMapped)
                unit.MapTo(root.MappedLocalRoot, root.MappedRemoteRoot);
            return unit;
        }

        /// <summary>
        /// Counts each failure into the owner's totalFailedCount before passing it on unchanged to
        /// the caller's handler.
        /// </summary>
        private sealed class CountingHandler : IFileErrorHandler
        {
            private readonly FileEnumerator owner;
            private readonly IFileErrorHandler inner;

            public CountingHandler(FileEnumerator owner, IFileErrorHandler inner)
            {
                this.owner = owner;
                this.inner = inner;
            }

            public void OnFailed(string path, Exception e)
            {
                Interlocked.Increment(ref owner.totalFailedCount);
                inner.OnFailed(path, e);
            }
        }
    }

    /// <summary>
    /// Walks into the links a file walk collected, opening share connections first.
    /// </summary>
    public class ReparsePointEnumerator : FileEnumerator
    {
        private readonly List<DataUnit> points;
        private readonly INetworkManager networkManager;

        public ReparsePointEnumerator(List<DataUnit> reparsePoints, IBackupsetFilter filter, INetworkManager networkManager, IEventBus bus)
            : base(reparsePoints, filter, bus)
        {
            points = reparsePoints;
            this.networkManager = networkManager;
        }

        protected override IEnumerable<DataUnit> Files(IFileErrorHandler errorHandler, bool collectReparsePoints)
        {
            // Connections for UNC links are opened as soon as NextFiles or CalculateTotal calls
            // this, while the walk itself waits until the result is enumerated.
            networkManager.OpenConnectionsForNetShareFolders(points.Select(p => p.Path()).Where(Backup.PathUtils.IsUnc));
            // Each link is walked from its own path, which Walk does not test, so the link itself
            // is entered. Links found inside it are skipped, not collected, since collecting is
            // off.
            return points.SelectMany(p => Walk(p, p.Path(), errorHandler, false));
        }
    }

    /// <summary>
    /// A file walk that sends the files the selector picks before the others.
    /// </summary>
    public class FileEnumeratorWithSelectingForwardGroup : FileEnumerator
    {
        private readonly Func<DataUnit, bool> forward;

        public FileEnumeratorWithSelectingForwardGroup(IReadOnlyCollection<DataUnit> units, IBackupsetFilter filter, IEventBus bus, Func<DataUnit, bool> forward)
            : base(units, filter, bus)
        {
            this.forward = forward;
        }

        public override IEnumerable<IReadOnlyCollection<DataUnit>> NextFiles(int count, long maxBytes, int bigFileShare, IFileErrorHandler errorHandler)
        {
            // The whole walk runs here before the first batch, so ReparsePoints is complete once
            // NextFiles returns. forward is called twice per file, and picked files never share a
            // batch with the others.
            var files = Files(errorHandler, true).ToList();
            return Batches(files.Where(forward), count, maxBytes, bigFileShare)
                .Concat(Batches(files.Where(f => !forward(f)), count, maxBytes, bigFileShare));
        }
    }
}

// Stand-in for reading an NTFS volume's master file table (a raw volume handle and
// FSCTL_ENUM_USN_DATA through DeviceIoControl), which exists only on Windows. Here a volume is a
// folder: its files and folders come out as the table's records would, each with its own and its
// parent's reference number, the root being record 5.
using System;
using System.Collections.Generic;
using System.IO;

namespace Windows.Ntfs
{
    public class MftRecord
    {
        public ulong FileReferenceNumber { get; set; }

        public ulong ParentFileReferenceNumber { get; set; }

        public string FileName { get; set; }

        public bool IsDirectory { get; set; }

        public long Size { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }
    }

    public sealed class NtfsVolume : IDisposable
    {
        public const ulong RootReferenceNumber = 5;

        private readonly string root;

        private NtfsVolume(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// Opens the volume for reading; fails when there is none of that name.
        /// </summary>
        public static NtfsVolume Open(string volumeName)
        {
            if (!Directory.Exists(volumeName))
                throw new DirectoryNotFoundException("No volume " + volumeName + ".");
            return new NtfsVolume(volumeName);
        }

        /// <summary>
        /// The records of the table, the root's first.
        /// </summary>
        public IEnumerable<MftRecord> ReadRecords()
        {
            var next = RootReferenceNumber;
            yield return new MftRecord { FileReferenceNumber = next, ParentFileReferenceNumber = next, FileName = ".", IsDirectory = true };
            var folders = new Queue<KeyValuePair<ulong, DirectoryInfo>>();
            folders.Enqueue(new KeyValuePair<ulong, DirectoryInfo>(next, new DirectoryInfo(root)));
            while (folders.Count > 0)
            {
                var folder = folders.Dequeue();
                foreach (var entry in folder.Value.EnumerateFileSystemInfos())
                {
                    var directory = entry as DirectoryInfo;
                    var record = new MftRecord
                    {
                        FileReferenceNumber = ++next, ParentFileReferenceNumber = folder.Key, FileName = entry.Name, IsDirectory = directory != null,
                        Size = directory == null ? ((FileInfo)entry).Length : 0, LastWriteTimeUtc = entry.LastWriteTimeUtc
                    };
                    if (directory != null)
                        folders.Enqueue(new KeyValuePair<ulong, DirectoryInfo>(next, directory));
                    yield return record;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

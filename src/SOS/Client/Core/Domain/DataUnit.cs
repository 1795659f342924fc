using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOS.Client.Core.Domain
{
    /// <summary>
    /// A file or folder of a backup. Its path is its parent's path joined with its name; a unit
    /// without a parent carries its full path as its name.
    /// </summary>
    public abstract class DataUnit
    {
        protected string name;
        protected Fingerprint fingerprint;
        private long size = -1;
        private DateTime? modificationTime;

        protected DataUnit(string name, DataUnit parent = null)
        {
            this.name = name;
            Parent = parent;
        }

        public DataUnit Parent { get; protected set; }

        /// <summary>
        /// The name within the parent; for a unit without a parent, its full path.
        /// </summary>
        public virtual string Name
        {
            get { return name; }
        }

        public string Extension
        {
            get { return System.IO.Path.GetExtension(name ?? string.Empty); }
        }

        public abstract bool IsContainer { get; }

        /// <summary>
        /// The size in bytes, read from the file system until set.
        /// </summary>
        public virtual long Size
        {
            get
            {
                if (size < 0)
                    size = IsContainer ? 0 : (File.Exists(this.Path()) ? new FileInfo(this.Path()).Length : 0);
                return size;
            }
            set { size = value; }
        }

        public virtual DateTime ModificationTime
        {
            get { return modificationTime ?? (modificationTime = File.GetLastWriteTime(this.Path())).Value; }
            set { modificationTime = value; }
        }

        public virtual DateTime ModificationTimeUtc()
        {
            return ModificationTime.ToUniversalTime();
        }

        /// <summary>
        /// The server's id of the version this unit was uploaded as.
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// The hash of the baseline a delta is made against.
        /// </summary>
        public string HashId { get; set; }

        public Fingerprint Fingerprint
        {
            get { return fingerprint; }
            set { fingerprint = value; }
        }

        public BackupOption BackupOption { get; set; }

        /// <summary>
        /// Whether the file is new to the backup, rather than a new version of a file it had.
        /// </summary>
        public bool IsNew { get; set; }

        public bool IsUnderRetentionPolicy { get; set; }

        /// <summary>
        /// Whether the file is worth compressing before it is uploaded.
        /// </summary>
        public virtual bool CanZip
        {
            get { return !NotZipped.Contains(Extension.ToLowerInvariant()); }
        }

        /// <summary>
        /// The name the server stores the file under, when it gave one.
        /// </summary>
        public string ServerFilenameWithoutExtension { get; set; }

        /// <summary>
        /// A unit on a mapped drive also has its share path: the drive's local root stands for the
        /// remote root.
        /// </summary>
        public bool IsMapped
        {
            get { return MappedLocalRoot != null; }
        }

        public string MappedLocalRoot { get; private set; }

        public string MappedRemoteRoot { get; private set; }

        public string MappedPath
        {
            get
            {
                var path = this.Path();
                return IsMapped && path.StartsWith(MappedLocalRoot, StringComparison.OrdinalIgnoreCase)
                    ? MappedRemoteRoot.TrimEnd('\\', '/') + path.Substring(MappedLocalRoot.TrimEnd('\\', '/').Length)
                    : path;
            }
        }

        public void MapTo(string localRoot, string remoteRoot)
        {
            MappedLocalRoot = localRoot;
            MappedRemoteRoot = remoteRoot;
        }

        internal string OwnName
        {
            get { return name; }
        }

        /// <summary>
        /// The path the server records the file under.
        /// </summary>
        public virtual string ProtectPath()
        {
            return this.Path();
        }

        public virtual Stream OpenRead()
        {
            return new FileStream(this.Path(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public virtual bool Exists()
        {
            return IsContainer ? Directory.Exists(this.Path()) : File.Exists(this.Path());
        }

        public virtual void BeginBackup()
        {
        }

        public virtual void EndBackup()
        {
        }

        /// <summary>
        /// The units inside this one: direct children, or every descendant.
        /// </summary>
        public virtual IEnumerable<DataUnit> Children(bool recursive = false)
        {
            return Enumerable.Empty<DataUnit>();
        }

        /// <summary>
        /// The descendant at a path relative to this unit, or null.
        /// </summary>
        public DataUnit FindRelativelyToMe(string relativePath)
        {
            var path = System.IO.Path.Combine(this.Path(), relativePath.TrimStart('\\', '/'));
            return Children(true).FirstOrDefault(c => string.Equals(c.Path(), path, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return this.Path();
        }

        private static readonly HashSet<string> NotZipped = new HashSet<string>
        {
            ".zip", ".7z", ".rar", ".gz", ".bz2", ".xz", ".cab", ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".avi", ".mkv", ".mov"
        };
    }

    public static class DataUnitExtensions
    {
        public static string Path(this DataUnit unit)
        {
            return unit.Parent == null ? unit.OwnName : System.IO.Path.Combine(unit.Parent.Path(), unit.OwnName);
        }

        /// <summary>
        /// The path, or the name where the path cannot be built (for logs).
        /// </summary>
        public static string PathWeak(this DataUnit unit)
        {
            try
            {
                return unit.Path();
            }
            catch (Exception)
            {
                return unit.Name;
            }
        }
    }

    /// <summary>
    /// A unit that holds others.
    /// </summary>
    public abstract class ContainerDataUnit : DataUnit
    {
        protected ContainerDataUnit(string name, DataUnit parent = null)
            : base(name, parent)
        {
        }

        public override bool IsContainer
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A unit that holds data: a file.
    /// </summary>
    public abstract class TerminalDataUnit : DataUnit
    {
        protected TerminalDataUnit(string name, DataUnit parent = null)
            : base(name, parent)
        {
        }

        public override bool IsContainer
        {
            get { return false; }
        }
    }

    /// <summary>
    /// A unit whose data is a temporary copy at Path.
    /// </summary>
    public interface ITemporary
    {
        string Path { get; }
    }

    public interface IFileReader
    {
        Stream Open(DataUnit unit);

        bool Exists(string path);
    }
}

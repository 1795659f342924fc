// Part of the stand-in for the backup provider's servers: uploaded data and the versions of the
// accounts' files, kept in the server's data folder (Uploads/ and versions.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SOS.Client.Core.Upload;
using SOS.Contracts.BackupServer.RDSS;

namespace CloudServer
{
    /// <summary>
    /// One version of a file of an account: where its data is on the server, and what the client
    /// said of it.
    /// </summary>
    public class FileVersion
    {
        public long Id { get; set; }

        public string Login { get; set; }

        public string ClientFolderPath { get; set; }

        public string ClientFileName { get; set; }

        public string Hash { get; set; }

        public long Size { get; set; }

        public DateTime ModifyDateUtc { get; set; }

        public BackupType BackupType { get; set; }

        /// <summary>
        /// The stored data, relative to the uploads folder.
        /// </summary>
        public string Blob { get; set; }

        /// <summary>
        /// For a delta, the version it applies to.
        /// </summary>
        public long? BaselineId { get; set; }

        public DateTime ProtectedUtc { get; set; }
    }

    /// <summary>
    /// A file of an account whose last version was removed.
    /// </summary>
    public class DeletedFile
    {
        public long Id { get; set; }

        public string Login { get; set; }

        public string FolderPath { get; set; }

        public string FileName { get; set; }

        public DateTime DeletedUtc { get; set; }
    }

    public class FileStore
    {
        private readonly string versionsPath;
        private readonly List<FileVersion> versions;
        private readonly string deletedPath;
        private readonly List<DeletedFile> deleted;

        public FileStore(string dataFolder)
        {
            UploadsFolder = Path.Combine(dataFolder, "Uploads");
            Directory.CreateDirectory(UploadsFolder);
            versionsPath = Path.Combine(dataFolder, "versions.xml");
            versions = File.Exists(versionsPath) ? Read<FileVersion>(versionsPath) : new List<FileVersion>();
            deletedPath = Path.Combine(dataFolder, "deleted.xml");
            deleted = File.Exists(deletedPath) ? Read<DeletedFile>(deletedPath) : new List<DeletedFile>();
        }

        public string UploadsFolder { get; private set; }

        /// <summary>
        /// The file on disk for a server path (either separator).
        /// </summary>
        public string BlobFile(string serverPath)
        {
            var relative = serverPath.Replace('\\', '/').Trim('/');
            var full = Path.GetFullPath(Path.Combine(UploadsFolder, relative));
            if (!full.StartsWith(Path.GetFullPath(UploadsFolder), StringComparison.Ordinal))
                throw new ArgumentException("Path outside the uploads folder: " + serverPath);
            return full;
        }

        public FileVersion Add(FileVersion version)
        {
            lock (versions)
            {
                version.Id = versions.Count == 0 ? 1 : versions.Max(v => v.Id) + 1;
                version.ProtectedUtc = DateTime.UtcNow;
                versions.Add(version);
                Save();
                return version;
            }
        }

        /// <summary>
        /// The versions of an account's files, oldest first.
        /// </summary>
        public List<FileVersion> Versions(string login)
        {
            lock (versions)
                return versions.Where(v => string.Equals(v.Login, login, StringComparison.OrdinalIgnoreCase)).OrderBy(v => v.Id).ToList();
        }

        public void Remove(IEnumerable<FileVersion> removed)
        {
            lock (versions)
            {
                var gone = removed.ToList();
                var ids = new HashSet<long>(gone.Select(v => v.Id));
                versions.RemoveAll(v => ids.Contains(v.Id));
                foreach (var file in gone.GroupBy(v => v.Login + "|" + v.ClientFolderPath + "|" + v.ClientFileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    if (!versions.Any(v => string.Equals(v.Login, file.Login, StringComparison.OrdinalIgnoreCase) && string.Equals(v.ClientFolderPath, file.ClientFolderPath, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(v.ClientFileName, file.ClientFileName, StringComparison.OrdinalIgnoreCase)))
                        deleted.Add(new DeletedFile { Id = deleted.Count + 1, Login = file.Login, FolderPath = file.ClientFolderPath, FileName = file.ClientFileName, DeletedUtc = DateTime.UtcNow });
                }
                Save();
            }
        }

        /// <summary>
        /// The account's files whose last version was removed, in the order they went.
        /// </summary>
        public List<DeletedFile> Deleted(string login)
        {
            lock (versions)
                return deleted.Where(d => string.Equals(d.Login, login, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public static string Crc(string file)
        {
            var crc = new CRC32();
            if (File.Exists(file))
            {
                var buffer = new byte[64 * 1024];
                using (var stream = File.OpenRead(file))
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        crc.ContinueCrc(buffer, read);
                }
            }
            return crc.CrcStr;
        }

        private void Save()
        {
            using (var stream = File.Create(versionsPath))
                new XmlSerializer(typeof(List<FileVersion>)).Serialize(stream, versions);
            using (var stream = File.Create(deletedPath))
                new XmlSerializer(typeof(List<DeletedFile>)).Serialize(stream, deleted);
        }

        private static List<T> Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
        }
    }
}

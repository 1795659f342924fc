/*
 * Presents a cached copy of a source unit as a backup-set file. Content is read from the copy at
 * filePath, while size, modification time and protect path come from the source unit. The
 * constructor picks a network connection for the copy: the defined one, a guest connection for a
 * UNC path without one, or none for a local path. EndBackup confirms the copy with the cache
 * before ending the source unit's backup.
 */
using System;
using System.IO;
using SOS.Client.Core.Domain;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.Backup;

namespace DorbeVex.SAgent.Caching
{
    public class CacheBackupsetFile : BackupsetFile
    {
        protected readonly DataUnit target;
        private readonly ICache _cache;
        protected readonly INetworkConnection netCon;
        protected readonly string myFolder;
        protected readonly string myPath;
        protected readonly INetworkManager networkManager;
        protected DateTime modificationTimeUtc;

        /// <summary>
        /// The base is given null, and the name is set to the source unit's path, so the backup
        /// sees the original path rather than the copy's.
        /// </summary>
        protected CacheBackupsetFile(ICache cache, INetworkManager networkManager, DataUnit target, string filePath)
            : base(null)
        {
            if (cache == null) throw new ArgumentNullException("cache");
            if (networkManager == null) throw new ArgumentNullException("networkManager");
            if (target == null) throw new ArgumentNullException("target");
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");

            _cache = cache;
            this.networkManager = networkManager;
            this.target = target;
            name = target.Path();

            if (target.IsMapped)
            {
                MapTo(target.MappedLocalRoot, target.MappedRemoteRoot);
            }

            // Locate the network connection.
            netCon = networkManager.GetNetConnection(filePath);

            // This happens when backing up UNC paths in which we have no defined network connection assigned
            // and the remote server is using guest/anonymous sharing.
            if (netCon == null && PathUtils.IsUnc(filePath))
            {
                netCon = networkManager.NewGuestNetConnection(Path.GetDirectoryName(filePath));
            }

            // With a connection, the copy is addressed through that connection's remote form.
            // Otherwise filePath is used unchanged.
            myPath = netCon == null ? filePath : netCon.GetRemotePathFrom(filePath);
            myFolder = Path.GetDirectoryName(myPath);
        }

        public override long Size
        {
            get { return target.Size; }
            set { target.Size = value; }
        }

        public override string ProtectPath()
        {
            return target.ProtectPath();
        }

        /// <summary>
        /// Opens the network connection first, so that a remote copy is reachable, and allows other
        /// readers while the stream is open.
        /// </summary>
        public override Stream OpenRead()
        {
            // Prepare the network path for reading.
            if (netCon != null)
            {
                networkManager.OpenNetConnection(netCon);
            }
            return new FileStream(myPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// The cache records the copy before the source unit finishes its own end-of-backup step.
        /// </summary>
        public override void EndBackup()
        {
            _cache.Confirm(this);
            target.EndBackup();
        }

        /// <summary>
        /// A subclass sets this after copying, taking the source's time at that moment. While it is
        /// still unset, the source is asked directly.
        /// </summary>
        public override DateTime ModificationTimeUtc()
        {
            if (modificationTimeUtc != default(DateTime))
                return modificationTimeUtc;

            return target.ModificationTimeUtc();
        }

        public override DateTime ModificationTime
        {
            get { return target.ModificationTime; }
            set { target.ModificationTime = value; }
        }
    }
}

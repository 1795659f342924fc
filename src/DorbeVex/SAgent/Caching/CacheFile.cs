/*
 * A full-copy cache file. CreateCache copies the source unit to the cache path in 1 MiB chunks,
 * checking cancellation between chunks, then takes the source's modification time and fingerprint
 * and returns itself as the unit to back up. The size is read once from the copy, the hash comes
 * from the fingerprint calculator, and delta creation is not supported.
 */
using System;
using System.IO;
using System.Reflection;
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;

namespace DorbeVex.SAgent.Caching
{
    public class CacheFile : CacheBackupsetFile, ICacheFile
    {
        private readonly IFingerprintCalculator _fingerprintCalculator;
        /// <summary>
        /// The value -1 means the size has not been read yet. After the first read the value is
        /// reused, so later changes to the file are not seen.
        /// </summary>
        private long _size = -1;
        private static readonly ILog _log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        public CacheFile(ICache cache, INetworkManager networkManager, IFingerprintCalculator fingerprintCalculator, DataUnit target, string filePath)
            : base(cache, networkManager, target, filePath)
        {
            _fingerprintCalculator = fingerprintCalculator;
        }

        string ICacheFile.Path { get { return myPath; } }

        string ICacheFile.GetSha256()
        {
            // The hash is computed by the injected calculator over this unit.
            return _fingerprintCalculator.Compute(this).Hash;
        }

        long ICacheFile.Size
        {
            get
            {
                if (_size == -1)
                {
                    // Prepare the network path for reading.
                    if (netCon != null)
                    {
                        networkManager.OpenNetConnection(netCon);
                    }

                    _size = new FileInfo(myPath).Length;
                }
                return _size;
            }
        }

        DataUnit ICacheFile.CreateCache(ICancelation cancelation)
        {
            if (cancelation == null) throw new ArgumentNullException("cancelation");
            
            if (_log.IsInfoEnabled)
                _log.Info("Create cache file in: {0}", myPath);

            // Prepare the network path for writing.
            if (netCon != null)
            {
                networkManager.OpenNetConnection(netCon);
            }

            // Try to create the directory recursively rather than 1 by 1.
            // This will handle recursion. Sub-folders that do not exist,
            // will be created.

            var rootPath = Path.GetPathRoot(myFolder);
            // True when the folder is itself the root of a UNC share. For example,
            // "\\server\share" has that same string as its path root. Creating such a folder is
            // not attempted.
            var isNetworkPath =
                !string.IsNullOrWhiteSpace(rootPath) && rootPath.IsUnc() && rootPath.Equals(myFolder, StringComparison.OrdinalIgnoreCase);

            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(myFolder) && !isNetworkPath)
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(myFolder);

            using (var source = target.OpenRead())
            using (Stream destination = new FileStream(myPath, FileMode.Create, FileAccess.Write))
            {
                int read;
                // A 1 MiB buffer, so a 5 MiB source is copied in five reads.
                byte[] buffer = new byte[1048576];
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked before each write. FileMode.Create has already
                    // truncated any earlier copy, so a cancelled copy leaves a partial file behind
                    // for the cache to delete.
                    if (cancelation.IsCanceled())
                        throw new OperationCanceledException();
                    destination.Write(buffer, 0, read);
                }
            }

            // Recorded only after a complete copy, so a failed or cancelled copy keeps reporting
            // the source's time.
            modificationTimeUtc = target.ModificationTimeUtc();
            fingerprint = target.Fingerprint;

            if (_log.IsInfoEnabled)
                _log.Info("Create cache file is successfully completed");

            return this;
        }

        /// <summary>
        /// Deltas come from the factory's separate delta files, never from a full copy.
        /// </summary>
        DataUnit ICacheFile.CreateDelta(ICacheFile baseline)
        {
            throw new NotSupportedException("CacheFile does not hanlde creating delta");
        }
    }
}

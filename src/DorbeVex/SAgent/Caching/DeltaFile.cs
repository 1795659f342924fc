/*
 * Builds a delta cache file that holds only the changes between a previously cached copy and the
 * current version of a file. Of the ICacheFile members, only Path and CreateDelta work on a delta.
 * CreateDelta rejects pairs whose sizes differ by more than a factor of two and checks the cached
 * copy against the expected hash when one was given. It then runs Xdelta into this object's own
 * path and takes over the target's modification time and fingerprint.
 */
using System;
using System.IO;

using SOS.Client.Core.Domain;

using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Pinvoke;
using DorbeVex.Common;

namespace DorbeVex.SAgent.Caching
{
    /// <summary>
    /// Thrown by CreateDelta when the cached copy's hash does not match, when Xdelta returns a
    /// non-zero code, or when no output file appears.
    /// </summary>
    [Serializable]
    public class DeltaGenerationException : Exception
    {
        public DeltaGenerationException(string message)
            : base(message)
        {
        }
    }

    public class DeltaFile : CacheBackupsetFile, ICacheFile
    {
        static readonly SOS.SharedContext.Logging.ILog Log = Context.I.LogManager.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// SHA-256 the cached original is expected to have; a null or empty value skips the hash
        /// check in CreateDelta.
        /// </summary>
        private readonly string expectedHash;

        public DeltaFile(ICache cache, INetworkManager networkManager, DataUnit target, String filePath, String originalHash)
            : base(cache, networkManager, target, filePath)
        {
            expectedHash = originalHash;
        }

        string ICacheFile.Path
        {
            get { return myPath; }
        }

        /// <summary>
        /// Hash, size and baseline creation all throw on a delta.
        /// </summary>
        string ICacheFile.GetSha256()
        {
            throw new NotSupportedException("DeltaFile.CachedHash");
        }

        long ICacheFile.Size
        {
            get { throw new NotSupportedException("DeltaFile.FileSize"); }
        }

        DataUnit ICacheFile.CreateCache(SOS.Client.Core.ICancelation cancelation)
        {
            throw new NotSupportedException("DeltaFile.CreateCache");
        }

        DataUnit ICacheFile.CreateDelta(ICacheFile original)
        {
            if (original == null)
            {
                throw new ArgumentNullException("original");
            }

            // Together the two checks keep the original between half and double the new size. For
            // a 100 MB target, a 40 MB original (below 50) or a 250 MB original (above 200)
            // returns null, and no delta is made.
            if (original.Size < target.Size / 2)
            {
                Log.Warn("DeltaFile --> Original file ({0}) is too small in comparison to new file ({1}) for a delta backup to be effective.", original.Size, target.Size);
                return null;
            }

            if ((2 * target.Size) < original.Size)
            {
                Log.Warn("DeltaFile --> New file ({1}) is too large in comparison to original file ({0}) for a delta backup to be effective.", original.Size, target.Size);
                return null;
            }

            // A mismatch throws rather than returning null, so the caller learns that the cached
            // copy differs from what was stored.
            if (!string.IsNullOrEmpty(expectedHash))
            {
                if (expectedHash != original.GetSha256())
                {
                    throw new DeltaGenerationException(string.Format(Resources.DeltaFile_CreateDelta_Actual_and_stored_hashes_mismatch_for___0__, original.Path));
                }
            }

            if (netCon != null)
            {
                networkManager.OpenNetConnection(netCon);
            }

            if (!Directory.Exists(myFolder))
            {
                Directory.CreateDirectory(myFolder);
            }

            // The new version is read from the temporary copy's path when the target is
            // ITemporary, otherwise from the target's own path.
            var nextFile = target.Path();
            var nextTemp = target as ITemporary;
            if (nextTemp != null)
            {
                nextFile = nextTemp.Path;
            }

            if (Log.IsInfoEnabled)
            {
                Log.Info("DeltaFile --> Generating delta between '{0}' (cached copy) and '{1}' (current version) into '{2}'.", original.Path, nextFile, myPath);
            }

            // A non-zero code and a missing output file both throw, so reaching the end means the
            // delta exists at myPath.
            int errCode = Xdelta.CreateDelta(original.Path, nextFile, myPath);
            if (errCode != 0)
            {
                throw new DeltaGenerationException(string.Format("DeltaFile --> Xdelta returned an error code {0}.", errCode));
            }

            if (!File.Exists(myPath))
            {
                throw new DeltaGenerationException(string.Format("DeltaFile --> Failed to create the target delta file from {0}. No exception was thrown.", target.Path()));
            }

            // The delta takes the target's modification time and fingerprint, so the returned
            // DataUnit, which is this object, stands for the new version.
            modificationTimeUtc = target.ModificationTimeUtc();
            fingerprint = target.Fingerprint;

            if (Log.IsInfoEnabled)
            {
                Log.Info("DeltaFile --> Successfully created delta between '{1}' and '{0}'.");
            }

            return this;
        }
    }
}

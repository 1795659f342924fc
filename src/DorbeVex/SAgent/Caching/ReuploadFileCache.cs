/*
 * Keeps a per-account cache of file copies for a backup session and records in a database which
 * cached copy belongs to each source path. New fills in a default remover and filter, and the
 * constructor a default factory. CreateBaseline and CreateDeltaOrBaseline both make a full cache
 * copy for units the filter accepts and hold it in currentlyCached. Confirm and Map write entries
 * through QueueDatabaseWrite, which updates the files table and collects superseded or unmatched
 * copies. Cleanup deletes those copies, and Dispose deletes copies that were created but never
 * confirmed.
 */
using System.Collections.Generic;
using System.Linq;

using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;
using SOS.SharedContext.Logging;

using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;

using DataContracts = SOS.Client.Core.DB.Repositories.Protect.Items;

namespace DorbeVex.SAgent.Caching
{
    public class ReuploadFileCache : ICache, System.IDisposable
    {
        static readonly SOS.SharedContext.Logging.ILog Log = Context.I.LogManager.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serializes QueueDatabaseWrite, so lookups and updates of the files table and additions
        /// to the files list do not interleave.
        /// </summary>
        private readonly object locker = new object();

        private readonly IDatabase database;
        private readonly IFileRemover remover;
        private readonly ICacheFilter filter;
        private readonly ICacheFactory factory;
        private readonly SOS.Client.Core.EventBus.IEventBus eventBus;
        private IBackupSession session;
        private readonly string login;

        // Mapping of SHA256 -> original path
        private readonly Dictionary<string, string> mapping = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache files created in this session that the server has not confirmed yet; Confirm
        /// removes them, and Dispose deletes the files of whatever is left.
        /// </summary>
        private HashSet<ICacheFile> currentlyCached = new HashSet<ICacheFile>();
        private HashSet<ICacheFile> oldCached = new HashSet<ICacheFile>();
        /// <summary>
        /// Entries collected by QueueDatabaseWrite; Cleanup deletes the cached file of each one
        /// whose IsValid is false.
        /// </summary>
        private readonly List<Cache.CacheEntry> files = new List<Cache.CacheEntry>();

        private ReuploadFileCache(IBackupSession session, IDatabase database, IFileRemover remover, ICacheFilter filter, ICacheFactory factory)
        {
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            if (database == null)
            {
                throw new System.ArgumentNullException("database");
            }

            if (remover == null)
            {
                throw new System.ArgumentNullException("remover");
            }

            if (filter == null)
            {
                throw new System.ArgumentNullException("filter");
            }

            this.session = session;
            this.database = database;
            this.remover = remover;
            this.filter = filter;
            // Only factory may be null here. The default factory is given this instance, so it is
            // built in the constructor rather than in New.
            this.factory = factory ??
                new CacheFileFactory(this, session.NetworkManager, session.FingerprintCalculator, session.Account);
            this.eventBus = session.Bus;
            this.login = session.Account.Login;
        }

        /// <summary>
        /// Creates a new cache file for the unit, if it can be cached
        /// </summary>
        public DataUnit CreateDeltaOrBaseline(DataUnit unit)
        {
            // Both public entry points take the same path and create a full copy; no delta is
            // attempted here.
            return this.UpdateCache(unit);
        }

        /// <summary>
        /// Creates a new cache file for the unit, if it can be cached
        /// </summary>
        public DataUnit CreateBaseline(DataUnit unit)
        {
            return this.UpdateCache(unit);
        }

        /// <summary>
        /// Creates a new entry in the cache, if the unit can be cached
        /// </summary>
        private DataUnit UpdateCache(DataUnit unit)
        {
            if (unit == null)
            {
                throw new System.ArgumentNullException("unit");
            }

            if (Log.IsDebugEnabled)
            {
                Log.Debug("ReuploadFileCache::CreateBaseline: Called with DataUnit '{0}'.", unit.PathWeak());
            }

            // Units the filter rejects get null, the same result as a failed copy.
            if (!this.filter.CanCache(unit))
            { // Not cacheable
                return null;
            }

            return this.CreateCacheFile(unit);
        }

        /// <summary>
        /// Creates the cache file for the unit
        /// </summary>
        /// <returns>The cached unit, or null if caching failed</returns>
        private DataUnit CreateCacheFile(DataUnit unit)
        {
            try
            {
                if (Log.IsInfoEnabled)
                {
                    Log.Info("Creating a new full file object for {0} and add its to a current cache.", unit.Path());
                }

                var file = this.factory.NewCacheFile(unit);
                // The file is tracked before CreateCache runs, so Dispose also deletes the file of
                // an attempt that fails or is canceled.
                this.currentlyCached.Add(file);

                this.eventBus.Event<FileStatusChanged>().Raise(unit.Path(), FileStatus.Caching);
                this.eventBus.Event<FileStarted>().Raise(unit.Path(), unit.Size, FileStatus.Caching);

                // Returns the DataUnit from CreateCache under the session's cancelation. A cancel
                // is only logged as a warning, while other errors also raise a Warn notification;
                // both end in null.
                return file.CreateCache(this.session.SessionCancelation);
            }
            catch (System.OperationCanceledException canceledException)
            {
                Log.Warn(canceledException.Message);
            }
            catch (System.Exception ex)
            {
                this.eventBus.Event<DorbeVex.Client.Library.Events.Notifications.Warn>().Raise(string.Format(Resources.Cache_CreateBaselineImpl_Cannot_cache__0__1_EventMsg, unit.Path(), ex.Message));
                Log.Error(ex, "CreateCacheFile() -> Failed to cache file for new unit: {0}. Creation of DataUnit cache aborted.", unit.Path());
            }

            return null; // Something went wrong; Don't cache the file.
        }

        /// <summary>
        /// Keep and Invalidate do nothing in this cache, and CachedFilenames is always empty.
        /// </summary>
        public void Keep(DataUnit unit, bool force = false)
        {
        }

        public void Invalidate(DataUnit unit)
        {
        }

        public IEnumerable<string> CachedFilenames
        {
            get { return System.Linq.Enumerable.Empty<string>(); }
        }

        public void Confirm(DataUnit unit)
        {
            if (unit == null)
            {
                throw new System.ArgumentNullException("unit");
            }

            // Only units that are cache files are confirmed; any other unit is ignored.
            var file = unit as ICacheFile;
            if (file != null)
            {
                if (Log.IsInfoEnabled)
                {
                    Log.Info("Cache -> Confirm(): The new cache '{0}' file has been received by the server. Purging old cached entries.", file.Path);
                }

                // A file that was already confirmed, or not created by this cache, is not in the
                // set and writes nothing. The entry's Hash is null when the unit has no
                // fingerprint.
                if (this.currentlyCached.Contains(file))
                { // Created and cached
                    var updatedCacheData = new Cache.CacheEntry
                    { // Update cache with new hash value
                        SourcePath = unit.Path(),
                        CachedPath = file.Path,
                        Id = unit.ID,
                        Hash = unit.Fingerprint == null ? null : unit.Fingerprint.Hash,
                        IsValid = true,
                    };

                    this.QueueDatabaseWrite(updatedCacheData);
                    this.currentlyCached.Remove(file);
                }
            }
        }

        public void Map(DataUnit unit, string hash, long id)
        {
            if (unit == null)
            {
                throw new System.ArgumentNullException("unit");
            }

            if (string.IsNullOrEmpty(hash))
            {
                throw new System.ArgumentNullException("hash");
            }

            string cachedFile;
            // The lookup ignores letter case, so hashes differing only in case match; the value
            // found is used as the cached path.
            if (!this.mapping.TryGetValue(hash, out cachedFile))
            {
                // Not a cached file
                return;
            }

            // Map original path to hash, if relink is allowed
            if (!this.filter.CanCache(unit))
            {
                // Relinking not allowed
                return;
            }

            // Rememeber cached file
            var newData = new Cache.CacheEntry
            {
                CachedPath = cachedFile,
                SourcePath = unit.Path(),
                Hash = hash,
                Id = id,
                IsValid = true,
            };

            // The relinked source path gets the same cached file and the given backup id. If no
            // row exists for that source path, QueueDatabaseWrite marks the entry invalid, and
            // Cleanup then deletes the cached file it names.
            this.QueueDatabaseWrite(newData);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("Relinked current file (hash {0}) to cached file {1} in backup id {2}", hash, cachedFile, id));
            }
        }

        /// <summary>
        /// Updates the cache information in the database to point to a file that has
        /// been successfully uploaded
        /// </summary>
        /// <param name="cacheData"></param>
        private void QueueDatabaseWrite(Cache.CacheEntry cacheData)
        {
            lock (this.locker)
            {
                // Each write uses a fresh connection and one transaction, which is committed after
                // either branch.
                using (var connection = this.database.NewConnection())
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Looks up this account's row for the source path; only the first row
                        // found is used.
                        var cached = this.database.ExecuteReader(@"
select  files.path as path, 
        files.newCache as newCache, 
        files.originalPath as originalPath, 
        files.sha256 as sha256 
from    files 
where   files.account = ? and 
        files.originalPath = ?",
                            this.login,
                            cacheData.SourcePath).FirstOrDefault();

                        if (cached != null)
                        { // The cache already exists, update it
                            var oldData = ToRecord(cached);
                            // The old copy is queued only when exactly one row of this account
                            // points to it, the row about to be updated; ToRecord marked it
                            // invalid, so Cleanup deletes it. If two source paths share the old
                            // cached path, the count is 2 and the file is kept.
                            if (this.database.ExecuteScalar<int>("select count(path) from files where account = ? and path = ?", this.login, oldData.CachedPath) == 1)
                            {
                                files.Add(oldData); // Old cache, queue for deletion
                            }

                            // The row keeps its source path and now points at the new cached path,
                            // backupset id and hash.
                            command.CommandText = @"
update files set path = ?, backupsetId = ?, sha256 = ?  
where account = ? and 
        originalPath = ?";
                            this.database.ExecuteNonQuery(command,
                                            cacheData.CachedPath,
                                            cacheData.Id,
                                            cacheData.Hash,
                                            this.login,
                                            cacheData.SourcePath);
                        }
                        else
                        {
                            // With no row for the source path, the new entry is marked invalid and
                            // queued, so Cleanup deletes its cached file.
                            cacheData.IsValid = false;

                            if (Log.IsDebugEnabled)
                            {
                                Log.Debug("Can mark cached file for removal, but file {0} not found in cache.", cacheData.SourcePath);
                            }

                            files.Add(cacheData);
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        public void Cleanup()
        {
            Log.Info("Cleanup old cached data");

            // Only invalid entries are deleted, but the list is cleared afterwards in every case.
            foreach (var file in this.files)
            {
                if (!file.IsValid)
                {
                    this.remover.DeleteFile(file.CachedPath);
                }
            }

            this.files.Clear();

            Log.Info("Backup session successful, cache mapping removed");
        }

        public void Dispose()
        {
            Log.Debug("Disposing upload session cache mappings");
            // Deletes each unconfirmed copy by its path, then starts an empty set, so a second
            // Dispose has nothing left to delete.
            foreach (var file in this.currentlyCached)
            {
                this.remover.DeleteFile(file.Path);
            }

            this.currentlyCached = new HashSet<ICacheFile>();
            Log.Debug("Disposed upload session cache mappings");
        }

        /// <summary>
        /// A missing remover or filter is built from the session: a remover using its network
        /// manager and a filter from the account's cache level.
        /// </summary>
        public static DorbeVex.Client.Library.ICache New(IBackupSession session, IDatabase database, IFileRemover remover = null, ICacheFilter filter = null, ICacheFactory factory = null)
        {
            return new ReuploadFileCache(
                session,
                database,
                remover ?? new CacheFileRemover(session.NetworkManager),
                filter ?? new CacheFilter(session.Account.CacheLevel),
                factory);
        }

        /// <summary>
        /// Rows read back are marked invalid, so once queued, the entry built from one is removed
        /// by Cleanup; Id keeps its default.
        /// </summary>
        internal static Cache.CacheEntry ToRecord(DatabaseRow row)
        {
            return new Cache.CacheEntry()
            {
                CachedPath = row.As<string>("path"),
                IsValid = false,
                SourcePath = row.As<string>("originalPath"),
                Hash = row.As<string>("sha256"),
            };
        }
    }
}

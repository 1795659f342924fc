/*
 * Keeps a per-login set of cached copies of backed-up files, so that a later backup can send a
 * delta against a stored copy instead of the whole file. Load reads the cached_files rows into a
 * map keyed by source path and a map from hash to cached path. CreateDeltaOrBaseline then either
 * diffs against a known entry or makes a fresh copy, and tracks the pending files in baseline and
 * delta sets. Confirm, called when a unit's backup ends, turns a pending copy into a stored entry
 * or deletes a sent delta, and Map lets another path share an existing copy with the same hash.
 * Keep and Invalidate mark entries, Cleanup deletes invalid copies and their rows, and Dispose
 * deletes pending files that were never confirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Common;
using SOS.Client.Core;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Helpers;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using SOS.SharedEverywhere.Localization;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent.Caching
{
    public class Cache : ICache
    {
        private static readonly ILog _log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IDatabase _database;
        
        private readonly IFileRemover _remover;
        private readonly ICacheFilter _filter;
        private readonly ICacheFactory _factory;
        private readonly IEventBus _eventBus;
        
        /// <summary>
        /// Serializes the database writes in Add and Cleanup. Add also updates both maps while
        /// holding it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Maps a content hash to the cached copy holding that content. It is filled only from
        /// entries with a non-empty hash and is what Map looks up.
        /// </summary>
        private readonly Dictionary<string, string> _fingerprintMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per source path, compared case-insensitively, loaded by Load and replaced by
        /// Add.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> _cachedFiles = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Copies created by CreateCacheImpl and not yet confirmed. Confirm removes them once
        /// stored, and Dispose deletes whatever is left.
        /// </summary>
        private HashSet<ICacheFile> _baselines = new HashSet<ICacheFile>();
        /// <summary>
        /// Delta files created by CreateDeltaImpl. Each is deleted by Confirm after it is backed
        /// up, or by Dispose otherwise.
        /// </summary>
        private HashSet<ICacheFile> _deltas = new HashSet<ICacheFile>();
        /// <summary>
        /// Cached paths waiting for deletion in Cleanup, such as copies that Add has replaced with
        /// a newer entry for the same source path.
        /// </summary>
        private readonly HashSet<string> _removingFilesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly bool _isReupload;
        private readonly string _login;
        private readonly ICancelation _userCancelation;

        /// <summary>
        /// The database, remover and filter must be non-null, and account is dereferenced for its
        /// Login. When no factory is given, one is built around this cache, so the files it creates
        /// confirm back into this instance.
        /// </summary>
        private Cache(IEventBus eventBus, IDatabase database, IFileRemover remover, ICacheFilter filter, ICacheFactory factory, bool isReupload, Account account, ICancelation userCancelation, INetworkManager networkManager, IFingerprintCalculator fingerprintCalculator)
        {
            if (database == null) throw new ArgumentNullException("database");
            if (remover == null) throw new ArgumentNullException("remover");
            if (filter == null) throw new ArgumentNullException("filter");

            _database = database;
            _remover = remover;
            _filter = filter;

            _factory = factory ?? new CacheFileFactory(this, networkManager, fingerprintCalculator, account);
            _isReupload = isReupload;

            _eventBus = eventBus;
            _login = account.Login;
            _userCancelation = userCancelation;
        }

        public DataUnit CreateDeltaOrBaseline(DataUnit unit)
        {
            return CreateDeltaOrBaselineImpl(unit, false);
        }
        public DataUnit CreateBaseline(DataUnit unit)
        {
            return CreateDeltaOrBaselineImpl(unit, true);
        }
        /// <summary>
        /// A unit the filter rejects gets null. A forced baseline or a reupload always makes a full
        /// copy. Otherwise a delta is tried first, and a full copy is made when the delta comes
        /// back null, which happens with no stored entry, a null delta or a handled error.
        /// </summary>
        private DataUnit CreateDeltaOrBaselineImpl(DataUnit unit, bool forceBaseline)
        {
            if (unit == null) throw new ArgumentNullException("unit");

            if (_log.IsDebugEnabled)
                _log.Debug("CreateDeltaOrBaselineImpl {0}; ForceBaseline: {1}",
                    unit.PathWeak(), forceBaseline);

            if (!_filter.CanCache(unit))
                return null;

            if (forceBaseline || _isReupload)
                return CreateCacheImpl(unit);

            var delta = CreateDeltaImpl(unit);
            if (delta != null)
                return delta;

            return CreateCacheImpl(unit);
        }
        /// <summary>
        /// The file is added to the pending baselines before copying starts. A copy that is
        /// cancelled or fails part-way therefore stays tracked, and Dispose deletes it.
        /// Cancellation only logs a warning, other errors also raise warning events, and both
        /// return null.
        /// </summary>
        private DataUnit CreateCacheImpl(DataUnit unit)
        {
            try
            {
                if (_log.IsInfoEnabled)
                    _log.Info("Create Cache File: {0}", unit.Path());

                var file = _factory.NewCacheFile(unit);
                _baselines.Add(file);

                _eventBus.Event<FileStatusChanged>().Raise(unit.Path(), FileStatus.Creating);
                _eventBus.Event<FileStarted>().Raise(unit.Path(), unit.Size, FileStatus.Creating);

                var cacheUnit = file.CreateCache(_userCancelation);
                // Keeps the original unit's new-file flag on the unit that replaces it in the
                // backup.
                cacheUnit.IsNew = unit.IsNew;

                return cacheUnit;
            }
            catch (OperationCanceledException oe)
            {
                _log.Warn(oe.Message);
            }
            catch (Exception e)
            {
                _log.Error(e, "Cannot cache {0}", unit.Path());

                var msg = string.Format(Resources.Cache_CreateBaselineImpl_Cannot_cache__0__1_EventMsg, unit.Path(), e.Message);
                _eventBus.Event<Warn>().Raise(msg);
                _eventBus.Event<FileWarning>().Raise(FileArgs.FromUnit(unit, msg));
            }
            return null;
        }
        /// <summary>
        /// Works only for a source path that already has a stored entry. That entry supplies the
        /// cached copy used as the baseline, along with the id and hash the delta is built against.
        /// Returns null when no entry exists, when no delta is produced, or after a handled error.
        /// </summary>
        private DataUnit CreateDeltaImpl(DataUnit unit)
        {
            CacheEntry info;
            if (_cachedFiles.TryGetValue(unit.Path(), out info))
            {
                _eventBus.Event<FileStatusChanged>().Raise(unit.Path(), FileStatus.Diffing);

                var baseline = _factory.NewCacheFile(unit, info.CachedPath, info.Id);

                try
                {
                    var delta = _factory.NewDeltaFile(unit, info.Hash, info.Id);
                    if (_log.IsInfoEnabled)
                        _log.Info("Create Delta File: {0}", unit.Path());

                    var deltaUnit = delta.CreateDelta(baseline);
                    if (deltaUnit != null)
                    {
                        deltaUnit.IsNew = unit.IsNew;

                        _log.Info("Delta cache: created for unit");
                        // Marks the stored copy as still in use, so Cleanup keeps it.
                        info.IsValid = true;
                        _deltas.Add(delta);

                        return deltaUnit;
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e, "Created delta for unit error.");
                    // After a delta-generation failure on a non-temporary unit, opening the source
                    // probes whether it is locked. If it is locked, that IOException escapes this
                    // method and CreateDeltaOrBaseline, so no full copy is attempted. Any other
                    // IOException is ignored, and warnings are raised below.
                    if (e is DeltaGenerationException && !(unit is ITemporary))
                    {
                        try
                        {
                            using (unit.OpenRead())
                            {
                            }
                        }
                        catch (IOException ioe)
                        {
                            if (ioe.FileIsLocked()) throw;
                        }
                    }

                    var msg = String.Format(Resources.Cache_CreateDeltaImpl_Cannot_generate_delta_for__0__1_EventMsg, unit.Path(), e.Message);
                    _eventBus.Event<Warn>().Raise(msg);
                    _eventBus.Event<FileWarning>().Raise(FileArgs.FromUnit(unit, msg));
                }
            }
            return null;
        }

        /// <summary>
        /// For a container, every entry under its path is marked valid. For a single file, the
        /// entry is valid when forced or when the filter still allows caching it. Paths with no
        /// entry are ignored.
        /// </summary>
        public void Keep(DataUnit unit, bool force = false)
        {
            if (unit == null) throw new ArgumentNullException("unit");

            var path = unit.Path();
            if (unit.IsContainer)
            {
                // Normalizes to exactly one trailing separator. For example, "C:\Data" and
                // "C:\Data\" both become "C:\Data\", which matches "C:\Data\a.txt" but not
                // "C:\DataX\a.txt".
                var prefix = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var key in _cachedFiles.Keys.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    _cachedFiles[key].IsValid = true;
                    _log.Debug("Keep file: {0}", key);
                }
            }
            else
            {
                CacheEntry cachedFile;
                if (_cachedFiles.TryGetValue(path, out cachedFile))
                {
                    cachedFile.IsValid = force || _filter.CanCache(unit);
                    if (!cachedFile.IsValid && _log.IsDebugEnabled)
                        _log.Debug("Keep file: {0}", path);
                }
            }
        }

        /// <summary>
        /// Mirrors Keep but clears the flag, so Cleanup will delete the copy and its row. Prefix
        /// matching for containers works the same way.
        /// </summary>
        public void Invalidate(DataUnit unit)
        {
            if (unit == null) throw new ArgumentNullException("unit");

            var path = unit.Path();
            if (unit.IsContainer)
            {
                var prefix = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var key in _cachedFiles.Keys.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    _cachedFiles[key].IsValid = false;
                    _log.Debug("Invalidate file: {0}", key);
                }
            }
            else
            {
                CacheEntry cachedFile;
                if (_cachedFiles.TryGetValue(path, out cachedFile))
                {
                    cachedFile.IsValid = false;
                    _log.Debug("Invalidate file: {0}", path);
                }
            }
        }

        /// <summary>
        /// Returns the live key collection of the entry map, not a snapshot.
        /// </summary>
        public IEnumerable<string> CachedFilenames
        {
            get { return _cachedFiles.Keys; }
        }

        /// <summary>
        /// Only units that are cache files are handled. A pending baseline becomes a stored entry
        /// keyed by the source path, holding the copy's path, the unit id and the fingerprint hash.
        /// A pending delta has been sent, so its file is deleted. Any other unit is ignored.
        /// </summary>
        public void Confirm(DataUnit unit)
        {
            if (unit == null) throw new ArgumentNullException("unit");

            var file = unit as ICacheFile;
            if (file != null)
            {
                if (_log.IsInfoEnabled)
                    _log.Info("Confirm: {0}", file.Path);

                if (_baselines.Contains(file))
                {
                    var entry = new CacheEntry
                    {
                        SourcePath = unit.Path(),
                        CachedPath = file.Path,
                        Id = unit.ID,
                        Hash = unit.Fingerprint == null? null : unit.Fingerprint.Hash,
                        IsValid = true
                    };
                    Add(entry);
                    _baselines.Remove(file);
                    return;
                }

                if (_deltas.Contains(file))
                {
                    _remover.DeleteFile(file.Path);
                    _deltas.Remove(file);
                }
            }
        }

        /// <summary>
        /// Lets a new source path reuse an existing copy with identical content. If no stored copy
        /// has this hash, or the filter refuses the unit, nothing happens. An empty hash throws
        /// ArgumentNullException.
        /// </summary>
        public void Map(DataUnit unit, string hash, long id)
        {
            if (unit == null) throw new ArgumentNullException("unit");
            if (string.IsNullOrEmpty(hash)) throw new ArgumentNullException("hash");

            string filePath;
            if (!_fingerprintMap.TryGetValue(hash, out filePath))
                return;

            if (!_filter.CanCache(unit))
                return;

            var entry = new CacheEntry
            {
                CachedPath = filePath,
                SourcePath = unit.Path(),
                Hash = hash,
                Id = id,
                IsValid = true
            };

            Add(entry);

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("Mapped file '{0}' to file '{1}' with id {2}", hash, filePath, id));
        }

        /// <summary>
        /// Writes the row as an upsert inside one transaction: UPDATE first, then INSERT when no
        /// row matched. It then replaces the in-memory entry and queues the previous entry's copy
        /// for deletion in Cleanup.
        /// </summary>
        private void Add(CacheEntry info)
        {
            lock (_locker)
            {
                using (var conn = _database.NewConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "UPDATE cached_files SET cached_file = ?, file_id = ?, hash = ? WHERE owner = ? AND path = ?";
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        if (_database.ExecuteNonQuery(cmd, info.CachedPath, info.Id, info.Hash, _login, info.SourcePath) == 0)
                        {
                            cmd.CommandText = "INSERT INTO cached_files (owner, path, cached_file, file_id, hash) VALUES (?,?,?,?,?)";
                            _database.ExecuteNonQuery(cmd, _login, info.SourcePath, info.CachedPath, info.Id, info.Hash);
                        }
                        tran.Commit();
                    }
                }

                CacheEntry oldInfo;

                // If the old copy is the same file a valid entry still uses, Cleanup drops it from
                // the queue again through ExceptWith.
                if (_cachedFiles.TryGetValue(info.SourcePath, out oldInfo))
                    _removingFilesSet.Add(oldInfo.CachedPath);

                _cachedFiles[info.SourcePath] = info;

                // When several entries share a hash, the last one added decides which copy the
                // hash points to.
                if (!string.IsNullOrEmpty(info.Hash))
                    _fingerprintMap[info.Hash] = info.CachedPath;
            }
        }

        /// <summary>
        /// Valid entries protect their copies. Invalid entries queue their copy for deletion and
        /// their source path for row removal. For example, if paths A and B both map to copy X,
        /// with A invalid and B valid, X is kept and only A's row is deleted.
        /// </summary>
        public void Cleanup()
        {
            _log.Info("Cache cleanup remove invalid files");
            var deletedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var validFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in _cachedFiles.Values)
                if (info.IsValid)
                    validFiles.Add(info.CachedPath);
                else
                {
                    _removingFilesSet.Add(info.CachedPath);
                    deletedFiles.Add(info.SourcePath);
                }

            // Prevents deleting a copy that any valid entry still references, which can happen
            // when Map has shared one copy between several paths.
            _removingFilesSet.ExceptWith(validFiles);

            foreach (var file in _removingFilesSet)
                _remover.DeleteFile(file);

            // The remover handles its own failures, so the queue is emptied whether or not each
            // delete succeeded.
            _removingFilesSet.Clear();

            if (deletedFiles.Count > 0)
            {
                lock (_locker)
                {
                    using (var conn = _database.NewConnection())
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM cached_files WHERE owner = ? AND path = ?";
                        conn.Open();
                        using (var tran = conn.BeginTransaction())
                        {
                            foreach (var file in deletedFiles)
                            {
                                if (_log.IsDebugEnabled)
                                    _log.Debug(string.Format("Remove cache information {0}", file));
                                _database.ExecuteNonQuery(cmd, _login, file);
                            }

                            tran.Commit();
                        }
                    }
                }
            }
            _log.Info("Cache cleanup remove invalid files ok");
        }

        /// <summary>
        /// Deletes only unconfirmed files, because Confirm has already removed stored baselines and
        /// sent deltas from these sets. The sets are replaced so that a second call deletes
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            _log.Debug("Remove baseline cache files");
            foreach (var file in _baselines)
                _remover.DeleteFile(file.Path);

            foreach (var file in _deltas)
                _remover.DeleteFile(file.Path);

            _baselines = new HashSet<ICacheFile>();
            _deltas = new HashSet<ICacheFile>();
            _log.Debug("Remove cache files finished");
        }

        /// <summary>
        /// Creates a cache with no stored entries. The database is not read.
        /// </summary>
        public static ICache New(IEventBus eventBus, IDatabase database, INetworkManager networkManager, Account account, ICancelation userCancelation, IFingerprintCalculator fingerprintCalculator, IFileRemover remover = null, ICacheFilter filter = null, ICacheFactory factory = null, bool isReupload = false)
        {
            return NewInternal(eventBus, database, remover, filter, factory, networkManager, account, userCancelation, fingerprintCalculator, isReupload);
        }
        /// <summary>
        /// Fills both maps from this login's rows. Loaded entries start with IsValid false, so
        /// Cleanup deletes any copy not marked valid by Keep, a delta, Map or a later Add.
        /// </summary>
        public static ICache Load(IEventBus eventBus, IDatabase database, INetworkManager networkManager, Account account, ICancelation userCancelation, IFingerprintCalculator fingerprintCalculator, IFileRemover remover = null, ICacheFilter filter = null, ICacheFactory factory = null, bool isReupload = false)
        {
            var cache = NewInternal(eventBus, database, remover, filter, factory, networkManager, account,
                userCancelation, fingerprintCalculator, isReupload);

            foreach (var row in database.ExecuteReader("SELECT path, cached_file, file_id, hash FROM cached_files WHERE owner = ?", cache._login))
            {
                var info = new CacheEntry
                {
                    SourcePath = row.As<string>("path"),
                    CachedPath = row.As<string>("cached_file"),
                    Id = row.As<long>("file_id"),
                    Hash = row.As<string>("hash")
                };

                cache._cachedFiles[info.SourcePath] = info;
                if (!string.IsNullOrEmpty(info.Hash))
                    cache._fingerprintMap[info.Hash] = info.CachedPath;
            }

            return cache;
        }

        /// <summary>
        /// Supplies a network-aware remover and a filter based on the account's cache level when
        /// the caller passes none.
        /// </summary>
        private static Cache NewInternal(IEventBus eventBus, IDatabase database, IFileRemover remover, ICacheFilter filter, ICacheFactory factory, INetworkManager netManager, Account account, ICancelation userCancelation, IFingerprintCalculator fingerprintCalculator, bool isReupload)
        {
            return new Cache(
                eventBus, 
                database, 
                remover ?? new CacheFileRemover(netManager), 
                filter ?? new CacheFilter(account.CacheLevel), 
                factory, 
                isReupload, 
                account, 
                userCancelation,
                netManager,
                fingerprintCalculator);
        }

        private static readonly ICache _empty = new NullCache();
        public static ICache Empty
        {
            get { return _empty; }
        }

        /// <summary>
        /// Used through Empty. Every operation does nothing, and both create methods return null,
        /// so callers get no cache unit.
        /// </summary>
        private sealed class NullCache : ICache
        {
            public void Confirm(DataUnit unit)
            {
            }

            public DataUnit CreateDeltaOrBaseline(DataUnit unit)
            {
                return null;
            }

            public DataUnit CreateBaseline(DataUnit unit)
            {
                return null;
            }

            public void Cleanup()
            {
            }

            public void Map(DataUnit unit, string hash, long id)
            {
            }

            public void Keep(DataUnit unit, bool force = false)
            {
            }
            
            public void Invalidate(DataUnit unit)
            {
            }

            public IEnumerable<string> CachedFilenames
            {
                get { return Enumerable.Empty<string>(); }
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// One cached copy per source path. IsValid is kept only in memory and has no column in
        /// cached_files.
        /// </summary>
        internal sealed class CacheEntry
        {
            public string Hash;
            public bool IsValid;
            public string SourcePath;
            public long Id;
            public string CachedPath;
        }
    }
}

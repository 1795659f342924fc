/*
 * Keeps one fingerprint per file path in the protect database's fingerprints table and hands out
 * reader, writer and cleaner objects that share the repository's IDatabase. Writes and multi-row
 * deletes reuse one command inside a transaction. The reader can either query per path or load the
 * whole table once and answer from memory. The cloud_deleted table holds a single row, always id
 * 1, recording how far cloud removals were applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.DB.Repositories.Protect.Items;
using SOS.Client.Core.Domain;

namespace SOS.Client.Core.DB.Repositories.Protect
{
    /// <summary>
    /// Fingerprints by file path, in the fingerprints table of the protect database.
    /// </summary>
    public class ProtectRepository : IProtectRepository
    {
        private readonly IDatabase database;

        public ProtectRepository(IDatabase database)
        {
            this.database = database;
        }

        public IFingerprintReader OpenFingerprintReader()
        {
            return new Reader(this);
        }

        public IFingerprintWriter OpenFingerprintWriter()
        {
            return new Writer(this);
        }

        /// <summary>
        /// Uses one connection and one command for all fingerprints inside one transaction. INSERT
        /// OR REPLACE overwrites the row of a path already present, matched case-insensitively
        /// under NOCASE. Disposing without Commit after an exception rolls the batch back.
        /// </summary>
        public void Write(IEnumerable<Fingerprint> fingerprints)
        {
            using (var connection = database.NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "INSERT OR REPLACE INTO fingerprints (path, size, hash, modified) VALUES (?, ?, ?, ?)";
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var fingerprint in fingerprints)
                        database.ExecuteNonQuery(command, fingerprint.Path, fingerprint.FileSize, fingerprint.Hash, fingerprint.ModifyDateUtc);
                    transaction.Commit();
                }
            }
        }

        public long GetFilesCount()
        {
            // SQLite's COUNT comes back as Int64, so Convert casts it directly.
            return database.ExecuteScalar<long>("SELECT COUNT(*) FROM fingerprints");
        }

        public IFingerprintCleaner OpenCleaner()
        {
            return new Cleaner(database);
        }

        public CloudDeletedFileInfo LoadProtectedDbConfig()
        {
            // At most one row exists, because StoreProtectedDbConfig always writes id 1.
            var row = database.ExecuteReader("SELECT last_id, last_date FROM cloud_deleted").FirstOrDefault();
            // An empty table gives id 0 and DateTime.MinValue.
            return row == null ? new CloudDeletedFileInfo() : new CloudDeletedFileInfo { CloudDeletedLastId = row.As<long>("last_id"), CloudDeletedLastDate = row.As<DateTime>("last_date") };
        }

        public void StoreProtectedDbConfig(CloudDeletedFileInfo info)
        {
            // The fixed id 1 makes INSERT OR REPLACE overwrite the single row rather than add one.
            database.ExecuteNonQuery("INSERT OR REPLACE INTO cloud_deleted (id, last_id, last_date) VALUES (1, ?, ?)", info.CloudDeletedLastId, info.CloudDeletedLastDate);
        }

        private Fingerprint ToFingerprint(DataUnit unit, DatabaseRow row)
        {
            // The fingerprint's Path is taken from the unit, not from the row; modified comes back
            // as a UTC DateTime.
            return new Fingerprint(unit, row.As<long>("size"), row.As<string>("hash"), row.As<DateTime>("modified"));
        }

        private sealed class Reader : IFingerprintReader
        {
            private readonly ProtectRepository repository;
            /// <summary>
            /// Filled on the first ReadWithCache and kept until Dispose; rows written after that
            /// are not seen by this reader.
            /// </summary>
            private Dictionary<string, DatabaseRow> all;

            public Reader(ProtectRepository repository)
            {
                this.repository = repository;
            }

            public Fingerprint Read(DataUnit unit)
            {
                // Runs one query per call.
                var row = repository.database.ExecuteReader("SELECT path, size, hash, modified FROM fingerprints WHERE path = ?", unit.Path()).FirstOrDefault();
                return row == null ? null : repository.ToFingerprint(unit, row);
            }

            public Fingerprint ReadWithCache(DataUnit unit)
            {
                if (all == null)
                    all = repository.database.ExecuteReader("SELECT path, size, hash, modified FROM fingerprints")
                        .ToDictionary(r => r.As<string>("path"), StringComparer.OrdinalIgnoreCase);
                DatabaseRow row;
                return all.TryGetValue(unit.Path(), out row) ? repository.ToFingerprint(unit, row) : null;
            }

            public RetentionPolicyFingerprintData ReadData(DataUnit unit)
            {
                var row = repository.database.ExecuteReader("SELECT path FROM fingerprints WHERE path = ?", unit.Path()).FirstOrDefault();
                // Only whether the row exists and its stored path are read.
                return row == null ? null : new RetentionPolicyFingerprintData { Path = row.As<string>("path") };
            }

            public void Dispose()
            {
                // Drops the cached table so its memory can be reclaimed.
                all = null;
            }
        }

        private sealed class Writer : IFingerprintWriter
        {
            private readonly ProtectRepository repository;

            public Writer(ProtectRepository repository)
            {
                this.repository = repository;
            }

            public void Write(Fingerprint[] fingerprints)
            {
                // Each call is its own transaction through ProtectRepository.Write.
                repository.Write(fingerprints);
            }

            public void Dispose()
            {
            }
        }

        private sealed class Cleaner : IFingerprintCleaner
        {
            private readonly IDatabase database;

            public Cleaner(IDatabase database)
            {
                this.database = database;
            }

            public int DeleteFiles(List<string> paths, bool inTransaction)
            {
                // Deletes by exact path; NOCASE makes the match case-insensitive.
                return Delete("DELETE FROM fingerprints WHERE path = ?", paths, p => p, inTransaction);
            }

            public int DeleteFilesInsideFolders(List<string> folders, bool inTransaction)
            {
                // The pattern trims trailing separators, escapes !, % and _ with !, and appends a
                // separator and %. On Windows, "C:\Data_1\" becomes "C:\Data!_1\%": it matches
                // files below that folder but not the folder's own row or "C:\Data_10".
                return Delete("DELETE FROM fingerprints WHERE path LIKE ? ESCAPE '!'", folders,
                    f => f.TrimEnd('\\', '/').Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + System.IO.Path.DirectorySeparatorChar + "%", inTransaction);
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Runs the statement once per value on one connection and returns the sum of rows
            /// changed; an empty list returns 0. With inTransaction the statements commit together
            /// at the end; otherwise each commits alone.
            /// </summary>
            private int Delete(string sql, List<string> values, Func<string, string> parameter, bool inTransaction)
            {
                using (var connection = database.NewConnection())
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = sql;
                    var transaction = inTransaction ? connection.BeginTransaction() : null;
                    // Sum runs every statement before the commit below.
                    var count = values.Sum(v => database.ExecuteNonQuery(command, parameter(v)));
                    if (transaction != null)
                    {
                        transaction.Commit();
                        transaction.Dispose();
                    }
                    return count;
                }
            }
        }
    }
}

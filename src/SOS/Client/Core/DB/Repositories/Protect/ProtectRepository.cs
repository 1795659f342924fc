using System;
using System.Collections.Generic;
using System.Linq;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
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

        private Fingerprint ToFingerprint(DataUnit unit, DatabaseRow row)
        {
            return new Fingerprint(unit, row.As<long>("size"), row.As<string>("hash"), row.As<DateTime>("modified"));
        }

        private sealed class Reader : IFingerprintReader
        {
            private readonly ProtectRepository repository;
            private Dictionary<string, DatabaseRow> all;

            public Reader(ProtectRepository repository)
            {
                this.repository = repository;
            }

            public Fingerprint Read(DataUnit unit)
            {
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

            public void Dispose()
            {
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
                repository.Write(fingerprints);
            }

            public void Dispose()
            {
            }
        }
    }
}

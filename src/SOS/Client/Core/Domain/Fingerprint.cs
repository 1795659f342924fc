using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOS.Client.Core.DB.Repositories.Protect.Items;

namespace SOS.Client.Core.Domain
{
    /// <summary>
    /// What a file was when it was read: its size, content hash and modification time. Two
    /// fingerprints are the same only if they are one object.
    /// </summary>
    public class Fingerprint : ProtectRecordBase
    {
        public Fingerprint(DataUnit owner, long fileSize, string hash, DateTime modifyDateUtc)
        {
            Owner = owner;
            FileSize = fileSize;
            Hash = hash;
            ModifyDateUtc = modifyDateUtc;
            Path = owner == null ? null : owner.Path();
        }

        public DataUnit Owner { get; private set; }

        public long FileSize { get; set; }

        public string Hash { get; set; }

        public DateTime ModifyDateUtc { get; set; }

        /// <summary>
        /// Whether the file was not in the backup before.
        /// </summary>
        public bool IsNew { get; set; }
    }

    public interface IFingerprintCalculator
    {
        Fingerprint Compute(DataUnit unit);
    }

    public interface IHashCalculator
    {
        /// <summary>
        /// The hash of the stream's content as lower-case hex.
        /// </summary>
        string Calculate(Stream stream);
    }

    public class Sha256HashCalculator : IHashCalculator
    {
        public string Calculate(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }
    }

    /// <summary>
    /// Fingerprints a unit by reading its data.
    /// </summary>
    public class FingerprintCalculator : IFingerprintCalculator
    {
        private readonly IHashCalculator hashCalculator;

        public FingerprintCalculator(IHashCalculator hashCalculator)
        {
            this.hashCalculator = hashCalculator;
        }

        public Fingerprint Compute(DataUnit unit)
        {
            var modified = unit.ModificationTimeUtc();
            using (var stream = unit.OpenRead())
            {
                var hash = hashCalculator.Calculate(stream);
                return new Fingerprint(unit, stream.Length, hash, modified);
            }
        }
    }
}

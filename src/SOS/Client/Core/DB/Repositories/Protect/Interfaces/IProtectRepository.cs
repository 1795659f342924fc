using System;
using System.Collections.Generic;
using SOS.Client.Core.Domain;

namespace SOS.Client.Core.DB.Repositories.Protect.Interfaces
{
    /// <summary>
    /// The fingerprints of the files as they were last protected.
    /// </summary>
    public interface IProtectRepository
    {
        IFingerprintReader OpenFingerprintReader();

        IFingerprintWriter OpenFingerprintWriter();

        void Write(IEnumerable<Fingerprint> fingerprints);
    }

    public interface IFingerprintReader : IDisposable
    {
        /// <summary>
        /// The unit's last fingerprint, or null.
        /// </summary>
        Fingerprint Read(DataUnit unit);

        /// <summary>
        /// Like Read, from all fingerprints read at once on first use.
        /// </summary>
        Fingerprint ReadWithCache(DataUnit unit);
    }

    public interface IFingerprintWriter : IDisposable
    {
        void Write(Fingerprint[] fingerprints);
    }
}

using System;
using System.Collections.Generic;
using SOS.Client.Core.DB.Repositories.Protect.Items;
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

        long GetFilesCount();

        IFingerprintCleaner OpenCleaner();

        CloudDeletedFileInfo LoadProtectedDbConfig();

        void StoreProtectedDbConfig(CloudDeletedFileInfo info);
    }

    /// <summary>
    /// Forgets the fingerprints of removed files.
    /// </summary>
    public interface IFingerprintCleaner : IDisposable
    {
        /// <summary>
        /// Forgets the files; with inTransaction, all at once. Answers how many it forgot.
        /// </summary>
        int DeleteFiles(List<string> paths, bool inTransaction);

        int DeleteFilesInsideFolders(List<string> folders, bool inTransaction);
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

        /// <summary>
        /// The unit's record, or null when it was not protected.
        /// </summary>
        RetentionPolicyFingerprintData ReadData(DataUnit unit);
    }

    public interface IFingerprintWriter : IDisposable
    {
        void Write(Fingerprint[] fingerprints);
    }
}

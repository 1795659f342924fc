using System;
using System.IO;
using Vss;

namespace DorbeVex.Client.Library.Core.ShadowCopy
{
    /// <summary>
    /// The VSS writers of the servers the agent backs up.
    /// </summary>
    public enum OperationTypeWriterId
    {
        ExchangeWriterId,
        MsSqlWiterId
    }

    /// <summary>
    /// A backup of a server's files through its VSS writer.
    /// </summary>
    public interface IVssBackup : IDisposable
    {
        string WriterName { get; }

        bool WriterIsStable();

        /// <summary>
        /// Copies a file of the writer from a shadow copy of its volume, telling the bytes copied
        /// so far.
        /// </summary>
        void CopyFile(string source, string destination, Action<long> progress);

        /// <summary>
        /// Tells the writer the backup is done, so the server notes it.
        /// </summary>
        void BackupComplete();
    }

    public class VssBackup : IVssBackup
    {
        private static readonly Guid ExchangeWriter = new Guid("76fe1ac4-15f7-4bcd-987e-8e1acb462fb7");
        private static readonly Guid SqlWriter = new Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a");
        private readonly VssWriter writer;

        /// <summary>
        /// A backup with the writer; the shadow copies here are always of the writer's components.
        /// </summary>
        public VssBackup(bool componentMode, OperationTypeWriterId writerId)
        {
            writer = new VssWriter(writerId == OperationTypeWriterId.ExchangeWriterId ? ExchangeWriter : SqlWriter);
        }

        public string WriterName
        {
            get { return writer.Name; }
        }

        public bool WriterIsStable()
        {
            return writer.State == WriterState.Stable;
        }

        public void CopyFile(string source, string destination, Action<long> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var buffer = new byte[1024 * 1024];
            using (var snapshot = global::Vss.ShadowCopy.Create(source))
            using (var input = snapshot.OpenRead(source))
            using (var output = File.Create(destination))
            {
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    copied += read;
                    progress(copied);
                }
            }
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
        }

        public void BackupComplete()
        {
            writer.BackupComplete();
        }

        public void Dispose()
        {
        }
    }
}

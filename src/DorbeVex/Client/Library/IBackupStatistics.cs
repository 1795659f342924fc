using System;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// The counters of a backup run, fed by the events of its bus.
    /// </summary>
    public interface IBackupStatistics : IDisposable
    {
        /// <summary>
        /// The bytes of the files uploaded and of those that were unchanged.
        /// </summary>
        long UploadAndUnchangedSize { get; }
    }
}

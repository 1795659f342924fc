using System.Collections.Generic;
using System.Threading;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Secure;

namespace DorbeVex.SAgent.Transfer
{
    public interface ICloudPackage
    {
        /// <summary>
        /// Blocks while the pause event is reset and stops when forceCancel fires.
        /// </summary>
        void Upload(IEncKey encKey, CancellationToken forceCancel, ManualResetEventSlim uploadPauseEvent);

        long Size { get; }

        /// <summary>
        /// True when the upload failed past the point where it can recover.
        /// </summary>
        bool IsStuck { get; }

        IEnumerable<DataUnit> Files { get; }
    }
}

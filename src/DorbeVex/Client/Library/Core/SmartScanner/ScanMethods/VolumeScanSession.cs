using System.Collections.Generic;
using System.Threading;
using SOS.SDK.Contracts.DataContracts.Requests;

namespace DorbeVex.Client.Library.Core.SmartScanner.ScanMethods
{
    /// <summary>
    /// One scan of a volume: what was asked, and the volume's tree once scanned.
    /// </summary>
    public class VolumeScanSession
    {
        public VolumeScanSession(ScanNtfsVolumeJobRequest request, CancellationToken token)
        {
            VolumeName = request.VolumeName;
            Inclusions = request.Inclusions ?? new string[0];
            Token = token;
        }

        public string VolumeName { get; private set; }

        /// <summary>
        /// The folders whose contents are asked for.
        /// </summary>
        public IEnumerable<string> Inclusions { get; private set; }

        public CancellationToken Token { get; private set; }

        /// <summary>
        /// The scanned volume; null until a scanner has scanned it.
        /// </summary>
        public ScannedVolume Volume { get; internal set; }
    }
}

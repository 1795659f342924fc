using System;
using System.Linq;
using SOS.Client.Core.Domain;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;

namespace SOS.Client.Core.Ransomware
{
    public interface IRansomwareDetector
    {
        bool IsRansomware(DataUnit file);
    }

    /// <summary>
    /// A file looks changed by ransomware when detection is on and its extension is one
    /// ransomware gives.
    /// </summary>
    public class RansomwareDetector : IRansomwareDetector
    {
        private readonly RansomwareSettings settings;

        public RansomwareDetector(RansomwareSettings settings)
        {
            this.settings = settings ?? new RansomwareSettings();
        }

        public bool IsRansomware(DataUnit file)
        {
            return settings.Enabled && (settings.Extensions ?? new string[0])
                .Any(e => string.Equals(e.StartsWith(".") ? e : "." + e, file.Extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}

using System.Collections.Generic;

namespace SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business
{
    /// <summary>
    /// The account's bare-metal backup: the volumes imaged, where the images are kept (a local
    /// folder or a share, with its account), how long they are kept there, and whether they also
    /// go to the cloud.
    /// </summary>
    public class BareMetalSettings
    {
        public List<string> SourceVolumes { get; set; }

        public string DestinationPath { get; set; }

        public string DestinationPathUserName { get; set; }

        /// <summary>
        /// The share account's password, encrypted for this machine.
        /// </summary>
        public string DestinationPathPasswordEncrypted { get; set; }

        public int? DeleteVersionsOlderThanDays { get; set; }

        public bool SkipUploadToCloud { get; set; }
    }
}

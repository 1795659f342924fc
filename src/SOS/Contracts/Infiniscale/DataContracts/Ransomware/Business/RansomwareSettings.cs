namespace SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business
{
    /// <summary>
    /// How files changed by ransomware are told apart: the extensions it gives them.
    /// </summary>
    public class RansomwareSettings
    {
        public bool Enabled { get; set; }

        public string[] Extensions { get; set; }
    }
}

using System;
using System.Text;
using DorbeVex.Client.Library;
using SOS.Client.Core.EventBus;

namespace DorbeVex.SAgent.ExternalLibrary
{
    /// <summary>
    /// The outcome of scanning a file for viruses.
    /// </summary>
    public class LibScanResult
    {
        public bool Infected { get; set; }

        public string InfectionName { get; set; }
    }

    /// <summary>
    /// Drives the antivirus library for the agent: it scans files before their upload.
    /// </summary>
    public class ExternalLibraryManager
    {
        private readonly IEventBus eventBus;
        private readonly Action cancelBackup;
        private IVirusScanner scanner;

        public ExternalLibraryManager(IEventBus eventBus, Action cancelBackup)
        {
            this.eventBus = eventBus;
            this.cancelBackup = cancelBackup;
        }

        /// <summary>
        /// The statistics of the running backup.
        /// </summary>
        public IBackupStatistics Statistics { get; set; }

        public string BackupsetId { get; set; }

        public LibScanResult ScanFile(string path)
        {
            var details = new StringBuilder(1024);
            var infected = scanner != null && scanner.IsScanningEnabled() && scanner.ScanFile(path, details, (uint)details.Capacity);
            return new LibScanResult { Infected = infected, InfectionName = details.ToString() };
        }

        public void Uninitialize()
        {
            if (scanner != null)
                scanner.Uninitialize();
            scanner = null;
        }
    }
}

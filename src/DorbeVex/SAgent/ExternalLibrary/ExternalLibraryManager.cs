using System;
using System.Text;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Events;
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
    /// Drives the antivirus library for the agent: it tells the library when a backup begins and
    /// ends (with its statistics), cancels a backup the library does not allow, and scans files
    /// before their upload.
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

        /// <summary>
        /// Loads the library and follows the backups on the agent's bus.
        /// </summary>
        public void Initialize()
        {
            scanner = new AVGLibraryCommunicator();
            scanner.Initialize();
            eventBus.Event<BackupStarted>().Subscribe(BackupStarted);
            eventBus.Event<BackupCompleted>().Subscribe(BackupCompleted);
        }

        public LibScanResult ScanFile(string path)
        {
            var details = new StringBuilder(1024);
            var infected = scanner != null && scanner.IsScanningEnabled() && scanner.ScanFile(path, details, (uint)details.Capacity);
            return new LibScanResult { Infected = infected, InfectionName = details.ToString() };
        }

        public void Uninitialize()
        {
            eventBus.Unsubscribe(this);
            if (scanner != null)
                scanner.Uninitialize();
            scanner = null;
        }

        private void BackupStarted(BackupStartedArgs args)
        {
            scanner.BackupSessionBegin(args.Type, BackupsetId);
            if (!scanner.IsBackupAllowed(args.Login))
                cancelBackup();
        }

        private void BackupCompleted(BackupCompletedArgs args)
        {
            scanner.BackupSessionEnd(args.Type, Statistics, args.Error);
        }
    }
}

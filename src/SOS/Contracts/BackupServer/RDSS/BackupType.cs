namespace SOS.Contracts.BackupServer.RDSS
{
    /// <summary>
    /// What an uploaded version is to the backup server.
    /// </summary>
    public enum BackupType
    {
        ProValue,
        Baseline,
        Incremental,
        Differential,
        ForceBaseline,
        StreamBackup
    }
}

namespace SOS.Contracts.CentralManagement.DataContracts
{
    /// <summary>
    /// What a run uploaded: every file, the changes since the last run, or since the last full run.
    /// </summary>
    public enum EventBackupType
    {
        Full,
        Incremental,
        Differential
    }
}

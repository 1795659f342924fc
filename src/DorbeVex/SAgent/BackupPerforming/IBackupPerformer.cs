/*
 * Contract for a component that runs one backup each time RunBackup is called.
 */
namespace DorbeVex.SAgent.BackupPerforming
{
    public interface IBackupPerformer
    {
        void RunBackup();
    }
}

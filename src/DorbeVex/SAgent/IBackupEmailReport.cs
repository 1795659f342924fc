/*
 * An email that carries a backup name and can produce a request to send the backup report.
 */
using SOS.Contracts.Infiniscale.EmailRelay;

namespace DorbeVex.SAgent
{
    public interface IBackupEmailReport : IEmail
    {
        string BackupName { get; set; }

        SendBackupReportRequest GetSendBackupReportRequest();
    }
}

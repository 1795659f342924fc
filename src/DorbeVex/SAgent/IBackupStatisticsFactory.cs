/*
 * Builds backup statistics for a backup type, given an event bus and whether the backup was
 * canceled.
 */
using SOS.Client.Core.EventBus;
using DorbeVex.Client.Library;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
    public interface IBackupStatisticsFactory
    {
        IBackupStatistics Create(BackupType type, IEventBus bus, bool isCanceled);
    }
}

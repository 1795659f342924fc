/*
 * Chooses a statistics class by backup type; any database-like flag wins over BareMetal. For
 * example, Database combined with BareMetal yields DatabaseBackupStatistics, and any other type
 * falls back to OnlineBackupStatistics.
 */
namespace DorbeVex.SAgent
{
  using SOS.Client.Core.EventBus;
  using DorbeVex.Client.Library;
  using DorbeVex.SAgent.Contracts;

  public class BackupStatisticsFactory : IBackupStatisticsFactory
  {
    public BackupStatisticsFactory()
    {
    }

    public IBackupStatistics Create(BackupType type, IEventBus ebus, bool isCanceled)
    {
      if (type.HasAny(BackupType.Database | BackupType.Hyperv | BackupType.SqlServer | BackupType.Exchange))
      {
        return new DatabaseBackupStatistics(ebus, isCanceled);
      }

      if (type.HasAll(BackupType.BareMetal))
      {
        return new BaremetalBackupStatistics(ebus, isCanceled);
      }

      return new OnlineBackupStatistics(ebus, isCanceled);
    }
  }
}

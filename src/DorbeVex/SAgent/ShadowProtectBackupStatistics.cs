/*
 * Tracks statistics for one ShadowProtect job by subscribing to its event bus. The last
 * ProgressPercent value raised becomes the reported progress, and BackupCompleted events go to
 * BackupCompletedHandler. SetCancelled lets the watcher mark a cancelled run.
 */
namespace DorbeVex.SAgent
{
    using SOS.Client.Core.EventBus;

    public class ShadowProtectBackupStatistics : OnlineBackupStatistics
    {
        private int _progressPercent;

        public ShadowProtectBackupStatistics(IEventBus eventBus) : base(false)
        {
            eventBus.Event<Client.Library.Events.ProgressPercent>().Subscribe(ProgressPercentHandler);
            eventBus.Event<Client.Library.Events.BackupCompleted>().Subscribe(BackupCompletedHandler);
        }

        private void ProgressPercentHandler(int percent)
        {
            _progressPercent = percent;
        }

        public void SetCancelled()
        {
            IsBackupCanceled = true;
        }

        public override int ProgressPercent { get { return _progressPercent; } }
    }
}

/*
 * Cancelation source for a backup that can also be paused, resumed or canceled.
 */
using SOS.Client.Core;

namespace DorbeVex.SAgent
{
    public interface IBackupPlayer : ICancelation
    {
        void Resume();

        void Pause();

        void Cancel();
    }
}

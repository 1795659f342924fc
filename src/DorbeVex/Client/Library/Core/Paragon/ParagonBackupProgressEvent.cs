using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Core.Paragon
{
    /// <summary>
    /// How far the system image of a bare-metal backup has got.
    /// </summary>
    public class ParagonBackupProgressEvent : Event<ParagonBackupProgress>
    {
    }

    public class ParagonBackupProgress
    {
        public int Progress { get; set; }

        public bool IsCompleted { get; set; }
    }
}

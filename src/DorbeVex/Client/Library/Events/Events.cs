using DorbeVex.Client.Library.Events.FileFolder;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Events
{
    public static class Args
    {
        public static FileArgs FileFailed(DataUnit unit, string reason)
        {
            return FileArgs.FromUnit(unit, reason);
        }
    }

    /// <summary>
    /// Bytes the upload server confirmed.
    /// </summary>
    public class BytesUploaded : Event<long>
    {
    }
}

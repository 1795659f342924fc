using System;
using SOS.SDK;
using SOS.SharedContext.Logging;

namespace SOS.SharedContext
{
    public interface ISharedContext : IDisposable
    {
        ILogManager LogManager { get; }

        string ApplicationFolder { get; }

        WindowManager WindowManager { get; }

        INorvolorClient NorvolorClient { get; }
    }

    /// <summary>
    /// Window handling of a desktop host; the service shows no windows.
    /// </summary>
    public class WindowManager
    {
    }
}

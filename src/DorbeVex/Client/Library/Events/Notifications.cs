using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Events.Notifications
{
    /// <summary>
    /// A message for the user, at its level.
    /// </summary>
    public class Info : Event<string>
    {
    }

    public class Warn : Event<string>
    {
    }

    public class Error : Event<string>
    {
    }
}

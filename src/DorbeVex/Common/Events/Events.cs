using SOS.Client.Core;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Common.Events
{
    /// <summary>
    /// What the agent is doing.
    /// </summary>
    public enum AgentState
    {
        None,
        Running,
        Suspended,
        Cancelling,
        /// <summary>
        /// The run is being stopped because it cannot go on (no connection, a limit reached).
        /// </summary>
        WaitingForInternetCompleting
    }

    public class AgentStateChanged : Event<AgentState>
    {
    }

    public class InternetConnectionLost : Event
    {
    }

    public class InternetConnectionUp : Event
    {
    }
}

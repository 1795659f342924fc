/*
 * Holds the agent event bus as a settable property.
 */
using SOS.Client.Core.EventBus;

namespace DorbeVex.SAgent
{
    public interface ICrossHostContext
    {
        IEventBus AgentEventBus { get; set; }
    }
}

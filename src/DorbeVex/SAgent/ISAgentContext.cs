using SOS.SharedContext;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// The context of the agent process.
    /// </summary>
    public interface ISAgentContext : ISharedContext
    {
    }
}

/*
 * Hands callers the shared agent context that AgentContext.GetInstance returns.
 */
namespace DorbeVex.SAgent
{
    public static class SAgentContextInitializer
    {
        /// <summary>
        /// Initializes the context.
        /// </summary>
        public static ISAgentContext Initialize()
        {
            return AgentContext.GetInstance();
        }
    }
}

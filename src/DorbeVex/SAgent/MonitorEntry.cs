/*
 * Pairs an agent monitor with the WCF context channel passed alongside it, and only stores and
 * returns the two references.
 */
using System.ServiceModel;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
	internal sealed class MonitorEntry
	{
		private readonly IContextChannel _contextChannel;
		private readonly IAgentMonitor _agent;

		public MonitorEntry(IAgentMonitor agent, IContextChannel contextChannel)
		{
			_agent = agent;
			_contextChannel = contextChannel;
		}

		public IAgentMonitor GetMonitor()
		{
			return _agent;
		}

		public IContextChannel GetChannel()
		{
			return _contextChannel;
		}
	}
}

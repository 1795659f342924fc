/*
 * Holds an agent monitor together with the WCF context channel it is tied to, handing each back
 * unchanged through its two getters.
 */
using System.ServiceModel;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
	internal sealed class MonitorEntry
	{
		private readonly IContextChannel _contextChannel;
		private readonly IAgentMonitor _monitor;

		public MonitorEntry(IAgentMonitor monitor, IContextChannel contextChannel)
		{
			_monitor = monitor;
			_contextChannel = contextChannel;
		}

		public IAgentMonitor GetMonitor()
		{
			return _monitor;
		}

		public IContextChannel GetChannel()
		{
			return _contextChannel;
		}
	}
}

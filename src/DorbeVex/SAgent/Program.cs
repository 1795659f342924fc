using System;
using System.ServiceProcess;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using SOS.Client.Core.EventBus;
using SOS.SharedContext.Logging;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// Starts the agent: as the Windows service "sagentservice", or in the console (always under
    /// Mono) until Ctrl+C or the end of the process.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (Type.GetType("Mono.Runtime") == null && !Environment.UserInteractive)
            {
                ServiceBase.Run(new AgentService());
                return;
            }
            using (var host = new AgentHost())
            {
                host.Start();
                Console.WriteLine("The agent is running; press Ctrl+C to stop it.");
                WaitForStop();
            }
        }

        private static void WaitForStop()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                return;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
        }

        private sealed class AgentService : ServiceBase
        {
            private AgentHost host;

            public AgentService()
            {
                ServiceName = AgentServiceUtil.SagentServiceName;
            }

            protected override void OnStart(string[] args)
            {
                host = new AgentHost();
                host.Start();
            }

            protected override void OnStop()
            {
                host.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds the agent's parts around one context and one event bus, and takes them down again.
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        private ISAgentContext context;
        private ILog log;

        public ICrossHostContext CrossHostContext { get; private set; }

        public void Start()
        {
            context = SAgentContextInitializer.Initialize();
            log = context.LogManager.GetLog(typeof(AgentHost));
            CrossHostContext = new CrossHost { AgentEventBus = new EventBus() };
            log.Info("The agent has started.");
        }

        public void Dispose()
        {
            if (context == null)
                return;
            log.Info("The agent is stopping.");
            context.Dispose();
            context = null;
        }

        private sealed class CrossHost : ICrossHostContext
        {
            public IEventBus AgentEventBus { get; set; }
        }
    }
}

/*
 * Runs the agent as a Windows service or in the console. Both modes build an AgentHost, call
 * Start, and dispose it when stopped. Start creates one context and one event bus, builds the
 * Agent, auth provider, callback manager, job runner and SDK server in dependency order, and then
 * opens a WCF host for each service. Dispose shuts the agent down, closes both hosts, and disposes
 * the context last.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceProcess;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Jobs;
using DorbeVex.SAgent.SDK;
using SOS.Client.Core.EventBus;
using SOS.SDK.Contracts;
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
            // Service mode needs a non-Mono runtime and no interactive user; under Mono, or when
            // started from a desktop session, the agent runs in the console instead.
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
                // Blocks until either SIGINT or SIGTERM arrives; returning lets the caller's using
                // block dispose the host.
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                return;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive after Ctrl+C, so Main can still
                // dispose the host; without it the runtime would end the process at once.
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
    /// Builds the agent's parts around one context and one event bus, hosts the Agent and the SDK
    /// service at their addresses, and takes them down again.
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        private ISAgentContext context;
        private ILog log;
        private Agent agent;
        private SDKServer sdk;
        private ServiceHost agentHost;
        private ServiceHost sdkHost;

        public ICrossHostContext CrossHostContext { get; private set; }

        public void Start()
        {
            // The context comes first: the log is taken from it, and Dispose treats a null context
            // as never started.
            context = SAgentContextInitializer.Initialize();
            log = context.LogManager.GetLog(typeof(AgentHost));
            // One event bus, shared through CrossHostContext by the Agent, the JobFactory and the
            // SDK server.
            CrossHostContext = new CrossHost { AgentEventBus = new EventBus() };
            agent = new Agent(CrossHostContext);
            var authProvider = new SdkAuthProvider(agent.AuthService);
            var callbackManager = new CallbackManager(authProvider);
            var jobRunner = new JobRunner(callbackManager, new JobFactory(CrossHostContext.AgentEventBus), authProvider);
            // The auth provider needs the agent's auth service, so the agent is built before the
            // job runner and initialized with it afterwards.
            agent.Initialize(jobRunner);
            sdk = new SDKServer(jobRunner, CrossHostContext, callbackManager, authProvider);
            // Endpoints are opened last, so no call can reach the agent or the SDK before every
            // part is built.
            agentHost = Host(agent, typeof(IAgent), Urls.UploadAgentUrl);
            sdkHost = Host(sdk, typeof(INorvolorSdk), Urls.SdkUrl);
            log.Info("The agent has started.");
        }

        public void Dispose()
        {
            // Returns here if Start never set the context, or if Dispose already ran and cleared
            // it.
            if (context == null)
                return;
            log.Info("The agent is stopping.");
            if (agent != null)
            {
                // The agent shuts down before its endpoints close; the context, which supplied the
                // log, goes last.
                agent.ServiceShutDown();
                agent.Uninitialize();
            }
            Close(sdkHost);
            Close(agentHost);
            sdk?.Dispose();
            agent?.Dispose();
            context.Dispose();
            context = null;
        }

        private static ServiceHost Host(object service, Type contract, string address)
        {
            var host = new ServiceHost(service);
            var endpoint = host.AddServiceEndpoint(contract, AgentBinding.CreateBinding(), address);
            // Each one-way operation gets the invoker below, so a long request does not hold back
            // the session's other messages.
            foreach (var operation in endpoint.Contract.Operations.Where(o => o.IsOneWay))
                operation.Behaviors.Add(new OneWayOnItsOwnThread());
            host.Open();
            return host;
        }

        private static void Close(ServiceHost host)
        {
            if (host == null)
                return;
            try
            {
                // Close throws these on a faulted channel or a timeout; Abort then drops the host
                // at once. Any other exception propagates.
                host.Close();
            }
            catch (Exception e) when (e is CommunicationException || e is System.TimeoutException)
            {
                host.Abort();
            }
        }

        /// <summary>
        /// Mono answers the messages of one session one at a time, so a long one-way operation
        /// (a backup request) would hold back the client's next calls; it runs on a thread of its
        /// own, and the session goes on as under .NET.
        /// </summary>
        private sealed class OneWayOnItsOwnThread : IOperationBehavior, IOperationInvoker
        {
            private IOperationInvoker invoker;

            public bool IsSynchronous
            {
                get { return true; }
            }

            public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
            {
                // Keeps the dispatcher's own invoker and puts this one in its place; Invoke hands
                // the call on to it.
                invoker = dispatchOperation.Invoker;
                dispatchOperation.Invoker = this;
            }

            public object[] AllocateInputs()
            {
                return invoker.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // A one-way operation sends no reply, so empty outputs and a null result return at
                // once while the real call runs on a background thread.
                outputs = new object[0];
                new Thread(() =>
                {
                    object[] ignored;
                    invoker.Invoke(instance, inputs, out ignored);
                }) { IsBackground = true }.Start();
                return null;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }

            public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
            {
            }

            public void Validate(OperationDescription operationDescription)
            {
            }
        }

        private sealed class CrossHost : ICrossHostContext
        {
            public IEventBus AgentEventBus { get; set; }
        }
    }
}

/*
 * Attribute and endpoint behavior that runs one hook action before each outgoing client request
 * and registers the same action with the callback dispatcher. The constructor instantiates the
 * given ICallbackHook type once. ApplyClientBehavior then attaches a ClientHook and a ServerHook
 * that share its DoAction; the other behavior methods do nothing.
 */
namespace DorbeVex.SAgent
{
    using System;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    using DorbeVex.Common;

    [AttributeUsage(AttributeTargets.Class)]
    public class CallbackHookBehavior : Attribute, IEndpointBehavior
    {
        private readonly Action action;

        public CallbackHookBehavior(Type type)
        {
            // The type needs a parameterless constructor and must implement ICallbackHook,
            // otherwise creation or the cast throws.
            var hook = (ICallbackHook)Activator.CreateInstance(type);
            this.action = new Action(hook.DoAction);
        }

        public void AddBindingParameters(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new ClientHook(this.action));
            clientRuntime.CallbackDispatchRuntime.MessageInspectors.Add(new ServerHook(this.action));
        }

        public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(System.ServiceModel.Description.ServiceEndpoint endpoint)
        {
        }
    }
}

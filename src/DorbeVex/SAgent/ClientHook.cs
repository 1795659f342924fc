/*
 * Client message inspector that invokes a given action before each outgoing request, skipping a
 * null action. It keeps no correlation state, so AfterReceiveReply receives null and does nothing.
 */
namespace DorbeVex.SAgent
{
    using System;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    public class ClientHook : IClientMessageInspector
    {
        private readonly Action action;

        public ClientHook(Action action)
        {
            this.action = action;
        }

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            if (this.action != null)
            {
                this.action();
            }

            return null;
        }
    }
}

namespace DorbeVex.SAgent
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Message inspector that runs an action on each message dispatched to this side; replies are
    /// not inspected.
    /// </summary>
    public class ServerHook : IDispatchMessageInspector
    {
        private readonly Action action;

        public ServerHook(Action action)
        {
            this.action = action;
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (this.action != null)
            {
                this.action();
            }

            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}

/*
 * Lets code see WCF client requests before they go out: applied to an endpoint, an instance adds
 * itself to the client runtime's inspectors and raises the static OnBeforeRequestSent for each
 * request. The event is static, so one handler hears every such endpoint.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace DorbeVex.Client.Library.Core.Throttling
{
    public class BeforeRequestSentEventArgrs : EventArgs
    {
        public BeforeRequestSentEventArgrs(object request)
        {
            Request = request;
        }

        /// <summary>
        /// The message about to be sent.
        /// </summary>
        public object Request { get; private set; }
    }

    /// <summary>
    /// Tells of each request the provider's service clients send, so that the upload speed limit
    /// can count it.
    /// </summary>
    public class ThrottlingMessageInspector : IClientMessageInspector, IEndpointBehavior
    {
        public static event EventHandler<BeforeRequestSentEventArgrs> OnBeforeRequestSent;

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Read into a local so that a handler removed meanwhile cannot make it null between
            // the check and the call.
            var handler = OnBeforeRequestSent;
            // Handlers run synchronously on the sending thread, so one that blocks delays the
            // request.
            if (handler != null)
                handler(this, new BeforeRequestSentEventArgrs(request));
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Without this the inspector never sees a message; the service-side hooks stay empty.
            clientRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

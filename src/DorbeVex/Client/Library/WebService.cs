/*
 * Opens a WCF channel for contract T over basic HTTP. It goes to the server URL from the settings,
 * with the contract's type name as the last path segment, and a throttling inspector sits on its
 * endpoint. The channel exists from construction on. Dispose closes it gracefully and falls back
 * to Abort when closing fails with a communication or timeout error.
 */
using System;
using System.ServiceModel;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Common;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// A channel to one of the provider's services; disposing it closes the channel.
    /// </summary>
    public interface IWebService<T> : IDisposable
    {
        T Channel { get; }

        void Abort();
    }

    public class WebService<T> : IWebService<T>
    {
        private readonly ChannelFactory<T> factory;

        /// <summary>
        /// A channel to the service named after the contract, under the server address of the
        /// settings.
        /// </summary>
        public WebService(int timeoutSeconds)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
                SendTimeout = timeout,
                ReceiveTimeout = timeout,
                OpenTimeout = timeout
            };
            // A trailing slash on the server URL is trimmed so that exactly one slash comes before
            // the type name.
            factory = new ChannelFactory<T>(binding, new EndpointAddress(ApplicationSettings.ServerUrl.TrimEnd('/') + "/" + typeof(T).Name));
            factory.Endpoint.Behaviors.Add(new ThrottlingMessageInspector());
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }

        public void Abort()
        {
            ((ICommunicationObject)Channel).Abort();
            factory.Abort();
        }

        public void Dispose()
        {
            try
            {
                ((ICommunicationObject)Channel).Close();
                factory.Close();
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException)
            {
                // A faulted channel cannot be closed, only aborted; any other exception from Close
                // still propagates.
                Abort();
            }
        }
    }
}

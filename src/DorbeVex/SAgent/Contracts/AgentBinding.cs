using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DorbeVex.Common;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// The binding of the agent's services: net.tcp with sessions, so callbacks reach the client and
    /// messages arrive in order.
    /// </summary>
    public static class AgentBinding
    {
        public static Binding CreateBinding()
        {
            var binding = new CustomBinding(new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
                SendTimeout = TimeSpan.FromMinutes(1),
                ReceiveTimeout = TimeSpan.MaxValue
            });
            // Mono's net.tcp binding always carries transaction flow, whose channel factory leaves an
            // uncompleted transaction as the opening thread's ambient one: the local databases then
            // lose what that thread writes. The agent's services flow no transactions.
            binding.Elements.Remove<TransactionFlowBindingElement>();
            return binding;
        }
    }

    /// <summary>
    /// Addresses of the agent's own services, from the config file (on this machine by default).
    /// </summary>
    public static class Urls
    {
        private static string uploadAgentUrl;
        private static string sdkUrl;

        public static string UploadAgentUrl
        {
            get { return uploadAgentUrl ?? ApplicationSettings.Setting("UploadAgentUrl", "net.tcp://127.0.0.1:8733/SAgent/Agent"); }
            set { uploadAgentUrl = value; }
        }

        public static string SdkUrl
        {
            get { return sdkUrl ?? ApplicationSettings.Setting("SdkUrl", "net.tcp://127.0.0.1:8736/SAgent/Sdk"); }
            set { sdkUrl = value; }
        }
    }
}

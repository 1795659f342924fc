// Stand-in for the backup provider's servers (account service, backup server, upload endpoint,
// and the other services the agent calls). It runs on this machine and keeps what it receives in
// its data folder.
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using SOS.Contracts.BackupServer.FMS.BackupDataService;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Contracts.CentralManagement.ServiceContracts;
using SOS.Contracts.Infiniscale;
using SOS.Contracts.RemoteControl;
using SOS.Contracts.BackupServer.Recovery;
using SOS.Contracts.Infiniscale.UserAccount;

namespace CloudServer
{
    /// <summary>
    /// Hosts every service at the base address joined with its contract's name.
    /// </summary>
    public sealed class CloudServerHost : IDisposable
    {
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        /// <summary>
        /// The services under the base address; the upload server (plain HTTP) on an address of its
        /// own.
        /// </summary>
        public CloudServerHost(string dataFolder, string baseUrl, string uploadUrl)
        {
            BaseUrl = baseUrl.TrimEnd('/') + "/";
            Accounts = new AccountStore(dataFolder);
            Files = new FileStore(dataFolder);
            UploadUrl = uploadUrl;
            Uploads = new UploadEndpoint(uploadUrl, Files);
            Settings = new SettingsService(Accounts, Files);
        }

        public string BaseUrl { get; private set; }

        public string UploadUrl { get; private set; }

        public AccountStore Accounts { get; private set; }

        public FileStore Files { get; private set; }

        public UploadEndpoint Uploads { get; private set; }

        public SettingsService Settings { get; private set; }

        public void Start()
        {
            Host<IUserAccountService>(new UserAccountService(Accounts));
            Host(new RdssService(Accounts, Files), typeof(IRdssService), typeof(IRecover));
            Host(Settings, typeof(IInfiniscaleService), typeof(IBackupDataService), typeof(ICentralManagementService), typeof(IRemoteControlHost));
            Host<IRecoveryService>(new RecoveryListingService(Accounts, Files));
            Uploads.Start();
        }

        public void Dispose()
        {
            Uploads.Dispose();
            foreach (var host in hosts)
            {
                try
                {
                    host.Close();
                }
                catch (CommunicationException)
                {
                    host.Abort();
                }
            }
            hosts.Clear();
        }

        private void Host<TContract>(TContract service)
        {
            Host(service, typeof(TContract));
        }

        private void Host(object service, params Type[] contracts)
        {
            var host = new ServiceHost(service);
            foreach (var contract in contracts)
            {
                host.AddServiceEndpoint(contract, new BasicHttpBinding
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxBufferSize = int.MaxValue,
                    ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
                }, BaseUrl + contract.Name).EndpointBehaviors.Add(new ConnectionClose());
            }
            host.Open();
            hosts.Add(host);
        }

        /// <summary>
        /// Answers each call with "Connection: close". Mono's HttpListener drops a kept-alive
        /// connection about 15 s after its last answer, while a client reuses it for longer; a call
        /// sent on a connection being dropped would be reset.
        /// </summary>
        private sealed class ConnectionClose : IEndpointBehavior, IDispatchMessageInspector
        {
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                object property;
                if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
                {
                    property = new HttpResponseMessageProperty();
                    reply.Properties.Add(HttpResponseMessageProperty.Name, property);
                }
                ((HttpResponseMessageProperty)property).Headers[HttpResponseHeader.Connection] = "close";
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                return null;
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }
    }
}

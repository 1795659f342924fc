// Stand-in for the backup provider's servers (account service, backup server, upload endpoint,
// and the other services the agent calls). It runs on this machine and keeps what it receives in
// its data folder.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOS.Contracts.Infiniscale.UserAccount;

namespace CloudServer
{
    /// <summary>
    /// Hosts every service at the base address joined with its contract's name.
    /// </summary>
    public sealed class CloudServerHost : IDisposable
    {
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        public CloudServerHost(string dataFolder, string baseUrl)
        {
            BaseUrl = baseUrl.TrimEnd('/') + "/";
            Accounts = new AccountStore(dataFolder);
        }

        public string BaseUrl { get; private set; }

        public AccountStore Accounts { get; private set; }

        public void Start()
        {
            Host<IUserAccountService>(new UserAccountService(Accounts));
        }

        public void Dispose()
        {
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
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(TContract), new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            }, BaseUrl + typeof(TContract).Name);
            host.Open();
            hosts.Add(host);
        }
    }
}

using System;
using System.Net;
using System.Threading;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Tools.Internet
{
    /// <summary>
    /// The proxy the agent reaches the provider through: the "ProxyAddress" setting.
    /// </summary>
    public class InternetSettings
    {
        private static InternetSettings instance;
        private static bool loaded;

        public string ProxyAddress { get; private set; }

        /// <summary>
        /// The settings, read on first use; null when no proxy is set. Setting null reads them
        /// again on the next use.
        /// </summary>
        public static InternetSettings Instance
        {
            get
            {
                if (!loaded)
                {
                    var address = ApplicationSettings.Setting("ProxyAddress", null);
                    instance = string.IsNullOrEmpty(address) ? null : new InternetSettings { ProxyAddress = address };
                    loaded = true;
                }
                return instance;
            }
            set
            {
                instance = value;
                loaded = value != null;
            }
        }

        public void ApplyProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy(ProxyAddress, true);
        }
    }

    /// <summary>
    /// Watches whether the provider can be reached, and tells when that changes.
    /// </summary>
    public sealed class SystemInternetConnection : IDisposable
    {
        private readonly IEventBus bus;
        private Timer timer;
        private bool up = true;

        public SystemInternetConnection(IEventBus bus)
        {
            this.bus = bus;
        }

        public void Start()
        {
            var interval = TimeSpan.FromSeconds(int.Parse(ApplicationSettings.Setting("InternetCheckInterval", "30")));
            timer = new Timer(Check, null, TimeSpan.Zero, interval);
        }

        public void Dispose()
        {
            if (timer != null)
                timer.Dispose();
        }

        private void Check(object state)
        {
            var now = InternetService.IsUp;
            if (now == up)
                return;
            up = now;
            if (now)
                bus.Event<InternetConnectionUp>().Raise();
            else
                bus.Event<InternetConnectionLost>().Raise();
        }
    }
}

using System;
using System.Net;
using System.Threading;

namespace SOS.Client.Core.Internet
{
    public class ConnectionIsNotEstablishedArgs : EventArgs
    {
        /// <summary>
        /// Another address to try, set by a handler.
        /// </summary>
        public string NewUri { get; set; }
    }

    /// <summary>
    /// Checks that an HTTP server answers at an address.
    /// </summary>
    public class PingConnection
    {
        private string uri;

        public PingConnection(string uri)
        {
            this.uri = uri;
        }

        public event EventHandler<ConnectionIsNotEstablishedArgs> IsNotEstablished;

        public bool IsEstablished()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Timeout = 10000;
                request.KeepAlive = false;
                using (request.GetResponse())
                    return true;
            }
            catch (WebException e)
            {
                return e.Response != null;
            }
        }

        /// <summary>
        /// Waits until the server answers, trying the address a handler offers after each failure
        /// and waiting a little longer each time.
        /// </summary>
        public void Establish(CancellationToken token)
        {
            var delay = TimeSpan.FromSeconds(1);
            while (!IsEstablished())
            {
                var args = new ConnectionIsNotEstablishedArgs();
                var handler = IsNotEstablished;
                if (handler != null)
                    handler(this, args);
                if (!string.IsNullOrEmpty(args.NewUri))
                    uri = args.NewUri;
                token.WaitHandle.WaitOne(delay);
                token.ThrowIfCancellationRequested();
                if (delay < TimeSpan.FromMinutes(1))
                    delay = TimeSpan.FromTicks(delay.Ticks * 2);
            }
        }
    }
}

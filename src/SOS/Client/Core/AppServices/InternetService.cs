using System;
using System.Net.Sockets;
using System.Threading;
using DorbeVex.Common;

namespace SOS.Client.Core.AppServices
{
    /// <summary>
    /// Whether the provider's server can be reached.
    /// </summary>
    public static class InternetService
    {
        private static IDisposable connection;

        /// <summary>
        /// Starts watching the connection, in place of an earlier watch.
        /// </summary>
        public static void Init(DorbeVex.Client.Library.Tools.Internet.SystemInternetConnection watch)
        {
            if (connection != null)
                connection.Dispose();
            connection = watch;
            watch.Start();
        }

        public static bool IsUp
        {
            get
            {
                var server = new Uri(ApplicationSettings.ServerUrl);
                try
                {
                    using (var client = new TcpClient())
                    {
                        var connect = client.BeginConnect(server.Host, server.Port, null, null);
                        return connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) && client.Connected;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns once the server can be reached again.
        /// </summary>
        public static void Wait(CancellationToken token)
        {
            while (!IsUp)
            {
                token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                token.ThrowIfCancellationRequested();
            }
        }
    }
}

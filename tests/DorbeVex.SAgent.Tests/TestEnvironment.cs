using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CloudServer;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Common;
using SOS.Contracts.Infiniscale.UserAccount;
using DorbeVex.SAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// One data folder and one agent context for the whole test run, as the program has.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object Sync = new object();
        private static ISAgentContext context;
        private static CloudServerHost server;

        public static string DataFolder { get; private set; }

        public static ISAgentContext Context
        {
            get
            {
                lock (Sync)
                {
                    if (context == null)
                    {
                        DataFolder = NewFolder("data");
                        ApplicationSettings.DataFolder = DataFolder;
                        context = SAgentContextInitializer.Initialize();
                    }
                    return context;
                }
            }
        }

        /// <summary>
        /// The stand-in for the provider's servers, started once on a free port of this machine.
        /// </summary>
        public static CloudServerHost Server
        {
            get
            {
                lock (Sync)
                {
                    if (server == null)
                    {
                        var ignored = Context;
                        server = new CloudServerHost(NewFolder("cloud"), "http://127.0.0.1:" + FreePort() + "/", "http://127.0.0.1:" + FreePort() + "/upload/");
                        server.Start();
                        ApplicationSettings.ServerUrl = server.BaseUrl;
                        ApplicationSettings.UploadUrl = server.UploadUrl;
                    }
                    return server;
                }
            }
        }

        /// <summary>
        /// A new account on the server, signed in through the agent's own sign-in.
        /// </summary>
        public static Account SignIn(UserAccountInfo info = null)
        {
            var login = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Server.Accounts.Add(login, "secret", info);
            return new AuthService().Auth(new Credentials { Login = login, Password = "secret" });
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "sagent-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

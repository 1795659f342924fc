using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CloudServer;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.Common.Exceptions;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.FileFolder;
using DorbeVex.SAgent.Transfer;
using Ionic.Zip;
using SOS.Client.Core;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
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
        /// The agent program, started once as users start it (mono DorbeVex.SAgent.exe) from a copy
        /// of its files whose config points at a data folder of its own, at the server stand-in and
        /// at free ports; the test process's Urls point at it.
        /// </summary>
        public static string AgentDataFolder
        {
            get
            {
                lock (Sync)
                {
                    if (agent == null)
                        StartAgent();
                    return agentDataFolder;
                }
            }
        }

        private static Process agent;
        private static string agentDataFolder;
        private static string program;

        /// <summary>
        /// Starts the agent; again after StopAgent, with the same files, data and addresses.
        /// </summary>
        public static void StartAgent()
        {
            if (agent != null)
                return;
            if (program == null)
            {
                program = NewFolder("program");
                agentDataFolder = NewFolder("agentdata");
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
                Urls.UploadAgentUrl = "net.tcp://127.0.0.1:" + FreePort() + "/SAgent/Agent";
                Urls.SdkUrl = "net.tcp://127.0.0.1:" + FreePort() + "/SAgent/Sdk";
                var settings = new[]
                {
                    Tuple.Create("DataFolder", agentDataFolder), Tuple.Create("LogLevel", "Debug"), Tuple.Create("ServerUrl", Server.BaseUrl),
                    Tuple.Create("UploadUrl", Server.UploadUrl), Tuple.Create("UploadAgentUrl", Urls.UploadAgentUrl), Tuple.Create("SdkUrl", Urls.SdkUrl)
                };
                File.WriteAllText(Path.Combine(program, "DorbeVex.SAgent.exe.config"), "<configuration><appSettings>"
                    + string.Concat(settings.Select(e => "<add key=\"" + e.Item1 + "\" value=\"" + e.Item2 + "\" />")) + "</appSettings></configuration>");
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => StopAgent();
                AppDomain.CurrentDomain.DomainUnload += (sender, e) => StopAgent();
            }
            agent = Process.Start(new ProcessStartInfo("mono", Path.Combine(program, "DorbeVex.SAgent.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            agent.StandardOutput.ReadLine();
        }

        /// <summary>
        /// The user's settings as the agent reads them, changed and saved.
        /// </summary>
        public static void ChangeAgentUserSettings(string login, Action<UserSettings> change)
        {
            var path = Path.Combine(AgentDataFolder, "Users", login + ".settings.xml");
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(UserSettings));
            UserSettings settings;
            if (File.Exists(path))
                using (var stream = File.OpenRead(path))
                    settings = (UserSettings)serializer.Deserialize(stream);
            else
                settings = new UserSettings { Login = login, ExcludedExtensions = new string[0] };
            change(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
                serializer.Serialize(stream, settings);
        }

        /// <summary>
        /// Stops the agent as the console does on Ctrl+C, and waits for it to end.
        /// </summary>
        public static void StopAgent()
        {
            lock (Sync)
            {
                if (agent == null)
                    return;
                Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
                agent.WaitForExit(60000);
                agent = null;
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

        /// <summary>
        /// A session for a backup request of the account, built as the Agent builds it.
        /// </summary>
        public static OnlineBackupSession NewSession(Account account, BackupType type, IEventBus bus = null, BackupPlayer player = null)
        {
            bus = bus ?? new EventBus();
            var request = new Request { Credo = account.Credentials, Type = type, StartTime = DateTime.Now, BackupSessionId = Guid.NewGuid() };
            var statistics = new BackupStatisticsFactory().Create(type, bus, false);
            var speed = new InstantSpeedCalculator(bus);
            return new OnlineBackupSession(account, request, new ExponentialGrowthBatcher(Config.Instance.MaxChunkSize, 32 * 1024, 128 * 1024, 2),
                player ?? new BackupPlayer(), bus, new ProtectRepository(DB.ProtectSync()), statistics, speed, new Throttler(speed, account.Settings), request.BackupSessionId);
        }

        /// <summary>
        /// Runs a files-and-folders backup of the account's selection as the Agent runs one, and
        /// answers its statistics.
        /// </summary>
        public static IBackupStatistics RunFilesBackup(Account account, IEventBus bus = null, BackupPlayer player = null)
        {
            var session = NewSession(account, BackupType.FileAndFolder | BackupType.Manual, bus, player);
            using (session)
            {
                session.Bus.Event<BackupStarted>().Raise(new BackupStartedArgs(session.BackupType, account.Login, string.Empty, session.BackupSessionId));
                try
                {
                    new FileBackupPerformer(session, null).RunBackup();
                    session.Bus.Event<BackupCompleted>().Raise(new BackupCompletedArgs(account.Login, session.BackupType));
                }
                catch (Exception e)
                {
                    session.Bus.Event<BackupCompleted>().Raise(new BackupCompletedArgs(account.Login, session.BackupType, e.AllMessages(), e));
                }
            }
            return session.Statistics;
        }

        /// <summary>
        /// The latest version of the file on the server, decrypted with the account's key and
        /// unzipped where the file was zipped.
        /// </summary>
        public static byte[] StoredContent(Account account, string path)
        {
            var version = Server.Files.Versions(account.Login).Last(v => v.ClientFileName == Path.GetFileName(path));
            var plain = new MemoryStream();
            using (var blob = File.OpenRead(Server.Files.BlobFile(version.Blob)))
            using (var decrypted = new CryptoStream(blob, account.GetEncKey().GetDecryptor(), CryptoStreamMode.Read))
                decrypted.CopyTo(plain);
            if (!new BackupsetFile(path).CanZip)
                return plain.ToArray();
            plain.Position = 0;
            using (var zip = ZipFile.Read(plain))
            {
                var content = new MemoryStream();
                zip.Single().Extract(content);
                return content.ToArray();
            }
        }

        /// <summary>
        /// A new folder that is the account's whole files-and-folders selection.
        /// </summary>
        public static string SelectNewFolder(Account account)
        {
            var folder = NewFolder("selection");
            var fileset = new Fileset();
            fileset.IncludedDirs.Add(folder);
            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, false);
            return folder;
        }

        public static string WriteFile(string folder, string name, string content)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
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

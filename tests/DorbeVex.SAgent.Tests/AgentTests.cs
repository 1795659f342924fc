using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using SOS.SDK;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Requests;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// The agent program as users run it, reached over WCF through AgentProxy and the SDK client.
    /// </summary>
    public class AgentTests : IDisposable
    {
        private readonly Account account = TestEnvironment.SignIn();
        private readonly string folder = TestEnvironment.NewFolder("agentselection");
        private readonly Monitor monitor = new Monitor();
        private readonly AgentProxy proxy;
        private readonly NorvolorClient sdk;
        private readonly IdentityContract identity;

        public AgentTests()
        {
            var ignored = TestEnvironment.AgentDataFolder;
            proxy = new AgentProxy(monitor);
            sdk = new NorvolorClient(Urls.SdkUrl, true);
            identity = sdk.Channel.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = account.Login, Password = account.Password } }).Identity;
            sdk.Channel.SetOnlineBackupSettings(new SetOnlineBackupSettingsRequest
            {
                Identity = identity,
                Settings = new OnlineBackupSettingsContract { ProtectFileset = new FilesetContract { IncludedDirs = new[] { new FilesetDirContract { DirectoryPath = folder } }, IncludedFiles = new FilesetFileContract[0], Excludes = new FilesetExcludeItemContract[0] } }
            });
        }

        public void Dispose()
        {
            proxy.Disconnect();
            sdk.Disconnect();
        }

        [Fact]
        public void AMonitorFollowsABackupRequestUntilItsEnd()
        {
            var file = TestEnvironment.WriteFile(folder, "agent.txt", "through the agent");
            proxy.Connect();

            proxy.NewBackupRequest(NewRequest());
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(60)));

            Assert.Equal(File.ReadAllBytes(file), TestEnvironment.StoredContent(account, file));
            Assert.Contains("StatusChanged Running", monitor.Calls);
            Assert.Contains("SetBackupSummary", monitor.Calls);
            Assert.Contains(monitor.Calls, c => c.StartsWith("NotifyBackupStateChanged"));
            Assert.True(WaitFor(() => proxy.IsIdle()));
        }

        private Request NewRequest()
        {
            return new Request { Credo = new Credentials { Login = account.Login, Password = account.Password }, Type = BackupType.FileAndFolder | BackupType.Manual };
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class Monitor : IAgentMonitor
        {
            public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();

            public void StatusChanged(AgentStatus status) => Calls.Enqueue("StatusChanged " + status);

            public void BackupSessionRunning(BackupType type, string login) => Calls.Enqueue("BackupSessionRunning");

            public void BackupSessionStarted(BackupType type, string login) => Calls.Enqueue("BackupSessionStarted");

            public void BackupSessionCompleted(BackupType type, string login, string errorMessage)
            {
                Calls.Enqueue("BackupSessionCompleted " + errorMessage);
                Completed.Set();
            }

            public void SetBackupSummary(BackupSummary summary) => Calls.Enqueue("SetBackupSummary");

            public void Notify(MessageType type, string message) => Calls.Enqueue("Notify " + type + " " + message);

            public void NotifyInstantSpeedChanged(long bytesPerSecond) => Calls.Enqueue("NotifyInstantSpeedChanged");

            public void NotifyBackupStateChanged(BackupStateCounters counters) => Calls.Enqueue("NotifyBackupStateChanged " + counters.UploadedFilesCount);

            public void BytesUploaded(long bytes) => Calls.Enqueue("BytesUploaded");

            public void Ping(BackupStateCounters counters) => Calls.Enqueue("Ping");

            public void SetBytesToProcess(long bytes) => Calls.Enqueue("SetBytesToProcess");
        }
    }
}

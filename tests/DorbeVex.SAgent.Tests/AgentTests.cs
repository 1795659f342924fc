/*
 * Drives the running agent from outside, both over WCF through AgentProxy and through the SDK
 * client. Each test signs an account in, makes a folder, and sets the SDK's online backup fileset
 * to that folder alone. It then sends requests through the proxy, whose callbacks a recording
 * Monitor turns into strings. Assertions read those strings, the proxy's status, stored content,
 * the agent's cache folder and its log. Slow makes a backup last long enough to be paused, resumed
 * or cancelled. WaitFor polls a condition instead of sleeping for a fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.UserAccount;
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
        private readonly Account account = TestEnvironment.SignIn(new UserAccountInfo { CacheLevel = (int)CacheLevel.Full });
        private readonly string folder = TestEnvironment.NewFolder("agentselection");
        private readonly Monitor monitor = new Monitor();
        private readonly AgentProxy proxy;
        private readonly NorvolorClient sdk;
        private readonly IdentityContract identity;

        public AgentTests()
        {
            // Read before the proxy and SDK client are made; the value itself is discarded.
            var ignored = TestEnvironment.AgentDataFolder;
            proxy = new AgentProxy(monitor);
            sdk = new NorvolorClient(Urls.SdkUrl, true);
            // The identity from this sign-in is passed to every later SDK channel call in the
            // tests.
            identity = sdk.Channel.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = account.Login, Password = account.Password } }).Identity;
            // Empty file and exclude arrays leave the folder as the only thing in the fileset the
            // SDK backs up.
            sdk.Channel.SetOnlineBackupSettings(new SetOnlineBackupSettingsRequest
            {
                Identity = identity,
                Settings = new OnlineBackupSettingsContract
                {
                    ProtectFileset = new FilesetContract
                    {
                        IncludedDirs = new[] { new FilesetDirContract { DirectoryPath = folder } },
                        IncludedFiles = new FilesetFileContract[0],
                        Excludes = new FilesetExcludeItemContract[0]
                    }
                }
            });
        }

        public void Dispose()
        {
            // Tests such as the shutdown test never connect this proxy, so Disconnect runs only
            // when a connection exists.
            if (proxy.IsConnected())
                proxy.Disconnect();
            sdk.Disconnect();
        }

        [Fact]
        public void AMonitorFollowsABackupRequestUntilItsEndAndNoLongerOnceDisconnected()
        {
            TestEnvironment.WriteFile(folder, "agent.txt", "through the agent");
            // Connect is called twice, and the single "StatusChanged Running" expected below means
            // a repeated Connect must not register the monitor twice.
            proxy.Connect();
            proxy.Connect();

            proxy.NewBackupRequest(NewRequest());
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(60)));
            Assert.Single(monitor.Calls, c => c == "StatusChanged Running");
            Assert.Contains("BackupSessionStarted", monitor.Calls);
            Assert.Contains("SetBackupSummary", monitor.Calls);
            // The 1 is UploadedFilesCount, matching the one file written above.
            Assert.Contains("NotifyBackupStateChanged 1", monitor.Calls);

            proxy.Disconnect();
            // The count is taken only once the agent is idle, so no late callback from the first
            // backup is counted.
            Assert.True(WaitFor(() => proxy.IsIdle()));
            var calls = monitor.Calls.Count;
            // A second proxy with its own monitor runs a backup; the first monitor's count must
            // not change, which shows a disconnected monitor gets no more callbacks.
            var otherMonitor = new Monitor();
            var other = new AgentProxy(otherMonitor);
            other.Connect();
            other.NewBackupRequest(NewRequest());
            Assert.True(otherMonitor.Completed.Wait(TimeSpan.FromSeconds(60)));
            other.Disconnect();
            Assert.Equal(calls, monitor.Calls.Count);
        }

        [Fact]
        public void WithNoAgentListeningTheProxyAnswersWithoutAChannel()
        {
            var address = Urls.UploadAgentUrl;
            // Points the proxy at a free port where nothing listens; the finally block restores
            // the address so later tests reach the agent.
            Urls.UploadAgentUrl = "net.tcp://127.0.0.1:" + TestEnvironment.FreePort() + "/SAgent/Agent";
            try
            {
                var stopped = new AgentProxy(new Monitor());
                // With no channel, the proxy returns null and false rather than throwing.
                Assert.Null(stopped.GetFailedFiles());
                Assert.False(stopped.ProcessHasWritePermission(new ProcessHasWritePermissionRequest { ProcessId = 1, DirectoryPath = folder }));
            }
            finally
            {
                Urls.UploadAgentUrl = address;
            }
        }

        [Fact]
        public void ABackupRequestUploadsTheSelectionAndListsTheFilesThatFailed()
        {
            var file = TestEnvironment.WriteFile(folder, "uploaded.txt", "uploaded");
            var unreadable = Path.Combine(folder, "unreadable.txt");
            // A symbolic link to a missing target is listed in the folder but cannot be read, so
            // it must show up among the failed files.
            Process.Start("ln", "-s /nonexistent/target " + unreadable).WaitForExit();
            proxy.Connect();

            proxy.NewBackupRequest(NewRequest());
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(60)));

            Assert.True(WaitFor(() => proxy.IsIdle()));
            Assert.Equal(AgentStatus.None, proxy.GetStatus());
            Assert.Equal(File.ReadAllBytes(file), TestEnvironment.StoredContent(account, file));
            // GetFailedFiles returns groups whose Item2 holds the failed paths, so all groups are
            // flattened before the search.
            Assert.Contains(unreadable, proxy.GetFailedFiles().SelectMany(g => g.Item2));
        }

        [Fact]
        public void AServerBackupTheAccountHasNotTurnedOnIsRefused()
        {
            proxy.Connect();

            // The account was signed in without Exchange backup turned on, so the session ends
            // with the refusal message.
            proxy.NewBackupRequest(NewRequest(BackupType.Exchange | BackupType.Manual));
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(60)));

            Assert.Contains("BackupSessionCompleted " + Common.Resources.Agent_CantBackupDueToAccountEnabledFeatures, monitor.Calls);
        }

        [Fact]
        public void ARunningBackupPausesResumesAndCancelsAndARequestWaitsForIt()
        {
            // At 64 KB/s the 1 MB file needs about 16 s (1024 / 64), which keeps the backup
            // Running while the steps below happen.
            Slow("slow.bin", 1);
            proxy.Connect();

            proxy.NewBackupRequest(NewRequest());
            Assert.True(WaitFor(() => proxy.GetStatus() == AgentStatus.Running));
            // Sent while the first backup runs; the wait for two BackupSessionCompleted calls, up
            // to 60 s, shows this request waited and then ran.
            proxy.NewBackupRequest(NewRequest(BackupType.FileAndFolder | BackupType.Scheduled));
            proxy.PauseBackup();
            // Pause and resume are checked at once, without WaitFor, so the status must change
            // before each call returns.
            Assert.Equal(AgentStatus.Suspended, proxy.GetStatus());
            proxy.ResumeBackup();
            Assert.Equal(AgentStatus.Running, proxy.GetStatus());
            Assert.True(WaitFor(() => monitor.Calls.Count(c => c.StartsWith("BackupSessionCompleted")) == 2, 600));

            // Seed 2 gives content that differs from slow.bin, so this run has a new file to
            // upload and is still Running when cancelled.
            Slow("slow2.bin", 2);
            proxy.NewBackupRequest(NewRequest());
            Assert.True(WaitFor(() => proxy.GetStatus() == AgentStatus.Running));
            proxy.CancelBackup();
            Assert.True(WaitFor(() => proxy.IsIdle(), 300));
            Assert.Contains("StatusChanged Cancelling", monitor.Calls);
        }

        [Fact]
        public void CacheCleanupWritePermissionAndThrottlingReload()
        {
            var file = TestEnvironment.WriteFile(folder, "cached.txt", "kept in the cache");
            proxy.Connect();
            proxy.NewBackupRequest(NewRequest());
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(60)));
            // The agent keeps cached copies under its data folder in a Cache folder named after
            // the login.
            var cache = Path.Combine(TestEnvironment.AgentDataFolder, "Cache", account.Login);
            Assert.NotEmpty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));

            File.Delete(file);
            // The source file is gone, so cleanup must remove its cached copy.
            proxy.CleanupCache(new CleanupCacheRequest { Credo = NewRequest().Credo });
            Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));

            var processId = Process.GetCurrentProcess().Id;
            Assert.True(proxy.ProcessHasWritePermission(new ProcessHasWritePermissionRequest { ProcessId = processId, DirectoryPath = folder }));
            // A folder that does not exist reports no write permission.
            Assert.False(proxy.ProcessHasWritePermission(new ProcessHasWritePermissionRequest { ProcessId = processId, DirectoryPath = Path.Combine(folder, "missing") }));

            Slow("slow.bin");
            // Completed is still set from the first backup; without Reset the wait below would
            // pass at once.
            monitor.Completed.Reset();
            proxy.NewBackupRequest(NewRequest());
            Assert.True(WaitFor(() => proxy.GetStatus() == AgentStatus.Running));
            TestEnvironment.ChangeAgentUserSettings(account.Login, s => s.SpeedThrottlingEnabled = false);
            proxy.ReloadThrottlingSettings();
            // The 15 s limit is below the roughly 16 s the throttled 1 MB upload needs, so the
            // backup ends in time only if the reload turned throttling off.
            Assert.True(monitor.Completed.Wait(TimeSpan.FromSeconds(15)));
        }

        [Fact]
        public void AnSdkBackupReportsItsProgressAndCompletionAndObeysTheSdk()
        {
            Slow("slow.bin");
            var progress = new ManualResetEventSlim();
            var completed = new ManualResetEventSlim();
            sdk.Progress += e => progress.Set();
            sdk.Completed += e => completed.Set();
            // Subscribing the callback is what lets the Progress and Completed handlers above
            // fire.
            sdk.Channel.SubscribeCallback(new SubscribeCallbackRequest { Identity = identity });

            sdk.Channel.RunOnlineBackupJob(new RunOnlineBackupJobRequest { Identity = identity });
            Assert.True(progress.Wait(TimeSpan.FromSeconds(60)));
            sdk.Channel.PauseOnlineBackup(new PauseOnlineBackupRequest { Identity = identity });
            // The proxy is never connected in this test, yet GetStatus still reports the state set
            // through the SDK.
            Assert.Equal(AgentStatus.Suspended, proxy.GetStatus());
            sdk.Channel.ResumeOnlineBackup(new ResumeOnlineBackupRequest { Identity = identity });
            Assert.Equal(AgentStatus.Running, proxy.GetStatus());
            sdk.Channel.CancelOnlineBackup(new CancelOnlineBackupRequest { Identity = identity });

            Assert.True(completed.Wait(TimeSpan.FromSeconds(60)));
            Assert.True(WaitFor(() => proxy.IsIdle(), 300));
        }

        [Fact]
        public void ShutdownCancelsARunningBackupAndThePolicyPollAppliesTheAccountsPolicy()
        {
            Slow("slow.bin");
            // The backup request is sent without connecting a monitor first.
            proxy.NewBackupRequest(NewRequest());
            Assert.True(WaitFor(() => proxy.GetStatus() == AgentStatus.Running));

            var data = TestEnvironment.AgentDataFolder;
            TestEnvironment.StopAgent();
            var log = File.ReadAllText(Path.Combine(data, "Logs", "SAgent.log"));
            // Only the log after the last stop is searched, so messages from earlier runs in the
            // same log do not count.
            var stopping = log.LastIndexOf("The agent is stopping.", StringComparison.Ordinal);
            Assert.Contains("The current operation will be cancelled", log.Substring(stopping));
            Assert.Contains("Backup cancelled.", log.Substring(stopping));
            // The ended session is not disposed once more when the agent stops.
            Assert.Equal(log.IndexOf("Backup cancelled.", stopping, StringComparison.Ordinal), log.LastIndexOf("Backup cancelled.", StringComparison.Ordinal));

            // The policy schedules the folder at 23:00 today; after the restart, the agent's
            // policy poll must write a scheduled task for the login, checked for up to 30 s.
            TestEnvironment.Server.Accounts.Find(account.Login).Policy = new AccountBackupPolicyInfo { Folders = new List<string> { folder }, ScheduleStartTime = DateTime.Today.AddHours(23) };
            TestEnvironment.StartAgent();
            var tasks = Path.Combine(data, "ScheduledTasks.xml");
            Assert.True(WaitFor(() => File.Exists(tasks) && File.ReadAllText(tasks).Contains(account.Login), 300));
        }

        /// <summary>
        /// The same seed always gives the same 1 MB of bytes, so a file written twice with one seed
        /// is unchanged the second time. Throttling is set to 64 KB/s in the account's agent
        /// settings.
        /// </summary>
        private void Slow(string name, int seed = 1)
        {
            var bytes = new byte[1024 * 1024];
            new Random(seed).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            TestEnvironment.ChangeAgentUserSettings(account.Login, s =>
            {
                s.SpeedThrottlingEnabled = true;
                s.SpeedThrottlingKbPerSecond = 64;
            });
        }

        /// <summary>
        /// Defaults to a manual file and folder backup for the test account.
        /// </summary>
        private Request NewRequest(BackupType type = BackupType.FileAndFolder | BackupType.Manual)
        {
            return new Request { Credo = new Credentials { Login = account.Login, Password = account.Password }, Type = type };
        }

        /// <summary>
        /// Checks the condition up to tenthsOfSeconds times, sleeping 100 ms after each false
        /// result, then returns one last check; the default 100 waits about 10 s, and 0 checks just
        /// once.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int tenthsOfSeconds = 100)
        {
            for (var i = 0; i < tenthsOfSeconds && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Multiple concurrency with no synchronization context lets WCF deliver callbacks on its
        /// own threads, possibly at once, which is why the calls go into a ConcurrentQueue.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class Monitor : IAgentMonitor
        {
            public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
            /// <summary>
            /// Set on every BackupSessionCompleted and left set until a test resets it.
            /// </summary>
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

            /// <summary>
            /// Only the uploaded file count is recorded, so tests can check how many files a
            /// session uploaded.
            /// </summary>
            public void NotifyBackupStateChanged(BackupStateCounters counters) => Calls.Enqueue("NotifyBackupStateChanged " + counters.UploadedFilesCount);

            public void BytesUploaded(long bytes) => Calls.Enqueue("BytesUploaded");

            public void Ping(BackupStateCounters counters) => Calls.Enqueue("Ping");

            public void SetBytesToProcess(long bytes) => Calls.Enqueue("SetBytesToProcess");
        }
    }
}

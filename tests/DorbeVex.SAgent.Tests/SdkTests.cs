using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core;
using SOS.Contracts.Infiniscale.UserAccount;
using SOS.SDK;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using SOS.SDK.Contracts.Faults;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// The SDK service's jobs through a client of the SDK service the agent program hosts.
    /// </summary>
    public sealed class SdkTests : IDisposable
    {
        private readonly Account account = TestEnvironment.SignIn(new UserAccountInfo { Email = "owner@example.org", AccountSize = 5L << 30, CacheLevel = (int)CacheLevel.Bounded });
        private readonly Dictionary<string, JobSessionContract> completed = new Dictionary<string, JobSessionContract>();
        private readonly ConcurrentQueue<string> started = new ConcurrentQueue<string>();
        private readonly NorvolorClient client;
        private readonly IdentityContract identity;

        public SdkTests()
        {
            var ignored = TestEnvironment.AgentDataFolder;
            client = new NorvolorClient(Urls.SdkUrl, true);
            client.Started += session => started.Enqueue(session.JobId);
            client.Completed += session =>
            {
                lock (completed)
                {
                    completed[session.JobId] = session;
                    Monitor.PulseAll(completed);
                }
            };
            identity = SignIn(account.Login);
            Sdk.SubscribeCallback(new SubscribeCallbackRequest { Identity = identity });
        }

        private INorvolorSdk Sdk => client.Channel;

        public void Dispose()
        {
            client.Disconnect();
        }

        [Fact]
        public void SignInGivesATokenThatSignOutEnds()
        {
            // A duplex client under Mono drops the faults it is sent, so this one is a plain channel.
            var channel = new ChannelFactory<INorvolorSdk>(AgentBinding.CreateBinding(), new EndpointAddress(Urls.SdkUrl)).CreateChannel();
            try
            {
                var signedIn = channel.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = account.Login, Password = "secret" } }).Identity;
                Assert.Throws<FaultException<InvalidUsernameOrPassword>>(() => channel.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = account.Login, Password = "wrong" } }));
                Assert.Equal(account.Login, channel.GetAccountInfo(new GetAccountInfoRequest { Identity = signedIn }).AccountInfo.Login);

                channel.SignOut(new SignOutRequest { Identity = signedIn });

                Assert.Throws<FaultException<NotSignedIn>>(() => channel.GetAccountInfo(new GetAccountInfoRequest { Identity = signedIn }));
                Assert.Throws<FaultException<NotSignedIn>>(() => channel.CancelJob(new CancelJobRequest { Identity = signedIn, JobId = Guid.NewGuid().ToString() }));
            }
            finally
            {
                ((ICommunicationObject)channel).Abort();
            }
        }

        [Fact]
        public void AccountInfoAndUserSettingsAreTheAccounts()
        {
            var settingsFile = Path.Combine(TestEnvironment.AgentDataFolder, "Users", account.Login + ".settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            using (var stream = File.Create(settingsFile))
                new XmlSerializer(typeof(UserSettings)).Serialize(stream, new UserSettings { Login = account.Login, ExcludedExtensions = new[] { "tmp" }, MaxFileSizeMb = 50, SpeedThrottlingKbPerSecond = 64 });
            var signedIn = SignIn(account.Login);

            var info = Sdk.GetAccountInfo(new GetAccountInfoRequest { Identity = signedIn }).AccountInfo;
            var settings = Sdk.GetUserSettings(new GetUserSettingsRequest { Identity = signedIn }).UserSettings;

            Assert.Equal(new object[] { account.Login, "owner@example.org", 5L << 30, CacheLevelContract.Bounded }, new object[] { info.Login, info.Email, info.AccountSize, info.CacheLevel });
            Assert.Equal(Path.Combine(TestEnvironment.AgentDataFolder, "Cache", account.Login), settings.FolderCache);
            Assert.Equal(new[] { "tmp" }, settings.ExclusionFilesSettings.ExcludedExtensions);
            Assert.Equal(50, settings.OnlineBackupFilter.MaxFileSizeMb);
            Assert.Equal(64, settings.ThrottlingSettings.SpeedThrottlingKbPerSecond);
        }

        [Fact]
        public void SubscribedClientHearsOfItsJobsUntilItUnsubscribes()
        {
            var volume = TestEnvironment.NewFolder("volume");
            var heard = Scan(volume);
            WaitCompleted(heard.JobId);
            // Completions go to each subscribed sign-in of the account, starts only to the job's own.
            Sdk.SubscribeCallback(new SubscribeCallbackRequest { Identity = SignIn(account.Login) });
            Sdk.UnsubscribeCallback(new UnsubscribeCallbackRequest { Identity = identity });

            var unheard = Scan(volume);
            WaitCompleted(unheard.JobId);

            Assert.Contains(heard.JobId, started);
            Assert.DoesNotContain(unheard.JobId, started);
        }

        [Fact]
        public void OnlineBackupSettingsComeBackAsSetUntilRemoved()
        {
            var folder = TestEnvironment.NewFolder("selection");
            var file = Path.Combine(folder, "report.doc");
            SelectForBackup(new[] { folder }, new[] { file }, new[] { Path.Combine(folder, "tmp") }, new NetShareContract { RemoteName = @"\\files\team", Credentials = new CredentialsContract { Login = "bob", Password = "pw" } });

            var settings = GetSelection();

            Assert.Equal(new[] { folder }, settings.ProtectFileset.IncludedDirs.Select(d => d.DirectoryPath));
            Assert.Equal(new[] { file }, settings.ProtectFileset.IncludedFiles.Select(f => f.FilePath));
            Assert.Equal(new[] { Path.Combine(folder, "tmp") }, settings.ProtectFileset.Excludes.Select(e => e.ExcludePath));
            Assert.Equal(new[] { @"\\files\team bob pw" }, settings.NetShares.Select(s => s.RemoteName + " " + s.Credentials.Login + " " + s.Credentials.Password));
            Sdk.RemoveOnlineBackupSettings(new RemoveOnlineBackupSettingsRequest { Identity = identity });
            var fileset = GetSelection().ProtectFileset;
            Assert.Empty(fileset.IncludedDirs.Concat<object>(fileset.IncludedFiles).Concat(fileset.Excludes));
        }

        [Fact]
        public void EachScheduleMakesItsTasksAndANullTimeDeletesThem()
        {
            var time = new TaskTimeContract { Frequency = TaskFrequencyContract.Daily, StartTime = DateTime.Today.AddDays(1).AddHours(3) };
            var logon = new BackupScheduleLogonInfoContract { PrincipalName = "SYSTEM" };

            Sdk.SetOnlineBackupSchedule(new SetOnlineBackupScheduleRequest { Identity = identity, TaskTime = time, BackupScheduleLogonInfo = logon });
            Sdk.SetImageStreamBackupSchedule(new SetImageStreamBackupScheduleRequest { Identity = identity, TaskTime = time, BackupScheduleLogonInfo = logon, FolderId = 7 });
            Sdk.SetExchangeBackupSchedule(new SetExchangeBackupScheduleRequest { Identity = identity, FullTaskTime = time, IncrementalTaskTime = time, BackupScheduleLogonInfo = logon });
            Sdk.SetMSSqlBackupSchedule(new SetMSSqlBackupScheduleRequest { Identity = identity, FullTaskTime = time, IncrementalTaskTime = time, BackupScheduleLogonInfo = logon });
            Sdk.SetBaremetalBackupSchedule(new SetBaremetalBackupScheduleRequest { Identity = identity, FullTaskTime = time, IncrementalTaskTime = time, BackupScheduleLogonInfo = logon });
            Assert.Equal(8, ScheduledTasks().Length);

            Sdk.SetOnlineBackupSchedule(new SetOnlineBackupScheduleRequest { Identity = identity });
            Sdk.SetImageStreamBackupSchedule(new SetImageStreamBackupScheduleRequest { Identity = identity });
            Sdk.SetExchangeBackupSchedule(new SetExchangeBackupScheduleRequest { Identity = identity });
            Sdk.SetMSSqlBackupSchedule(new SetMSSqlBackupScheduleRequest { Identity = identity });
            Sdk.SetBaremetalBackupSchedule(new SetBaremetalBackupScheduleRequest { Identity = identity });
            Assert.Empty(ScheduledTasks());
        }

        [Fact]
        public void RecoveryRestoresWhatABackupUploadedByteForByte()
        {
            var folder = TestEnvironment.NewFolder("source");
            var files = new[] { Write(folder, "notes.txt", 300 * 1024), Write(Path.Combine(folder, "sub"), "photo.jpg", 70 * 1024) };
            SelectForBackup(new[] { folder }, new string[0], new string[0]);
            // The backup signs in with the password, which ends the server token of the session's sign-in.
            WaitCompleted(Sdk.RunOnlineBackupJob(new RunOnlineBackupJobRequest { Identity = identity }).JobId);

            var refreshed = (RefreshRecoveryInfoJobSessionContract)WaitCompleted(Sdk.RunRefreshRecoveryInfoJob(new RunRefreshRecoveryInfoJobRequest { Identity = identity }).JobId);
            var listed = Sdk.GetRecoveryItems(new GetRecoveryItemsRequest { Identity = identity, Path = folder }).Items;
            var destination = TestEnvironment.NewFolder("restored");
            var items = Sdk.GetRecoveryItems(new GetRecoveryItemsRequest { Identity = identity, Path = Path.GetDirectoryName(folder), Filter = Path.GetFileName(folder) }).Items;
            SignIn(account.Login);
            var restored = WaitCompleted(Sdk.RunRecoveryJob(new RunRecoveryJobRequest { Identity = identity, Items = items, RestoreDestination = destination }).JobId);

            Assert.Equal(2, refreshed.RefreshedCount);
            Assert.Equal(new[] { "sub/", "notes.txt" }, listed.Select(i => i.Name + (i.IsFolder ? "/" : string.Empty)));
            Assert.Equal(SessionStateContract.Success, restored.State);
            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(destination, Path.GetFileName(folder), file.Substring(folder.Length + 1))));
        }

        [Fact]
        public void ASessionSignedInByServerTokenAsksForANewOneWhenItsTokenIsReplaced()
        {
            var byToken = Sdk.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = account.Login, ServerAuthToken = SignInByPassword(account.Login).ServerAuthToken } }).Identity;
            var fresh = SignInByPassword(account.Login).ServerAuthToken;
            var asked = new ManualResetEventSlim();
            client.TokenExpired += expired => Task.Run(() =>
            {
                asked.Set();
                Sdk.UpdateServerAuthToken(new UpdateServerAuthTokenRequest { AccountLogin = expired.AccountLogin, NewServerAuthToken = fresh });
            });

            var refreshed = WaitCompleted(Sdk.RunRefreshRecoveryInfoJob(new RunRefreshRecoveryInfoJobRequest { Identity = byToken }).JobId);

            Assert.True(asked.IsSet);
            Assert.Equal(SessionStateContract.Success, refreshed.State);
        }

        [Fact]
        public void ScanReportsTheIncludedFoldersAfterAQueuedJobIsCanceled()
        {
            var volume = TestEnvironment.NewFolder("volume");
            foreach (var file in new[] { "docs/a.txt", "docs/b.txt", "docs/old/c.txt", "music/d.mp3" })
                TestEnvironment.WriteFile(volume, file, file);
            var other = SignIn(TestEnvironment.SignIn().Login);
            Sdk.SubscribeCallback(new SubscribeCallbackRequest { Identity = other });
            // A scan of a large folder keeps the jobs queued after it waiting.
            var running = Scan("/usr");
            var queued = Scan(volume);
            var scan = Scan(volume, Path.Combine(volume, "docs"));
            var theirs = Sdk.ScanNtfsVolume(new ScanNtfsVolumeJobRequest { Identity = other, VolumeName = volume });

            var listed = Sdk.GetJobSessions(new GetJobSessionsRequest { Identity = identity }).JobSessions.Select(j => j.JobId).ToList();
            // A job of another account is not this sign-in's to cancel.
            Sdk.CancelJob(new CancelJobRequest { Identity = identity, JobId = theirs.JobId });
            Sdk.CancelJob(new CancelJobRequest { Identity = identity, JobId = queued.JobId });
            Sdk.CancelJob(new CancelJobRequest { Identity = identity, JobId = running.JobId });

            Assert.Contains(queued.JobId, listed);
            Assert.Contains(scan.JobId, listed);
            Assert.DoesNotContain(theirs.JobId, listed);
            var canceled = (ScanNtfsVolumeJobSessionContract)WaitCompleted(queued.JobId);
            Assert.Equal(SessionStateContract.Canceled, canceled.State);
            Assert.Null(canceled.Folders);
            Assert.Equal(SessionStateContract.Success, WaitCompleted(theirs.JobId).State);
            Assert.Equal(new[] { "docs: a.txt b.txt", "old: c.txt" },
                ((ScanNtfsVolumeJobSessionContract)WaitCompleted(scan.JobId)).Folders.Select(f => Path.GetFileName(f.FolderPath) + ": " + string.Join(" ", f.FileNames)));
        }

        private IdentityContract SignIn(string login)
        {
            return SignInByPassword(login).Identity;
        }

        private SignInResponse SignInByPassword(string login)
        {
            return Sdk.SignIn(new SignInRequest { Credentials = new CredentialsContract { Login = login, Password = "secret" } });
        }

        private ScanNtfsVolumeJobSessionContract Scan(string volume, params string[] inclusions)
        {
            return Sdk.ScanNtfsVolume(new ScanNtfsVolumeJobRequest { Identity = identity, VolumeName = volume, Inclusions = inclusions });
        }

        private void SelectForBackup(string[] dirs, string[] files, string[] excludes, params NetShareContract[] shares)
        {
            Sdk.SetOnlineBackupSettings(new SetOnlineBackupSettingsRequest
            {
                Identity = identity,
                Settings = new OnlineBackupSettingsContract
                {
                    NetShares = shares,
                    ProtectFileset = new FilesetContract
                    {
                        IncludedDirs = dirs.Select(d => new FilesetDirContract { DirectoryPath = d }).ToArray(),
                        IncludedFiles = files.Select(f => new FilesetFileContract { FilePath = f }).ToArray(),
                        Excludes = excludes.Select(e => new FilesetExcludeItemContract { ExcludePath = e }).ToArray()
                    }
                }
            });
        }

        private OnlineBackupSettingsContract GetSelection()
        {
            return Sdk.GetOnlineBackupSettings(new GetOnlineBackupSettingsRequest { Identity = identity }).Settings;
        }

        /// <summary>
        /// The names of the account's tasks in the agent's Task Scheduler stand-in.
        /// </summary>
        private string[] ScheduledTasks()
        {
            return XDocument.Load(Path.Combine(TestEnvironment.AgentDataFolder, "ScheduledTasks.xml")).Descendants()
                .Where(e => e.Name.LocalName == "Name" && e.Value.Contains(account.Login)).Select(e => e.Value).ToArray();
        }

        private JobSessionContract WaitCompleted(string jobId)
        {
            lock (completed)
            {
                while (!completed.ContainsKey(jobId))
                    Assert.True(Monitor.Wait(completed, TimeSpan.FromSeconds(60)), "The job did not complete in time.");
                return completed[jobId];
            }
        }

        private static string Write(string folder, string name, int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return Path.Combine(folder, name);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Jobs;
using DorbeVex.SAgent.SDK;
using SOS.Client.Core.EventBus;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs;
using SOS.SDK.Contracts.DataContracts.Requests;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// The SDK's jobs as the program runs them: signed in through SdkAuthProvider, queued on a
    /// JobRunner with the JobFactory, reported through the CallbackManager to a client's callback.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        private readonly Account account;
        private readonly SdkAuthProvider auth = new SdkAuthProvider(new AuthService());
        private readonly CallbackRecorder client = new CallbackRecorder();
        private readonly CallbackManager callbacks;
        private readonly JobRunner runner;
        private readonly IdentityContract identity;

        public JobTests()
        {
            callbacks = new CallbackManager(auth);
            runner = new JobRunner(callbacks, new JobFactory(new EventBus()), auth);
            runner.Start();
            identity = SignIn(TestEnvironment.SignIn());
            account = auth.GetAccount(identity);
        }

        public void Dispose()
        {
            client.Gate.Set();
            runner.Stop();
        }

        [Fact]
        public void RecoveryJobRestoresUploadedFilesByteForByte()
        {
            var folder = TestEnvironment.NewFolder("source");
            var files = new[] { Write(folder, "notes.txt", 300 * 1024), Write(Path.Combine(folder, "sub"), "photo.jpg", 1500 * 1024) };
            Assert.True(TransferTests.Protect(account, files));
            Run(new RunRefreshRecoveryInfoJobRequest { Identity = identity });
            var items = new RecoveryItemsReader().GetRecoveryItems(account, Path.GetDirectoryName(folder), Path.GetFileName(folder));
            var destination = TestEnvironment.NewFolder("restored");

            var session = (RecoveryJobSessionContract)Run(new RunRecoveryJobRequest { Identity = identity, Items = items, RestoreDestination = destination });

            Assert.Equal(SessionStateContract.Success, session.State);
            Assert.Equal(2, session.Progress.Completed.Count);
            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(destination, Path.GetFileName(folder), file.Substring(folder.Length + 1))));
        }

        [Fact]
        public void RecoveryWithErrorResolutionLeavesAnExistingFileAndEndsInError()
        {
            var folder = TestEnvironment.NewFolder("source");
            var file = Write(folder, "kept.txt", 1024);
            Assert.True(TransferTests.Protect(account, new[] { file }));
            Run(new RunRefreshRecoveryInfoJobRequest { Identity = identity });
            var destination = TestEnvironment.NewFolder("restored");
            File.WriteAllText(Path.Combine(destination, "kept.txt"), "mine");

            var session = Run(new RunRecoveryJobRequest
            {
                Identity = identity, RestoreDestination = destination, ConflictResolution = ConflictResolutionContract.Error,
                Items = new[] { new RecoveryItemContract { Path = file } }
            });

            Assert.Equal(SessionStateContract.Error, session.State);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(destination, "kept.txt")));
            Assert.Contains(client.Events, e => e.MessageType == MessageTypeContract.Error && e.Message.StartsWith(file + ": "));
        }

        [Fact]
        public void RefreshRecoveryInfoJobReportsItsCount()
        {
            var folder = TestEnvironment.NewFolder("source");
            Assert.True(TransferTests.Protect(account, new[] { Write(folder, "a.txt", 10), Write(folder, "b.txt", 20), Write(folder, "c.txt", 30) }));

            var session = (RefreshRecoveryInfoJobSessionContract)Run(new RunRefreshRecoveryInfoJobRequest { Identity = identity });

            Assert.Equal(SessionStateContract.Success, session.State);
            Assert.Equal(3, session.RefreshedCount);
        }

        [Fact]
        public void ScanNtfsVolumeJobReportsTheFoldersUnderTheInclusions()
        {
            var volume = TestEnvironment.NewFolder("volume");
            Write(Path.Combine(volume, "docs"), "a.txt", 1);
            Write(Path.Combine(volume, "docs"), "b.txt", 1);
            Write(Path.Combine(volume, "docs", "old"), "c.txt", 1);
            Directory.CreateDirectory(Path.Combine(volume, "docs", "empty"));
            Write(Path.Combine(volume, "music"), "d.mp3", 1);

            var session = (ScanNtfsVolumeJobSessionContract)Run(new ScanNtfsVolumeJobRequest
            {
                Identity = identity, VolumeName = volume, Inclusions = new[] { Path.Combine(volume, "docs") }
            });

            Assert.Equal(SessionStateContract.Success, session.State);
            Assert.Equal(new[] { "docs: a.txt b.txt", "old: c.txt" },
                session.Folders.Select(f => Path.GetFileName(f.FolderPath) + ": " + string.Join(" ", f.FileNames)));
        }

        [Fact]
        public void CancelJobCancelsAQueuedJob()
        {
            var volume = TestEnvironment.NewFolder("volume");
            Write(volume, "a.txt", 1);
            var running = HoldRunning();
            var queued = runner.QueueJob(new ScanNtfsVolumeJobRequest { Identity = identity, VolumeName = volume, Inclusions = new[] { volume } });

            runner.CancelJob(queued.JobId);
            client.Gate.Set();

            Assert.Equal(SessionStateContract.Canceled, client.WaitCompleted(queued.JobId).State);
            Assert.Null(((ScanNtfsVolumeJobSessionContract)client.WaitCompleted(queued.JobId)).Folders);
            Assert.Equal(SessionStateContract.Success, client.WaitCompleted(running.JobId).State);
        }

        [Fact]
        public void GetJobsListsTheAccountsQueuedJobs()
        {
            var otherIdentity = SignIn(TestEnvironment.SignIn());
            var other = auth.GetAccount(otherIdentity);
            HoldRunning();
            var mine = runner.QueueJob(new ScanNtfsVolumeJobRequest { Identity = identity, VolumeName = TestEnvironment.NewFolder("volume") });
            var theirs = runner.QueueJob(new RunRefreshRecoveryInfoJobRequest { Identity = otherIdentity });

            var listed = runner.GetJobs(account);

            Assert.Equal(new[] { mine.JobId }, listed.Select(j => j.JobId));
            Assert.Equal(new[] { theirs.JobId }, runner.GetJobs(other).Select(j => j.JobId));
            client.Gate.Set();
            client.WaitCompleted(theirs.JobId);
        }

        private IdentityContract SignIn(Account signedIn)
        {
            var signedInIdentity = auth.SignIn(new CredentialsContract { Login = signedIn.Login, Password = signedIn.Password }).Identity;
            callbacks.AddCallback(new CallbackHolder { Callback = client, Login = signedIn.Login, Token = signedInIdentity.SdkToken });
            return signedInIdentity;
        }

        /// <summary>
        /// A job that the runner has started and that waits in its start callback until the gate
        /// opens, so jobs queued meanwhile stay queued.
        /// </summary>
        private JobSessionContract HoldRunning()
        {
            client.Gate.Reset();
            var session = runner.QueueJob(new RunRefreshRecoveryInfoJobRequest { Identity = identity });
            client.WaitStarted(session.JobId);
            return session;
        }

        private JobSessionContract Run(RunJobRequest request)
        {
            return client.WaitCompleted(runner.QueueJob(request).JobId);
        }

        private static string Write(string folder, string name, int size)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// An SDK client's callback: what it was sent, and a gate that holds a job in its start.
        /// </summary>
        private sealed class CallbackRecorder : INorvolorSdkCallback
        {
            private readonly HashSet<string> started = new HashSet<string>();
            private readonly Dictionary<string, JobSessionContract> completed = new Dictionary<string, JobSessionContract>();

            public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);

            public List<JobEventContract> Events { get; } = new List<JobEventContract>();

            public void JobStarted(JobSessionContract session)
            {
                lock (this)
                {
                    started.Add(session.JobId);
                    Monitor.PulseAll(this);
                }
                Gate.Wait();
            }

            public void JobProgress(JobSessionContract session)
            {
            }

            public void JobEvents(JobEventsContract events)
            {
                lock (this)
                    Events.AddRange(events.Events);
            }

            public void JobCompleted(JobSessionContract session)
            {
                lock (this)
                {
                    completed[session.JobId] = session;
                    Monitor.PulseAll(this);
                }
            }

            public void ServerAuthTokenExpired(ServerAuthTokenExpiredContract contract)
            {
            }

            public void WaitStarted(string jobId)
            {
                Wait(() => started.Contains(jobId));
            }

            public JobSessionContract WaitCompleted(string jobId)
            {
                Wait(() => completed.ContainsKey(jobId));
                return completed[jobId];
            }

            private void Wait(Func<bool> done)
            {
                lock (this)
                {
                    while (!done())
                        Assert.True(Monitor.Wait(this, TimeSpan.FromSeconds(60)), "The job did not get there in time.");
                }
            }
        }
    }
}

/*
 * Runs a recovery job end to end against a JobRunner. The constructor starts the runner, signs the
 * test account in through SdkAuthProvider, and registers a CallbackRecorder with the
 * CallbackManager under that login and SDK token before any job is queued, so completions have
 * somewhere to go. Run queues a request and blocks until the recorder holds the completion for
 * that job id. Dispose stops the runner; xUnit builds a new instance for each test, so every test
 * gets its own runner and sign-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Jobs;
using DorbeVex.SAgent.SDK;
using SOS.Client.Core.EventBus;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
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
        private readonly JobRunner runner;
        private readonly IdentityContract identity;

        public JobTests()
        {
            var callbacks = new CallbackManager(auth);
            runner = new JobRunner(callbacks, new JobFactory(new EventBus()), auth);
            runner.Start();
            var signedIn = TestEnvironment.SignIn();
            // The account from TestEnvironment is signed in again through the auth provider to get
            // an IdentityContract carrying the SdkToken that the callback holder and the requests
            // use.
            identity = auth.SignIn(new CredentialsContract { Login = signedIn.Login, Password = signedIn.Password }).Identity;
            callbacks.AddCallback(new CallbackHolder { Callback = client, Login = signedIn.Login, Token = identity.SdkToken });
            // The Account, rather than the identity, is what TransferTests.Protect takes to back
            // files up.
            account = auth.GetAccount(identity);
        }

        public void Dispose()
        {
            runner.Stop();
        }

        [Fact]
        public void RecoveryWithErrorResolutionLeavesAnExistingFileAndEndsInError()
        {
            var file = TestEnvironment.WriteFile(TestEnvironment.NewFolder("source"), "kept.txt", "backed up");
            // The file is backed up first, then a refresh job runs to completion, and only then
            // does the recovery run.
            Assert.True(TransferTests.Protect(account, new[] { file }));
            Run(new RunRefreshRecoveryInfoJobRequest { Identity = identity });
            var destination = TestEnvironment.NewFolder("restored");
            // A file of the same name with other content already sits at the destination, so the
            // recovery meets a conflict.
            File.WriteAllText(Path.Combine(destination, "kept.txt"), "mine");

            var session = Run(new RunRecoveryJobRequest
            {
                Identity = identity, RestoreDestination = destination, ConflictResolution = ConflictResolutionContract.Error,
                Items = new[] { new RecoveryItemContract { Path = file } }
            });

            // With ConflictResolution.Error the existing file keeps its content "mine", the
            // session ends in Error, and an Error event whose message starts with the source path
            // and ": " reaches the client.
            Assert.Equal(SessionStateContract.Error, session.State);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(destination, "kept.txt")));
            Assert.Contains(client.Events, e => e.MessageType == MessageTypeContract.Error && e.Message.StartsWith(file + ": "));
        }

        private JobSessionContract Run(RunJobRequest request)
        {
            // QueueJob returns at once with a job id; WaitCompleted then blocks until JobCompleted
            // reports that id, or fails after 60 seconds.
            return client.WaitCompleted(runner.QueueJob(request).JobId);
        }

        /// <summary>
        /// An SDK client's callback: the events and completions it was sent.
        /// </summary>
        private sealed class CallbackRecorder : INorvolorSdkCallback
        {
            /// <summary>
            /// Keyed by job id, so a wait finds a completion even if it arrived before the wait
            /// began; read and written only under the recorder's own lock.
            /// </summary>
            private readonly Dictionary<string, JobSessionContract> completed = new Dictionary<string, JobSessionContract>();

            public List<JobEventContract> Events { get; } = new List<JobEventContract>();

            public void JobStarted(JobSessionContract session)
            {
            }

            public void JobProgress(JobSessionContract session)
            {
            }

            public void JobEvents(JobEventsContract events)
            {
                // Taken under the same lock as completions and waits, since callbacks may come
                // from threads other than the test's.
                lock (this)
                    Events.AddRange(events.Events);
            }

            public void JobCompleted(JobSessionContract session)
            {
                lock (this)
                {
                    completed[session.JobId] = session;
                    // PulseAll wakes every waiter, and each one rechecks its own job id in its
                    // loop.
                    Monitor.PulseAll(this);
                }
            }

            public void ServerAuthTokenExpired(ServerAuthTokenExpiredContract contract)
            {
            }

            public JobSessionContract WaitCompleted(string jobId)
            {
                lock (this)
                {
                    // The loop covers being woken by another job's completion; Monitor.Wait
                    // returns false on timeout, which fails the assertion with the message.
                    while (!completed.ContainsKey(jobId))
                        Assert.True(Monitor.Wait(this, TimeSpan.FromSeconds(60)), "The job did not complete in time.");
                    return completed[jobId];
                }
            }
        }
    }
}

/*
 * Checks the agent's base services one at a time: the shared context and its log file, event bus
 * delivery and unsubscription, Config persistence per data folder, and BackupPlayer's pause,
 * resume and cancel. Most tests build their own bus or player. The config test swaps the static
 * ApplicationSettings.DataFolder and puts it back in a finally block, so later tests see the
 * original folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using SOS.Client.Core.EventBus;
using SOS.SharedContext.Logging;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class FoundationTests
    {
        private readonly ISAgentContext context = TestEnvironment.Context;

        [Fact]
        public void ContextIsOneAndWritesItsLog()
        {
            // Assert.Same compares references, so Initialize must hand back the existing context
            // rather than build a second one, and Context.I must be that same object.
            Assert.Same(context, SAgentContextInitializer.Initialize());
            Assert.Same(context, Context.I);

            // A fresh Guid makes the line unique, so finding it cannot match an entry from an
            // earlier run.
            var line = "line " + Guid.NewGuid();
            context.LogManager.GetLog("tests").Info("{0} with {Count} items", line, 3);

            // The cast reaches LogFilePath, and the file is read right after Info returns, so the
            // entry must already be on disk.
            var log = File.ReadAllText(((LogManager)context.LogManager).LogFilePath);
            // The expected text shows the log name and " - " before the message, with both the
            // positional and the named placeholder filled in order: "line <guid> with 3 items".
            Assert.Contains("tests - " + line + " with 3 items", log);
        }

        [Fact]
        public void RaisedEventReachesSubscriberAndFailingHandlerDoesNotStopOthers()
        {
            var bus = new EventBus();
            string received = null;
            // This handler always throws; the test passes only if Raise goes on to the next
            // handler instead of stopping or rethrowing.
            bus.Event<Info>().Subscribe(m => { throw new InvalidOperationException(); });
            bus.Event<Info>().Subscribe(m => received = m);

            bus.Event<Info>().Raise("hello");

            Assert.Equal("hello", received);
        }

        [Fact]
        public void UnsubscribeRemovesTheSubscribersHandlers()
        {
            var bus = new EventBus();
            var counter = new Counter(bus);
            bus.Event<Info>().Raise("one");
            // Unsubscribe is given the object, not a delegate, so the bus has to match handlers by
            // their owner; "one" counts and "two" must not, leaving 1.
            bus.Unsubscribe(counter);
            bus.Event<Info>().Raise("two");
            Assert.Equal(1, counter.Count);
        }

        [Fact]
        public void ConfigIsSavedAndReadBackFromItsDataFolder()
        {
            var id = Guid.NewGuid();
            var folder = ApplicationSettings.DataFolder;
            try
            {
                ApplicationSettings.DataFolder = TestEnvironment.NewFolder("config");
                Config.Instance.InstallationId = id;
                Config.Instance.Save();
                var saved = ApplicationSettings.DataFolder;

                ApplicationSettings.DataFolder = TestEnvironment.NewFolder("config");
                // A new empty folder yields Guid.Empty, showing that Config.Instance reads from
                // the current DataFolder instead of keeping the earlier value.
                Assert.Equal(Guid.Empty, Config.Instance.InstallationId);

                ApplicationSettings.DataFolder = saved;
                Assert.Equal(id, Config.Instance.InstallationId);
            }
            finally
            {
                ApplicationSettings.DataFolder = folder;
            }
        }

        [Fact]
        public void PauseBlocksIsCanceledUntilResume()
        {
            var player = new BackupPlayer();
            player.Pause();
            // IsCanceled blocks while paused, so it runs on a pool thread; a 200 ms wait that
            // times out shows it is still blocked.
            var check = Task.Run(() => player.IsCanceled());
            Assert.False(check.Wait(200));

            player.Resume();
            Assert.True(check.Wait(5000));
            Assert.False(check.Result);
        }

        [Fact]
        public void CancelReleasesPauseAndRaisesCancelRequested()
        {
            var player = new BackupPlayer();
            var raised = 0;
            player.CancelRequested += (s, e) => Interlocked.Increment(ref raised);
            player.Pause();
            var check = Task.Run(() => player.IsCanceled());

            // Cancel must both wake the blocked IsCanceled, which then returns true, and raise
            // CancelRequested exactly once.
            player.Cancel();

            Assert.True(check.Wait(5000));
            Assert.True(check.Result);
            Assert.Equal(1, raised);
        }

        private sealed class Counter
        {
            public Counter(IEventBus bus)
            {
                bus.Event<Info>().Subscribe(OnInfo);
            }

            public int Count { get; private set; }

            private void OnInfo(string message)
            {
                Count++;
            }
        }
    }
}

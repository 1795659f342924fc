/*
 * Runs the agent's file backup code in-process, with no WCF in between, against an account that
 * caches fully. Each test gets a new folder selected for the account and backs it up through
 * RunFilesBackup, which returns the run's statistics. An optional event bus and BackupPlayer let a
 * test act in the middle of a run, for example deleting a file or cancelling when the uploading
 * message appears. The rest test the statistics, the file error handler and the backup filters on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.BackupsetFilter;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.SAgent.FileFolder;
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Contracts.Infiniscale.UserAccount;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class BackupTests
    {
        private readonly Account account = TestEnvironment.SignIn(new UserAccountInfo { CacheLevel = (int)CacheLevel.Full });
        private readonly string folder;

        public BackupTests()
        {
            folder = TestEnvironment.SelectNewFolder(account);
        }

        [Fact]
        public void FilesAreUploadedOnceAndAChangedFileAgain()
        {
            // b.bin holds 300 KB of one character, so the run uploads more than tiny files.
            var files = new[] { Write("a.txt", "first file"), Write("b.bin", new string('x', 300 * 1024)), Write("sub/c.doc", "third") };

            var first = TestEnvironment.RunFilesBackup(account);
            Assert.Null(first.Exception);
            Assert.Equal(3, first.UploadedFilesCount);
            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), TestEnvironment.StoredContent(account, file));

            var second = TestEnvironment.RunFilesBackup(account);
            // Nothing changed, so all 3 files count as unchanged and none is uploaded.
            Assert.Equal(0, second.UploadedFilesCount);
            Assert.Equal(3, second.UnchangedFilesCount);

            Write("a.txt", "first file, changed");
            // Moving the write time a minute ahead makes the change visible even if the rewrite
            // fell in the same clock tick as the first write.
            File.SetLastWriteTimeUtc(files[0], DateTime.UtcNow.AddMinutes(1));
            var third = TestEnvironment.RunFilesBackup(account);
            Assert.Equal(1, third.UploadedFilesCount);
            Assert.Equal(File.ReadAllBytes(files[0]), TestEnvironment.StoredContent(account, files[0]));
        }

        [Fact]
        public void AFileThatVanishesBeforeItsUploadFailsAndTheRunGoesOn()
        {
            Write("stays.txt", "stays");
            var vanishing = Write("vanishes.txt", "vanishes");
            var bus = new EventBus();
            var failed = new List<string>();
            bus.Event<Info>().Subscribe(message =>
            {
                // Runs on every uploading message, and File.Delete does not throw once the file is
                // already gone, so repeats do no harm.
                if (message == Resources.FileBackupPerformer_ProcessBatch_Uploading___EventMsg)
                    File.Delete(vanishing);
            });
            bus.Event<FileFailed>().Subscribe(e => failed.Add(e.Path));

            var statistics = TestEnvironment.RunFilesBackup(account, bus);

            // Only the deleted file fails, and the other file is still uploaded, so one failure
            // does not stop the run.
            Assert.Equal(new[] { vanishing }, failed);
            Assert.Equal(1, statistics.FailedFilesCount);
            Assert.Equal(1, statistics.UploadedFilesCount);
        }

        [Fact]
        public void CancelThroughThePlayerStopsTheRun()
        {
            for (var i = 0; i < 3; i++)
                Write("file" + i + ".txt", "content " + i);
            var bus = new EventBus();
            var player = new BackupPlayer();
            bus.Event<Info>().Subscribe(message =>
            {
                if (message == Resources.FileBackupPerformer_ProcessBatch_Uploading___EventMsg)
                {
                    // The cancel state is raised on the bus before the player is cancelled, both
                    // at the first uploading message, so no file gets uploaded.
                    bus.Event<AgentStateChanged>().Raise(AgentState.Cancelling);
                    player.Cancel();
                }
            });

            var statistics = TestEnvironment.RunFilesBackup(account, bus, player);

            Assert.True(statistics.GetCurrentState().IsCanceled);
            Assert.Equal(0, statistics.UploadedFilesCount);
        }

        [Fact]
        public void StatisticsCountFilesAndPercentAndFollowTheCancelState()
        {
            var bus = new EventBus();
            // With 100 bytes in the backup set, the 29 uploaded bytes give 29%, and adding 60
            // unchanged bytes and 11 failed bytes reaches 100%.
            var statistics = new OnlineBackupStatistics(bus) { BackupsetFilesSize = 100 };

            bus.Event<FileUploaded>().Raise(new FileUploadedArgs("a", 29, DateTime.Now, 10, false));
            Assert.Equal(29, statistics.ProgressPercent);
            bus.Event<FilesUnchanged>().Raise(2, 60);
            bus.Event<FileFailed>().Raise(new FileArgs("b", 11, DateTime.Now, "gone"));
            Assert.Equal(100, statistics.ProgressPercent);
            // The order is uploaded, modified, unchanged, failed: one upload, counted as modified
            // too, two unchanged files from a single event, and one failure.
            Assert.Equal(new long[] { 1, 1, 2, 1 }, new[] { statistics.UploadedFilesCount, statistics.ModifiedFilesCount, statistics.UnchangedFilesCount, statistics.FailedFilesCount });

            bus.Event<AgentStateChanged>().Raise(AgentState.Cancelling);
            Assert.True(statistics.GetCurrentState().IsCanceled);
            // The state follows the bus both ways: after Running, the run no longer reads as
            // cancelled.
            bus.Event<AgentStateChanged>().Raise(AgentState.Running);
            Assert.False(statistics.GetCurrentState().IsCanceled);
        }

        [Fact]
        public void FileErrorsGoToTheBusOnlyWhenNoHandlerTakesThem()
        {
            var bus = new EventBus();
            var failed = new List<string>();
            bus.Event<FileFailed>().Subscribe(e => failed.Add(e.Path));
            var handler = new FileErrorHandler(bus);
            // This subscriber takes only "locked", so only "denied" reaches the bus as FileFailed.
            EventHandler<FileErrorArgs> takeLocked = (sender, e) => e.ErrorHandled = e.Path == "locked";
            handler.FileError += takeLocked;

            handler.OnFailed("locked", new IOException());
            handler.OnFailed("denied", new UnauthorizedAccessException());
            Assert.Equal(new[] { "denied" }, failed);

            var unhandled = new List<string>();
            // Once UnhandledFileError has a subscriber, an error nobody handled goes to it instead
            // of the bus, so the failed list keeps its single entry.
            handler.UnhandledFileError += (sender, e) => unhandled.Add(e.Path);
            handler.OnFailed("other", new IOException());
            Assert.Equal(new[] { "other" }, unhandled);
            Assert.Single(failed);
        }

        [Fact]
        public void FiltersLeaveOutExclusionsExtensionsLargeAndOldFiles()
        {
            // The excluded extension is written in lower case and still rejects scratch.TMP.
            var settings = new UserSettings { ExcludedExtensions = new[] { "tmp" }, MaxFileSizeMb = 1 };
            var online = new OnlineBackupFilter(settings, new[] { Path.Combine(folder, "skip") });
            Assert.True(online.IsAllowed(new BackupsetFile(Write("keep.txt", "x"))));
            Assert.False(online.IsAllowed(new BackupsetFile(Write("skip/inner.txt", "x"))));
            Assert.False(online.IsAllowed(new BackupsetFile(Write("scratch.TMP", "x"))));
            // 1024 * 1024 + 1 bytes is one byte over the 1 MB limit.
            Assert.False(online.IsAllowed(new BackupsetFile(Write("huge.txt", new string('x', 1024 * 1024 + 1)))));

            var old = Write("old.txt", "x");
            // Ten days old, which is past the 7-day limit of the advanced filter below.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
            var advanced = new AdvancedFolderBackupFilter(7, false);
            Assert.False(advanced.IsAllowed(new BackupsetFile(old)));
            Assert.False(advanced.IsAllowed(new BackupsetFile(Write("mail.ost", "x"))));
            Assert.True(advanced.IsAllowed(new BackupsetFile(Write("new.txt", "x"))));
        }

        private string Write(string name, string content)
        {
            return TestEnvironment.WriteFile(folder, name, content);
        }
    }
}

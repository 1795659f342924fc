/*
 * Tests what a files backup produces besides the upload: events sent to central management, CSV
 * file and error reports with their retention, the daily traffic limit, and entries in the system
 * event log. The constructor signs in a fresh account, selects a new folder for it and writes
 * report.txt there, so every run through TestEnvironment.RunFilesBackup uploads at least that
 * file. Each test attaches its listener to a bus, or sets the server's stored account, before the
 * run and checks the results afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Core.CsvFileReport;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.Common.Events;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.SystemLogging;
using SOS.Client.Core;
using SOS.Client.Core.EventBus;
using SOS.Contracts.CentralManagement.DataContracts;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class ReportTests
    {
        private readonly Account account = TestEnvironment.SignIn();
        private readonly string folder;

        public ReportTests()
        {
            folder = TestEnvironment.SelectNewFolder(account);
            TestEnvironment.WriteFile(folder, "report.txt", "reported");
        }

        [Fact]
        public void CentralManagementGetsTheStartAndTheEndOfARun()
        {
            var stored = TestEnvironment.Server.Accounts.Find(account.Login);
            // Set on the server's copy of the account before the run, so the run sees central
            // management with event sending on.
            stored.CentralManagement = new Settings { DoSendEvents = true, PingInterval = 60 };

            TestEnvironment.RunFilesBackup(account);

            var events = TestEnvironment.Server.Settings.Events.Where(e => e.AccountName == account.Login).ToList();
            // Exactly two events for this login, start then success, and the success counts one
            // uploaded file, report.txt.
            Assert.Equal(new[] { EventType.BackupStarted, EventType.BackupSuccessful }, events.Select(e => e.EventType).ToArray());
            Assert.Equal(1, events.Last().UploadedFilesCount);

            // A start while a run is still sending ends that run under its own id and name.
            var first = Guid.NewGuid();
            // The session is disposed after both starts are raised; the second start arrives while
            // the first run is still open, and the check below looks for the first run's success
            // under its own id and name.
            using (var session = TestEnvironment.NewSession(account, BackupType.FileAndFolder | BackupType.Manual))
            {
                session.Bus.Event<BackupStarted>().Raise(new BackupStartedArgs(session.BackupType, account.Login, "first", first));
                session.Bus.Event<BackupStarted>().Raise(new BackupStartedArgs(session.BackupType, account.Login, "second", Guid.NewGuid()));
            }
            Assert.Contains(TestEnvironment.Server.Settings.Events, e => e.EventType == EventType.BackupSuccessful && e.BackupId == first.ToString() && e.JobName == "first");
        }

        [Fact]
        public void CsvReportsListTheFilesAndErrorsAndOldReportsGo()
        {
            var bus = new EventBus();
            var reports = TestEnvironment.NewFolder("reports");
            var errors = TestEnvironment.NewFolder("errors");
            // A report named as if written 40 days ago; Keep with 30 days removes it, which leaves
            // today's report as the single file read below.
            var old = Path.Combine(reports, CsvFileReport.FileName(BackupType.FileAndFolder, DateTime.Now.AddDays(-40)));
            File.WriteAllText(old, string.Empty);
            var vanishing = TestEnvironment.WriteFile(folder, "vanishes.txt", "vanishes");
            // Deleting the file when the uploading message is raised makes it vanish mid-run, so
            // it ends up in the error report.
            bus.Event<DorbeVex.Client.Library.Events.Notifications.Info>().Subscribe(m =>
            {
                if (m == Resources.FileBackupPerformer_ProcessBatch_Uploading___EventMsg)
                    File.Delete(vanishing);
            });

            // Both reports listen on the bus during the run and are disposed before their files
            // are read.
            using (new CsvFileReport(reports, DateTime.Now, BackupType.FileAndFolder, new CsvFileReportWriter(), bus, null))
            using (new CsvFileErrorReport(errors, DateTime.Now, BackupType.FileAndFolder, new CsvFileReportWriter(), bus, null, "session-1"))
                TestEnvironment.RunFilesBackup(account, bus);
            new CsvFileReportRetention(Directory.GetFiles(reports)).Keep(BackupType.FileAndFolder, 30);

            var report = File.ReadAllLines(Directory.GetFiles(reports).Single());
            // A row starts with the full path and size 8, the length of "reported", and ends with
            // the status Uploaded.
            Assert.Contains(report, l => l.StartsWith(Path.Combine(folder, "report.txt") + ",8,") && l.EndsWith(",Uploaded"));
            var errorReport = File.ReadAllLines(Directory.GetFiles(errors).Single());
            // Two lines, the error row second, starting with the session id and then the vanished
            // file's path.
            Assert.Equal(2, errorReport.Length);
            Assert.StartsWith("session-1," + vanishing + ",", errorReport[1]);
        }

        [Fact]
        public void TheDailyLimitCancelsTheRunAndKeepsTheCount()
        {
            var settings = (UserSettings)UserSettings.Load(account.Login);
            settings.ThrottlingEnabled = true;
            // A limit of 1 MB per day, saved so the TrafficMonitor can load it for this login.
            settings.ThrottlingMbPerDay = 1;
            settings.Save();
            // 3 MB, three times the limit; seed 1 gives the same bytes on every run.
            var big = new byte[3 * 1024 * 1024];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), big);
            var bus = new EventBus();
            var player = new BackupPlayer();

            using (new TrafficMonitor(account.Login, bus, player))
                TestEnvironment.RunFilesBackup(account, bus, player);

            Assert.True(player.IsCanceled());
            // The recorded upload is at least 1048577 bytes, so it went past the 1 MB limit, and
            // at most 3145728 bytes, the file's size, so the run was stopped.
            Assert.InRange(new BackupStatisticsRepository().GetUploads(account.Login, DateTime.Now), 1024 * 1024 + 1, big.Length);
        }

        [Fact]
        public void TheSystemEventLogGetsTheStartTheEndAndANoInternetEntry()
        {
            // Sets MONO_EVENTLOG_TYPE to a local store in a new folder, so the entries written and
            // read below stay in the test folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TestEnvironment.NewFolder("eventlog"));
            var bus = new EventBus();
            new QuickSystemEventLogger(bus);

            TestEnvironment.RunFilesBackup(account, bus);
            bus.Event<InternetConnectionLost>().Raise();
            // The override sets the no-internet due time to 10, and the sleep gives that delayed
            // entry time to be written before the log is read.
            Thread.Sleep(500);

            // Only entries from the branded source that mention this login count; their InstanceId
            // maps to SystemEventId and must read start, success, no internet, in that order.
            var ids = new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Where(e => e.Source == ApplicationSettings.ApplicationCaptionBranded && e.Message.Contains(account.Login))
                .Select(e => (SystemEventId)e.InstanceId).ToArray();
            Assert.Equal(new[] { SystemEventId.StartId, SystemEventId.SuccessId, SystemEventId.NoInternetId }, ids);
        }

        private sealed class QuickSystemEventLogger : SystemEventLogger
        {
            public QuickSystemEventLogger(IEventBus bus)
                : base(bus, new SystemEntryWriter())
            {
            }

            /// <summary>
            /// The only change from SystemEventLogger: a short delay before the no-internet entry,
            /// so the test does not wait long.
            /// </summary>
            protected override int GetNoInternetDueTime()
            {
                return 10;
            }
        }
    }
}

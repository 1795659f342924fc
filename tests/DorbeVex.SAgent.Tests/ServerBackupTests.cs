/*
 * Runs the Exchange, SQL Server and bare-metal backup performers, the retention manager, the
 * antivirus library hook and the ShadowProtect observer against the shared cloud host. Each backup
 * test signs in a fresh account, writes database files into a new folder assigned to a static
 * ApplicationSettings path, and marks databases selected through Select. It then runs a performer
 * inside a disposed session and checks server.Files, events captured on an EventBus, or files on
 * disk. Every test overwrites these static settings, so the tests hold only because the assembly
 * disables parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CloudServer;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ServerBackup.Exchange;
using DorbeVex.Client.Library.Core.ServerBackup.SQL;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.ExternalLibrary;
using DorbeVex.SAgent.FileFolder;
using DorbeVex.SAgent.MSExchange;
using DorbeVex.SAgent.MSSql;
using DorbeVex.SAgent.Paragon;
using DorbeVex.SAgent.ShadowProtect;
using Microsoft.Exchange;
using Microsoft.SqlServer;
using ShadowProtect.Api;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Contracts.CentralManagement.DataContracts;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.UserAccount;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class ServerBackupTests
    {
        /// <summary>
        /// Shared host created once by TestEnvironment; the tests seed its Files store and read
        /// back what each signed-in account has stored.
        /// </summary>
        private readonly CloudServerHost server = TestEnvironment.Server;

        [Fact]
        public void ExchangeBackupUploadsTheSelectedDatabaseAndReportsAnOfflineOneUnavailable()
        {
            // The account's Exchange user and password match the WindowsCredentials given to the
            // repository below.
            var account = TestEnvironment.SignIn(new UserAccountInfo { ExchangeUser = "admin", ExchangePassword = "secret", EnabledFeatures = new AccountFeatures { Exchange = true } });
            // The chained assignment sets the static Exchange data folder and keeps the same path
            // locally.
            var exchange = ApplicationSettings.ExchangeDataFolder = TestEnvironment.NewFolder("exchange");
            // Only Mail's database and log go in the checked list; Archive and Drafts are written
            // separately because they are not expected to be stored from these paths.
            var files = new[] { TestEnvironment.WriteFile(exchange, "Mail/Mail.edb", "mailboxes"), TestEnvironment.WriteFile(exchange, "Mail/E0000001.log", "log") };
            TestEnvironment.WriteFile(exchange, "Archive/Archive.edb", "old mailboxes");
            TestEnvironment.WriteFile(exchange, "Drafts/Drafts.edb", "drafts");
            // Archive is marked dismounted, so the run is expected to report it through
            // DatabaseUnavailable rather than upload it.
            ExchangeServer.SetStatus(exchange, "Archive", DatabaseStatus.Dismounted);
            var repository = new ExchangeRepository(account.Login, new WindowsCredentials("admin", "secret"));
            var drafts = new ExchangeDatabase(new ServerUnit(Environment.MachineName), "Drafts");
            // Select runs before the pending backup is staged, because it gives drafts the
            // TempBackupFolder that the next lines write into.
            Select(repository, new ExchangeDatabase(new ServerUnit(Environment.MachineName), "Mail"), new ExchangeDatabase(new ServerUnit(Environment.MachineName), "Archive"), drafts);
            // Drafts, backed up before Mail, has a backup left pending that is uploaded again first.
            var pending = Path.Combine("Drafts", "MACHINE__20240101000000__T");
            // The pending run's database file goes under the staging folder at the relative path
            // that is then saved as pending.
            TestEnvironment.WriteFile(drafts.TempBackupFolder, Path.Combine(pending, "Drafts.edb"), "drafts");
            repository.SavePendingBackupFolder(drafts, pending);
            var bus = new EventBus();
            var unavailable = new List<string>();
            bus.Event<DatabaseUnavailable>().Subscribe(unavailable.Add);
            var uploaded = new List<string>();
            // Only the database name is kept; the size and byte arguments are ignored.
            bus.Event<DatabaseUploaded>().Subscribe((name, size, bytes) => uploaded.Add(name));

            var session = TestEnvironment.NewSession(account, BackupType.Exchange | BackupType.Manual, bus);
            using (session)
                new MSExchangeBackupPerformer(session).RunBackup();

            // StoredContent takes the latest version with the same file name, decrypts it with the
            // account key and unzips it when the name is zippable.
            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), TestEnvironment.StoredContent(account, file));
            // The offline database shows up both as an event and in the statistics count.
            Assert.Equal(new[] { "Archive" }, unavailable);
            Assert.Equal(1, ((IDatabaseBackupStatistics)session.Statistics).UnavailableDatabasesCount);
            // Order matters: the pending Drafts upload comes before Mail. The expected names also
            // differ in form, with a space after the machine name for Drafts and a backslash for
            // Mail.
            Assert.Equal(new[] { Environment.MachineName + " Drafts", Environment.MachineName + "\\Mail" }, uploaded);
        }

        [Fact]
        public void SqlServerBackupUploadsTheSelectedDatabaseAndReportsAnOfflineOneUnavailable()
        {
            var account = TestEnvironment.SignIn(new UserAccountInfo { EnabledFeatures = new AccountFeatures { Sql = true } });
            var sql = ApplicationSettings.SqlServerDataFolder = TestEnvironment.NewFolder("sqlserver");
            var data = TestEnvironment.WriteFile(sql, "Sales/Sales.mdf", "rows");
            TestEnvironment.WriteFile(sql, "Archive/Archive.mdf", "old rows");
            // Archive is taken offline; for SQL Server this is expected to raise DatabaseFailed
            // rather than DatabaseUnavailable.
            SqlServerInstance.SetOnline(sql, "Archive", false);
            Select(new MsSqlRepository(account.Login), new MsSqlDatabase(new ServerUnit(Environment.MachineName), "Sales"), new MsSqlDatabase(new ServerUnit(Environment.MachineName), "Archive"));
            var bus = new EventBus();
            var failed = new List<string>();
            bus.Event<DatabaseFailed>().Subscribe((name, message) => failed.Add(name));

            RunSqlBackup(account, bus);

            // Single also proves that the offline Archive left no version on the server.
            var backup = server.Files.Versions(account.Login).Single();
            Assert.Equal(Path.Combine(Environment.MachineName, "Sales"), backup.ClientFolderPath);
            // The stored SQL file is itself a zip archive holding Sales.mdf; once StoredContent
            // has decrypted it, that entry is extracted and compared to the source.
            using (var zip = Ionic.Zip.ZipFile.Read(new MemoryStream(TestEnvironment.StoredContent(account, backup.ClientFileName))))
            using (var content = new MemoryStream())
            {
                zip["Sales.mdf"].Extract(content);
                Assert.Equal(File.ReadAllBytes(data), content.ToArray());
            }
            Assert.Equal(new[] { Environment.MachineName + "\\Archive" }, failed);
        }

        [Fact]
        public void RetentionRemovesTheRunsOfADatabaseOlderThanItsSetting()
        {
            var account = TestEnvironment.SignIn(new UserAccountInfo { ExchangeUser = "admin", ExchangePassword = "secret", EnabledFeatures = new AccountFeatures { Sql = true, Exchange = true } });
            ApplicationSettings.SqlServerDataFolder = TestEnvironment.NewFolder("sqlserver");
            TestEnvironment.WriteFile(ApplicationSettings.SqlServerDataFolder, "Sales/Sales.mdf", "rows");
            // With a 30-day setting, a version dated 2020 is past retention on any current run.
            Select(new MsSqlRepository(account.Login), new MsSqlDatabase(new ServerUnit(Environment.MachineName), "Sales") { RetentionPolicyDays = 30 });
            var folder = Path.Combine(Environment.MachineName, "Sales");
            // Seeds an old run whose file name is the run folder, under the machine\Sales folder
            // the SQL backup uses.
            server.Files.Add(new FileVersion { Login = account.Login, ClientFolderPath = folder, ClientFileName = "MACHINE__20200101000000__T", Size = 4, ModifyDateUtc = new DateTime(2020, 1, 1) });

            RunSqlBackup(account, new EventBus());

            var run = server.Files.Versions(account.Login).Single();
            Assert.Equal(folder, run.ClientFolderPath);
            // The one remaining version is the new run, so the seeded 2020 run was removed, not
            // kept alongside it.
            Assert.NotEqual("MACHINE__20200101000000__T", run.ClientFileName);

            // An Exchange full run holds its files as well as its incremental runs.
            ApplicationSettings.ExchangeDataFolder = TestEnvironment.NewFolder("exchange");
            TestEnvironment.WriteFile(ApplicationSettings.ExchangeDataFolder, "Mail/Mail.edb", "mailboxes");
            Select(new ExchangeRepository(account.Login, new WindowsCredentials("admin", "secret")), new ExchangeDatabase(new ServerUnit(Environment.MachineName), "Mail") { RetentionPolicyDays = 30 });
            // The old Exchange run is a full-run folder holding Mail.edb and E0000001.log, plus a
            // nested incremental folder holding E0000002.log. GetDirectoryName and GetFileName
            // split each path into the folder and name the server stores.
            var oldRun = Path.Combine("Mail", "MACHINE__20200101000000__T");
            foreach (var file in new[] { "Mail.edb", "E0000001.log", Path.Combine("MACHINE__20200102000000", "E0000002.log") })
                server.Files.Add(new FileVersion { Login = account.Login, ClientFolderPath = Path.GetDirectoryName(Path.Combine(oldRun, file)), ClientFileName = Path.GetFileName(file), Size = 4, ModifyDateUtc = new DateTime(2020, 1, 1) });

            using (var session = TestEnvironment.NewSession(account, BackupType.Exchange | BackupType.Manual, new EventBus()))
                new MSExchangeBackupPerformer(session).RunBackup();

            var runs = server.Files.Versions(account.Login).Where(v => v.ClientFolderPath.StartsWith("Mail")).Select(v => v.ClientFolderPath).ToList();
            Assert.DoesNotContain(runs, path => path.StartsWith(oldRun));
            // All three seeded files are gone and only the new run's single file remains under
            // Mail.
            Assert.Single(runs);
        }

        [Fact]
        public void ABackupLeftPendingIsPurgedFromTheCloudBeforeTheNextOne()
        {
            var account = TestEnvironment.SignIn(new UserAccountInfo { EnabledFeatures = new AccountFeatures { Sql = true } });
            ApplicationSettings.SqlServerDataFolder = TestEnvironment.NewFolder("sqlserver");
            TestEnvironment.WriteFile(ApplicationSettings.SqlServerDataFolder, "Sales/Sales.mdf", "rows");
            var repository = new MsSqlRepository(account.Login);
            var database = new MsSqlDatabase(new ServerUnit(Environment.MachineName), "Sales");
            Select(repository, database);
            // Pending path is machine name, database, then the run folder.
            var pending = Path.Combine(Environment.MachineName, "Sales", "MACHINE__20240101000000__T");
            var staged = TestEnvironment.WriteFile(database.TempBackupFolder, pending, "part of a backup");
            repository.SavePendingBackupFolder(database, pending);
            // A server version with the pending run's name marks it as partly uploaded before the
            // run starts.
            server.Files.Add(new FileVersion { Login = account.Login, ClientFolderPath = Path.GetDirectoryName(pending), ClientFileName = Path.GetFileName(pending), Size = 16 });

            RunSqlBackup(account, new EventBus());

            // The old pending version is gone, the staged local file is deleted, and the saved
            // pending folder reads back as an empty string.
            Assert.NotEqual(Path.GetFileName(pending), server.Files.Versions(account.Login).Single().ClientFileName);
            Assert.False(File.Exists(staged));
            Assert.Equal(string.Empty, repository.LoadPendingBackupFolder(database));
        }

        [Fact]
        public void RetentionTakesTheRunsOlderThanTheDaysOrAllButTheLatestAndNeverTheLatest()
        {
            // A run name built from the current UTC time in the same yyyyMMddHHmmss form, so it is
            // always inside the 30 days.
            var recent = "MACHINE__" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "__T";
            // Names ending in "__T" are the full runs here; each child without it sits inside a
            // full run.
            var oldFull = new Run("MACHINE__20200101000000__T", new Run("MACHINE__20200102000000"));
            // This full run is dated 2020 but has a child named with the current time, which keeps
            // it within 30 days.
            var oldFullWithRecentChange = new Run("MACHINE__20200201000000__T", new Run(recent.Replace("__T", string.Empty)));
            var latest = new Run(recent);
            var database = new Run("Sales", oldFull, oldFullWithRecentChange, latest);

            // Only oldFull is older than 30 days in all its parts; the latest run is never
            // offered.
            Assert.Equal(new[] { oldFull }, new RetentionPolicyManager().GetExpiredData(database, 30));
            // With no day count, every run but the latest expires, newest first; Assert.Equal
            // checks that order.
            Assert.Equal(new[] { oldFullWithRecentChange, oldFull }, new RetentionPolicyManager().GetExpiredData(database));
            // A database whose only run is old still loses nothing, since that run is the latest.
            Assert.Empty(new RetentionPolicyManager().GetExpiredData(new Run("Sales", new Run("MACHINE__20200101000000__T")), 30));
        }

        [Fact]
        public void BareMetalBackupMakesTheImageAndUploadsItOnTheNextRunButCannotMarkItCompleted()
        {
            var account = TestEnvironment.SignIn(new UserAccountInfo { EnabledFeatures = new AccountFeatures { BareMetal = true } });
            var volumes = ApplicationSettings.BareMetalVolumesFolder = TestEnvironment.NewFolder("volumes");
            TestEnvironment.WriteFile(volumes, "C/boot.ini", "boot");
            var destination = TestEnvironment.NewFolder("images");
            // Bare-metal sources and destination are set on the server's account record and saved
            // before the run reads them.
            server.Accounts.Find(account.Login).BareMetal = new BareMetalSettings { SourceVolumes = new List<string> { "C:" }, DestinationPath = destination };
            server.Accounts.Save();
            var bus = new EventBus();
            var errors = new List<string>();
            bus.Event<Error>().Subscribe(errors.Add);

            // The first run writes one .pbf image under the destination but stores nothing on the
            // server.
            RunBareMetalBackup(account, bus);
            var image = Directory.GetFiles(destination, "*.pbf", SearchOption.AllDirectories).Single();
            Assert.Empty(server.Files.Versions(account.Login));
            // The first error quotes the image's folder: the path and a separator, followed
            // directly by a closing quote.
            Assert.Contains(Path.GetDirectoryName(image) + Path.DirectorySeparatorChar + "'", errors[0]);

            RunBareMetalBackup(account, bus);
            // A second run with the same settings uploads the image made by the first.
            Assert.Equal(File.ReadAllBytes(image), TestEnvironment.StoredContent(account, image));
        }

        [Fact]
        public void AntivirusLibraryHearsOfEachBackupWithItsStatistics()
        {
            var account = TestEnvironment.SignIn();
            TestEnvironment.WriteFile(TestEnvironment.SelectNewFolder(account), "a.txt", "scanned and uploaded");
            var bus = new EventBus();
            var library = new ExternalLibraryManager(bus, () => { });
            // AvgSos.Calls accumulates across tests, so only calls after this count are checked.
            var before = Avg.AvgSos.Calls.Count;
            library.Initialize();
            try
            {
                using (var session = TestEnvironment.NewSession(account, BackupType.FileAndFolder | BackupType.Manual, bus))
                {
                    // Statistics are handed over before BackupStarted is raised, so the library
                    // can report them at session end.
                    library.Statistics = session.Statistics;
                    // Start and completion events are raised by hand here, the same way
                    // TestEnvironment.RunFilesBackup raises them.
                    bus.Event<BackupStarted>().Raise(new BackupStartedArgs(session.BackupType, account.Login, string.Empty, session.BackupSessionId));
                    new FileBackupPerformer(session, library).RunBackup();
                    bus.Event<BackupCompleted>().Raise(new BackupCompletedArgs(account.Login, session.BackupType));
                }
            }
            finally
            {
                // Uninitialize runs in finally so the library is released even if the backup
                // throws.
                library.Uninitialize();
            }

            var calls = Avg.AvgSos.Calls.Skip(before).ToList();
            // The exact sequence of entry points: one session begin, one allow check and one end
            // between initialize and uninitialize.
            Assert.Equal(new[] { "Initialize", "BackupSessionBegin", "IsBackupAllowed", "BackupSessionEnd", "Uninitialize" }, calls.Select(c => c.EntryPoint));
            var end = calls[3].Arguments;
            // Arguments 0, 1 and 8 of BackupSessionEnd are compared as objects, so 1L must be a
            // boxed long; an int 1 would not be equal.
            Assert.Equal(new object[] { 0, EventBackupType.Incremental, 1L }, new[] { end[0], end[1], end[8] });
        }

        [Fact]
        public void ShadowProtectObserverStartsAndWithoutALicenceFollowsNoJob()
        {
            TestEnvironment.SignIn();
            // A running job is started so that any job polling by the observer would show up as a
            // change in JobReads.
            var job = ShadowProtectService.StartBackupJob("Server volumes", "C:");
            try
            {
                var reads = ShadowProtectService.JobReads;

                new ShadowProtectObserver().Start();
                // The observer is given three seconds to act before the checks.
                Thread.Sleep(3000);

                // JobReads is unchanged, so the observer read no job; the log explains why.
                Assert.Equal(reads, ShadowProtectService.JobReads);
                Assert.Contains("ShadowProtect license was not found on any of logged accounts", File.ReadAllText(((SOS.SharedContext.Logging.LogManager)TestEnvironment.Context.LogManager).LogFilePath));
            }
            finally
            {
                // The job is always stopped so that it does not stay running into later tests.
                ShadowProtectService.StopJob(job, (int)ShadowProtectJobStatus.Completed);
            }
        }

        /// <summary>
        /// Minimal container used to build run trees for the retention manager.
        /// </summary>
        private sealed class Run : ContainerDataUnit
        {
            private readonly DataUnit[] runs;

            public Run(string name, params DataUnit[] runs)
                : base(name)
            {
                this.runs = runs;
            }

            /// <summary>
            /// The recursive flag is ignored; each Run returns only its direct children, and
            /// nesting comes from building Runs inside Runs.
            /// </summary>
            public override IEnumerable<DataUnit> Children(bool recursive = false)
            {
                return runs;
            }
        }

        /// <summary>
        /// Each database is selected, given its own new staging folder and saved to the repository
        /// the performer reads.
        /// </summary>
        private static void Select(ServerDatabaseRepository repository, params ServerDatabase[] databases)
        {
            foreach (var database in databases)
            {
                database.SelectedForBackup = true;
                database.TempBackupFolder = TestEnvironment.NewFolder("staging");
                repository.Save(database);
            }
        }

        /// <summary>
        /// The session is disposed as soon as the performer returns.
        /// </summary>
        private static void RunSqlBackup(Account account, IEventBus bus)
        {
            using (var session = TestEnvironment.NewSession(account, BackupType.SqlServer | BackupType.Manual, bus))
                new MSSqlBackupPerformer(session).RunBackup();
        }

        /// <summary>
        /// Builds a bare-metal manual session and runs the Paragon performer in it, so both
        /// bare-metal passes in the test run the same way.
        /// </summary>
        private static void RunBareMetalBackup(Account account, IEventBus bus)
        {
            using (var session = TestEnvironment.NewSession(account, BackupType.BareMetal | BackupType.Manual, bus))
                new ParagonBackupPerformer(session).RunBackup();
        }
    }
}

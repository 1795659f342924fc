using System;
using System.Linq;
using System.Net;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.TaskSheduler;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Client.Library.Tools.SDK;
using DorbeVex.SAgent.SDK;
using SOS.Client.Core.Domain;
using SOS.Contracts.Infiniscale.UserAccount;
using SOS.Integration.Scheduler2;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling;
using SOS.SDK.Contracts.DataContracts.Requests;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// What the SDK service's settings and schedules rest on.
    /// </summary>
    public class SdkSettingsTests
    {
        private readonly Account account = TestEnvironment.SignIn(new UserAccountInfo { Email = "owner@example.org", AccountSize = 5000, CacheLevel = 1 });

        [Fact]
        public void WeeklyScheduleRunsNextOnItsFirstDayAsTheGivenAccount()
        {
            var start = DateTime.Today.AddDays(1).AddHours(3);
            var time = new TaskTimeContract { Frequency = TaskFrequencyContract.Weekly, StartTime = start, DaysOfWeek = new[] { start.AddDays(2).DayOfWeek, start.AddDays(4).DayOfWeek } }.GetTaskTime();
            var name = TaskService.GetOnlineBackupTaskName(account.Login);

            TaskService.SaveOnlineBackupTask(account.Login, time, ScheduledTaskIdentity.FromPrincipalName("SYSTEM"), true);

            using (var scheduler = new Scheduler())
            {
                var task = scheduler.OpenTask(name);
                Assert.Equal(start.AddDays(2), task.NextRunTime);
                Assert.Equal("SYSTEM", task.Definition.Principal.UserId);
                TaskService.DeleteTask(name);
                Assert.Null(scheduler.OpenTask(name));
            }
        }

        [Fact]
        public void SavedSharesComeBackWithTheirCredentials()
        {
            new NetworkConnectionRepository().Save(new NetworkConnection(@"\\files\team\", new NetworkCredential("bob", "pw")), account.Login, NetworkConnectionType.Protect);

            var share = new FileSystemProvider().GetSharesForAccount(account.Login, true).Single();

            Assert.Equal(@"\\files\team", share.RemoteName);
            Assert.Equal("bob", share.Credo.Login);
            Assert.Equal("pw", share.Credo.Password);
        }

        [Fact]
        public void SweeperEmptiesTheSelectionUnlessAPolicySetIt()
        {
            var fileset = new Fileset();
            fileset.IncludedDirs.Add("/home/docs");
            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, false);

            bool warning;
            string details;
            BackupsetSweeper.RemoveFileFolderBackupset(account, out warning, out details);
            Assert.False(warning);
            Assert.Empty(BackupsetRepository.Load(account.Login, BackupOption.Files).IncludedDirs);

            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, true);
            BackupsetSweeper.RemoveFileFolderBackupset(account, out warning, out details);
            Assert.True(warning);
            Assert.Equal(new[] { "/home/docs" }, BackupsetRepository.Load(account.Login, BackupOption.Files).IncludedDirs);
        }

        [Fact]
        public void AccountInfoIsClonedFromTheSignedInAccount()
        {
            var auth = new SdkAuthProvider(new AuthService());
            var identity = auth.SignIn(new CredentialsContract { Login = account.Login, Password = account.Password }).Identity;

            var info = auth.GetAccountInfo(new GetAccountInfoRequest { Identity = identity }).AccountInfo;

            Assert.Equal(account.Login, info.Login);
            Assert.Equal("owner@example.org", info.Email);
            Assert.Equal(5000, info.AccountSize);
            Assert.Equal(CacheLevelContract.Full, info.CacheLevel);
        }
    }
}

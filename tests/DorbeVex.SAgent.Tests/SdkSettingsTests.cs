/*
 * Checks BackupsetSweeper on a saved file selection: when the last Save argument is false, the
 * sweep clears the included folders and raises no warning; when it is true, which the test name
 * ties to a policy, the selection is kept and the warning is set.
 */
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.FileSet;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using SOS.Client.Core.Domain;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// What the SDK service's settings rest on.
    /// </summary>
    public class SdkSettingsTests
    {
        private readonly Account account = TestEnvironment.SignIn();

        [Fact]
        public void SweeperEmptiesTheSelectionUnlessAPolicySetIt()
        {
            var fileset = new Fileset();
            fileset.IncludedDirs.Add("/home/docs");
            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, false);

            bool warning;
            string details;
            // The warning and the details come back through out parameters; only the warning is
            // checked.
            BackupsetSweeper.RemoveFileFolderBackupset(account, out warning, out details);
            Assert.False(warning);
            Assert.Empty(BackupsetRepository.Load(account.Login, BackupOption.Files).IncludedDirs);

            BackupsetRepository.Save(account.Login, BackupOption.Files, fileset, true);
            BackupsetSweeper.RemoveFileFolderBackupset(account, out warning, out details);
            Assert.True(warning);
            Assert.Equal(new[] { "/home/docs" }, BackupsetRepository.Load(account.Login, BackupOption.Files).IncludedDirs);
        }
    }
}

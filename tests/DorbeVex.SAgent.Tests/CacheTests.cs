/*
 * Tests sign-in, the agent's local file cache, its cache filter and the remover that retries cache
 * deletions. Each test signs in an account that caches fully and gets a fresh folder. CacheFile
 * loads the cache, creates a baseline copy of a file and ends its backup, which makes the copy
 * count as kept. LoadCache builds a new cache each time, so assertions see only what earlier loads
 * saved, not what one cache object holds in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.SAgent.Caching;
using SOS.Client.Core;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Contracts.Infiniscale.UserAccount;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class CacheTests
    {
        private readonly Account account = TestEnvironment.SignIn(new UserAccountInfo { CacheLevel = (int)CacheLevel.Full });
        private readonly string folder = TestEnvironment.NewFolder("files");

        [Fact]
        public void SignInGivesTheAccountWithItsSettingsAndAWrongPasswordIsRefused()
        {
            Assert.Equal(CacheLevel.Full, account.CacheLevel);
            Assert.False(string.IsNullOrEmpty(account.AuthToken));
            Assert.Contains(account.Login, account.Settings.FolderCache);
            // Signing in sets the global account to this same instance.
            Assert.Same(account, Global.Account);

            var refused = Assert.Throws<AuthException>(() => new AuthService().Auth(new Credentials { Login = account.Login, Password = "wrong" }));
            // A wrong password is refused while the status still reports the account itself as OK.
            Assert.Equal(UserAccountStatus.OK, refused.AccountStatus);
        }

        [Fact]
        public void InactiveAccountIsRefusedWithItsStatus()
        {
            TestEnvironment.Server.Accounts.Add("inactive-user", "secret", null, UserAccountStatus.Inactive);
            var refused = Assert.Throws<AuthException>(() => new AuthService().Auth(new Credentials { Login = "inactive-user", Password = "secret" }));
            Assert.Equal(UserAccountStatus.Inactive, refused.AccountStatus);
        }

        [Fact]
        public void ConfirmedCopyIsKeptInTheCacheFolderAndFoundAgainOnLoad()
        {
            var source = WriteFile("report.txt", "first version");

            var copy = CacheFile(source);

            // Single also proves that exactly one copy is in the cache folder.
            var cachedPath = Directory.GetFiles(account.Settings.FolderCache).Single();
            Assert.Equal("first version", File.ReadAllText(cachedPath));
            Assert.Equal(source, copy.Path());
            Assert.Contains(source, LoadCache().CachedFilenames);
        }

        [Fact]
        public void CleanupRemovesCopiesOfFilesThatAreGone()
        {
            var kept = WriteFile("kept.txt", "kept");
            var gone = WriteFile("gone.txt", "gone");
            CacheFile(kept);
            CacheFile(gone);
            File.Delete(gone);

            // The sequence the agent runs to clean up the cache.
            var cache = LoadCache();
            // Only copies the filter still accepts and whose source still exists are kept; Cleanup
            // then drops the others.
            var filter = new CacheFilter(account.CacheLevel);
            foreach (var file in cache.CachedFilenames.Select(e => new BackupsetFile(e)).ToList())
            {
                if (filter.CanCache(file) && file.Exists())
                    cache.Keep(file, false);
            }
            cache.Cleanup();

            Assert.Equal(new[] { kept }, LoadCache().CachedFilenames);
            Assert.Single(Directory.GetFiles(account.Settings.FolderCache));
        }

        [Fact]
        public void FilterFollowsTheCacheLevelAndTheAccountsBounds()
        {
            var small = new BackupsetFile(WriteFile("small.txt", "x"));
            Assert.False(new CacheFilter(CacheLevel.Off).CanCache(small));
            Assert.True(new CacheFilter(CacheLevel.Full).CanCache(small));
            // A null file is refused rather than throwing.
            Assert.False(new CacheFilter(CacheLevel.Full).CanCache(null));

            // Signs in again with cache bounds of 0 to 1 MB, which the Bounded level below
            // applies.
            TestEnvironment.SignIn(new UserAccountInfo { IntlCacheFloorThresholdInMb = 0, IntlCacheCeilingThresholdInMb = 1 });
            // The file holds one byte, but Size is set to 2 MB, and the filter refuses it by that
            // Size.
            var large = new BackupsetFile(WriteFile("large.bin", "y")) { Size = 2 * 1024 * 1024 };
            Assert.True(new CacheFilter(CacheLevel.Bounded).CanCache(small));
            Assert.False(new CacheFilter(CacheLevel.Bounded).CanCache(large));
        }

        [Fact]
        public void RemoverRetriesAFileItCouldNotDeleteAtOnce()
        {
            var path = Path.Combine(folder, "busy");
            // A directory where the file should be makes the first delete fail.
            Directory.CreateDirectory(path);

            new CacheFileRemover(new NetworkManager()).DeleteFile(path);
            Directory.Delete(path);
            File.WriteAllText(path, "free now");

            // Polls for up to 2 s (40 times 50 ms) for the remover's retry to delete the file that
            // replaced the directory.
            for (var i = 0; i < 40 && File.Exists(path); i++)
                Thread.Sleep(50);
            Assert.False(File.Exists(path));

            // A file on a mapped drive is retried at its share, as it was first tried.
            var share = TestEnvironment.NewFolder("share");
            var remote = Path.Combine(share, "busy");
            var mapped = new NetworkManager();
            // Maps the share folder to M:, so "M:/busy" below names the same entry as remote.
            mapped.AddConnection(new DorbeVex.Client.Library.Core.NetworkConnection(share, null, "M:"));
            Directory.CreateDirectory(remote);

            new CacheFileRemover(mapped).DeleteFile("M:/busy");
            Directory.Delete(remote);
            File.WriteAllText(remote, "free now");

            for (var i = 0; i < 40 && File.Exists(remote); i++)
                Thread.Sleep(50);
            Assert.False(File.Exists(remote));
        }

        private DataUnit CacheFile(string source)
        {
            var cache = LoadCache();
            var copy = cache.CreateBaseline(new BackupsetFile(source));
            copy.EndBackup();
            return copy;
        }

        private ICache LoadCache()
        {
            return Cache.Load(new EventBus(), DB.Config(), new NetworkManager(), account, new EmptyCancelation(),
                new FingerprintCalculator(new Sha256HashCalculator()));
        }

        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}

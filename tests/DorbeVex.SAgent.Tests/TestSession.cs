using System.IO;
using System.Threading;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Transfer;
using SOS.Client.Core;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Web;

namespace DorbeVex.SAgent.Tests
{
    /// <summary>
    /// A backup session of a signed-in account for the transfer code, without a backup run.
    /// </summary>
    public sealed class TestSession : IBackupSession, IFileReader, IThrottler, IBackupStatistics
    {
        public TestSession(Account account)
        {
            Account = account;
        }

        public Account Account { get; private set; }

        public IEventBus Bus { get; } = new EventBus();

        public INetworkManager NetworkManager { get; } = new NetworkManager();

        public IFingerprintCalculator FingerprintCalculator { get; } = new FingerprintCalculator(new Sha256HashCalculator());

        public BackupType BackupType => BackupType.FileAndFolder;

        public BackupOption BackupOption => BackupOption.Files;

        public IBackupStatistics Statistics => this;

        public IBackupServer BackupServer => Account.BackupServer;

        public IProtectRepository ProtectRepository { get; } = new ProtectRepository(DB.ProtectSync());

        public IFileReader FileReader => this;

        public IThrottler Throttler => this;

        public IBatcher Batcher { get; } = new ExponentialGrowthBatcher(Common.Config.Instance.MaxChunkSize, 32 * 1024, 128 * 1024, 2);

        public ICancelation UserCancelation { get; } = new EmptyCancelation();

        public ICancelation AppCancelation => UserCancelation;

        public ICancelation SessionCancelation => UserCancelation;

        public bool IsUserCanceled => false;

        public CancellationToken BackupTerminationToken => CancellationToken.None;

        public long UploadAndUnchangedSize => 0;

        public bool Exceeds(long additional = 0) => false;

        public Stream Open(DataUnit unit) => unit.OpenRead();

        public bool Exists(string path) => File.Exists(path);

        public bool IsSwitchedOn() => false;

        public void Throttle(int bytes)
        {
        }

        public void ReloadUserSettings(IUserSettings settings)
        {
        }

        public void Dispose()
        {
        }
    }
}

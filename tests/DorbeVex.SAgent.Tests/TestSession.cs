using System;
using System.Collections.Generic;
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
using SOS.Contracts.Infiniscale.ImageStream;
using DorbeVex.Client.Library.Core.FileFolderPolicy;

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

        public Guid BackupSessionId { get; } = Guid.NewGuid();

        public string Id { get; set; }

        public ScheduleTypes ScheduleType => ScheduleTypes.Legacy;

        public DateTime StartTime { get; } = DateTime.Now;

        public DateTime EndTime => default(DateTime);

        public bool IgnorePolicy => false;

        public string CurrentOSUser => null;

        public string CallingProcessName => null;

        public ImageStreamSettings ImageStreamSettings { get; set; }

        public bool IsReportRequired { get; set; }

        public IInfiniscaleServer InfiniscaleServer => null;

        public IInstantSpeedCalculator InstantSpeedCalculator => null;

        public event EventHandler OnServiceShutDown;

        public string Name() => "test";

        public BackupSummary GetSummary() => new BackupSummary();

        public bool IsEndTimeReached(DateTime when) => false;

        public TimeSpan EndTimeLeft(DateTime when) => TimeSpan.Zero;

        public void StopUpload()
        {
        }

        public void ResetCancellationToken()
        {
        }

        public void ServiceShutDown() => OnServiceShutDown?.Invoke(this, EventArgs.Empty);

        public int ProgressPercent => 0;

        public bool IsProgressPercent => false;

        public long UploadedFilesCount => 0;

        public long UploadedFilesSize => 0;

        public long UploadedFilesSizeTransfered => 0;

        public long FailedFilesCount => 0;

        public long FailedFilesSize => 0;

        public long UnchangedFilesCount => 0;

        public long UnchangedFilesSize => 0;

        public long TotalFilesCount => 0;

        public long TotalFilesSize => 0;

        public long BackupsetFilesCount { get; set; }

        public long BackupsetFilesSize { get; set; }

        public long ModifiedFilesCount => 0;

        public long ModifiedFilesSize => 0;

        public bool IsBackupCanceled => false;

        public bool IsBackupFailed => false;

        public bool IsPolicyApplied => false;

        public Exception Exception => null;

        public DateTime DateCreated => StartTime;

        public string BackupSummary => null;

        public Tuple<string, List<string>>[] GetFailedFileGroups(int top = int.MaxValue) => new Tuple<string, List<string>>[0];

        public Tuple<string, List<string>>[] GetWarningFileGroups(int top = int.MaxValue) => new Tuple<string, List<string>>[0];

        public IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetFailedFilesDetails() => new KeyValuePair<string, FailedItemsDetails>[0];

        public IEnumerable<KeyValuePair<string, FailedItemsDetails>> GetWarningFilesDetails() => new KeyValuePair<string, FailedItemsDetails>[0];

        public void AddFail(string itemName, string reason)
        {
        }

        public BackupStateCounters GetCurrentState() => new BackupStateCounters();
    }
}

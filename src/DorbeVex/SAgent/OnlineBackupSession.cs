/*
 * Holds the state of one online backup run and hands it to the backup engine through
 * IBackupSession. The constructor checks its dependencies, subscribes to maintenance messages and
 * works out the end time from the request. It also creates a first cancellation token source.
 * During the run, callers read the account, statistics, throttler and cancellation views;
 * StopUpload cancels the current token, which AppCancelation and SessionCancelation then report.
 * FileReader and NetworkManager are created on first use. Dispose ends the run: it unsubscribes,
 * saves the account's last backup time, raises result events, may email a report and disposes the
 * helpers it owns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using JetBrains.Annotations;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.Common.Localization;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.CM;
using System.Runtime.CompilerServices;
using SOS.Client.Core;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Engine;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Secure;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;

namespace DorbeVex.SAgent
{
	/// <summary>
	/// Besides carrying session state, instances receive MaitenanceStateMessage from the log
	/// manager's event aggregator between construction and Dispose.
	/// </summary>
	public class OnlineBackupSession : IHandle, IHandle<MaitenanceStateMessage>, IBackupSession, IDisposable
	{
		private readonly Account account;

		private readonly BackupOption backupOption;

		private readonly IBatcher batcher;

		private readonly CentralManagementBackupEventSender centralManagementEventSender;

		/// <summary>
		/// Stays default(DateTime) when the request has no end time; IsEndTimeReached and
		/// EndTimeLeft read that default as "no limit".
		/// </summary>
		private readonly DateTime endTime;

		private readonly IEventBus eventBus;

		private readonly IProtectRepository protectRepository;

		private readonly IFingerprintCalculator fingerprintCalculator = new FingerprintCalculator(new Sha256HashCalculator());

		private readonly Request request;

		private readonly DateTime startTime;

		private readonly IBackupStatistics statistics;

		private readonly ICancelation userCancelation;

		/// <summary>
		/// Replaced on every ResetCancellationToken, so code holding an earlier instance keeps
		/// watching the earlier token.
		/// </summary>
		private ICancelation appCancelation;

		private readonly IBackupServer backupServer;

		private readonly IInfiniscaleServer infiniscaleServer;

		private ILog log = Context.I.LogManager.NullLog;

		/// <summary>
		/// Nullable so the getter can fall back to CancellationToken.None; the constructor assigns
		/// a real token through ResetCancellationToken.
		/// </summary>
		private CancellationToken? backupTerminationToken;

		private CancellationTokenSource cancellationTokenSource;

		private IFileReader fileReader;

		private INetworkManager networkManager;

		/// <summary>
		/// Used only by Name, to look up the folder units of an image stream backup.
		/// </summary>
		private readonly IImageStreamRepository imageStreamRepository = new ImageStreamRepository(null, null);

		private readonly Guid backupSessionId;

		private readonly IInstantSpeedCalculator instantSpeedCalculator;

		private readonly IThrottler throttler;

		private bool ignorePolicy;

		private ScheduleTypes scheduleType;

		private ImageStreamSettings imageStreamSettings;

		private bool isReportRequired;

		private Exception authentificationException;

		/// <summary>
		/// Backing delegate for OnServiceShutDown; its add and remove accessors are synchronized on
		/// the instance.
		/// </summary>
		private EventHandler serviceShutDown;

		public OnlineBackupSession([NotNull] Account account, [NotNull] Request request, [NotNull] IBatcher batcher, [NotNull] ICancelation userCancelation, [NotNull] IEventBus eventBus, [NotNull] IProtectRepository protectRepository, [NotNull] IBackupStatistics statistics, [NotNull] IInstantSpeedCalculator instantSpeedCalculator, [NotNull] IThrottler throttler, Guid backupSessionId)
		{
			// Every guard runs before any field is set or the aggregator subscription is made, so
			// a rejected argument leaves no subscription behind.
			Guard.AgainstNull(account, ResourceStringDecoder.ResolveString(-1705434250));
			Guard.AgainstNull(request, ResourceStringDecoder.ResolveString(-1705439540));
			Guard.AgainstNull(batcher, ResourceStringDecoder.ResolveString(-1705439566));
			Guard.AgainstNull(userCancelation, ResourceStringDecoder.ResolveString(-1705439584));
			Guard.AgainstNull(eventBus, ResourceStringDecoder.ResolveString(-1705434037));
			Guard.AgainstNull(protectRepository, ResourceStringDecoder.ResolveString(-1705439586));
			Guard.AgainstNull(instantSpeedCalculator, ResourceStringDecoder.ResolveString(-1705439626));
			Guard.AgainstNull(throttler, ResourceStringDecoder.ResolveString(-1705439659));
			this.backupSessionId = backupSessionId;
			// Dispose is the only place that undoes this subscription.
			Context.I.LogManager.EventAggregator.Subscribe(this);
			this.account = account;
			this.request = request;
			this.userCancelation = userCancelation;
			this.batcher = batcher;
			this.eventBus = eventBus;
			this.protectRepository = protectRepository;
			this.statistics = statistics;
			this.instantSpeedCalculator = instantSpeedCalculator;
			this.throttler = throttler;
			// Server handles are read from the account once, here, and not refreshed later.
			this.backupServer = account.BackupServer;
			this.infiniscaleServer = account.InfiniscaleServer;
			this.centralManagementEventSender = new CentralManagementBackupEventSender(account, statistics, eventBus);
			this.startTime = request.StartTime;
			// Only the time of day of request.EndTime is used. For a start at 22:00 and an end of
			// 06:00, 06:00 - 22:00 gives -16h; since 06:00 <= 22:00, 24h is added, giving 8h, and
			// endTime becomes 06:00 the next day. Equal times give a full 24h window.
			if (request.EndTime != default(DateTime))
			{
				TimeSpan duration = request.EndTime.TimeOfDay - this.startTime.TimeOfDay;
				if (request.EndTime.TimeOfDay <= this.startTime.TimeOfDay)
				{
					duration += new TimeSpan(24, 0, 0);
				}
				this.endTime = this.startTime + duration;
			}
			this.backupOption = BackupOptionHelper.From(request.Type);
			this.SetIgnorePolicy(request.IgnorePolicy);
			// Creates the first token source, so BackupTerminationToken, AppCancelation and
			// SessionCancelation are usable right after construction.
			this.ResetCancellationToken();
		}

		public bool IgnorePolicy
		{
			get
			{
				return this.ignorePolicy;
			}
		}

		/// <summary>
		/// The constructor is the only caller, so IgnorePolicy stays fixed for the life of the
		/// session.
		/// </summary>
		private void SetIgnorePolicy(bool value)
		{
			this.ignorePolicy = value;
		}

		public ILog Log
		{
			get
			{
				return this.log;
			}
			set
			{
				// Keeps log non-null; it starts as NullLog, so logging needs no null checks.
				if (value == null)
				{
					throw new ArgumentNullException(ResourceStringDecoder.ResolveString(-1705427041));
				}
				this.log = value;
			}
		}

		public IInfiniscaleServer InfiniscaleServer
		{
			get
			{
				return this.infiniscaleServer;
			}
		}

		public IEventBus Bus
		{
			get
			{
				return this.eventBus;
			}
		}

		public BackupType BackupType
		{
			get
			{
				return this.request.Type;
			}
		}

		public ScheduleTypes ScheduleType
		{
			get
			{
				return this.scheduleType;
			}
			set
			{
				this.scheduleType = value;
			}
		}

		public string Id
		{
			get
			{
				return this.request.Id;
			}
			set
			{
				// Writes through to the request, so the new Id is also seen by anything else
				// holding the same Request object.
				this.request.Id = value;
			}
		}

		public Guid BackupSessionId
		{
			get
			{
				return this.backupSessionId;
			}
		}

		public BackupOption BackupOption
		{
			get
			{
				return this.backupOption;
			}
		}

		public DateTime StartTime
		{
			get
			{
				return this.startTime;
			}
		}

		public DateTime EndTime
		{
			get
			{
				return this.endTime;
			}
		}

		/// <summary>
		///   Checks whether backup 'end time' has been defined and is reached.
		/// </summary>
		/// <param name="when">Value representing the current time.</param>
		/// <returns>True when 'end time' is defined and reached, otherwise false.</returns>
		public bool IsEndTimeReached(DateTime when)
		{
			// The comparison is inclusive: with endTime at 06:00 and when exactly 06:00, the
			// result is true.
			return this.endTime != default(DateTime) && when >= this.endTime;
		}

		/// <summary>
		///   Calculates missing time before backup 'end time'.
		/// </summary>
		/// <param name="when">Value representing the current time.</param>
		/// <returns>returns missing time before backup 'end time'.</returns>
		public TimeSpan EndTimeLeft(DateTime when)
		{
			// Returns zero both when there is no end time and when it has passed, so
			// IsEndTimeReached is needed to tell the two apart. For an endTime of 06:00 and a when
			// of 05:30, the result is 30 minutes.
			TimeSpan result;
			if (this.endTime == default(DateTime))
			{
				result = default(TimeSpan);
			}
			else
			{
				if (when > this.endTime)
				{
					result = default(TimeSpan);
				}
				else
				{
					result = this.endTime - when;
				}
			}
			return result;
		}

		public Account Account
		{
			get
			{
				return this.account;
			}
		}

		public IBatcher Batcher
		{
			get
			{
				return this.batcher;
			}
		}

		public IProtectRepository ProtectRepository
		{
			get
			{
				return this.protectRepository;
			}
		}

		public IBackupStatistics Statistics
		{
			get
			{
				return this.statistics;
			}
		}

		public IFingerprintCalculator FingerprintCalculator
		{
			get
			{
				return this.fingerprintCalculator;
			}
		}

		public string CurrentOSUser
		{
			get
			{
				return this.request.WindowsUser;
			}
		}

		public string CallingProcessName
		{
			get
			{
				return this.request.CallingProcessName;
			}
		}

		public CancellationToken BackupTerminationToken
		{
			get
			{
				return this.backupTerminationToken ?? CancellationToken.None;
			}
			set
			{
				this.backupTerminationToken = value;
			}
		}

		public ImageStreamSettings ImageStreamSettings
		{
			get
			{
				return this.imageStreamSettings;
			}
			set
			{
				this.imageStreamSettings = value;
			}
		}

		public bool IsUserCanceled
		{
			get
			{
				return this.userCancelation.IsCanceled();
			}
		}

		public ICancelation UserCancelation
		{
			get
			{
				return this.userCancelation;
			}
		}

		public ICancelation AppCancelation
		{
			get
			{
				return this.appCancelation;
			}
		}

		public ICancelation SessionCancelation
		{
			get
			{
				// A new combination is built on each read from the current appCancelation. It
				// reports canceled once either the user cancelation or the session token has been
				// canceled.
				return new CombinedCancelation(this.userCancelation, this.appCancelation);
			}
		}

		public bool IsReportRequired
		{
			get
			{
				return this.isReportRequired;
			}
			set
			{
				this.isReportRequired = value;
			}
		}

		public IThrottler Throttler
		{
			get
			{
				return this.throttler;
			}
		}

		public IFileReader FileReader
		{
			get
			{
				// Creating the reader also forces NetworkManager into existence, because the
				// reader is built over it.
				if (this.fileReader == null)
				{
					this.fileReader = new RetryingFileReader(this.NetworkManager);
				}
				return this.fileReader;
			}
		}

		public INetworkManager NetworkManager
		{
			get
			{
				if (this.networkManager == null)
				{
					// Built from the request's network shares on first use; Dispose disposes it
					// only if it was created.
					this.networkManager = new NetworkManager(this.request.NetShares);
				}
				return this.networkManager;
			}
		}

		/// <summary>
		///   Gets backup summary.
		/// </summary>
		public BackupSummary GetSummary()
		{
			// FilesTotal takes the larger of the two counters, separately for count and size. For
			// example, 120 total files against 150 backupset files gives 150, while the two sizes
			// are compared on their own.
			return new BackupSummary
			{
				AccountName = this.Account.Login,
				BackupType = this.BackupType,
				BackupTypeDescription = BackupOptionDescription.Get(this.BackupOption),
				StartTime = this.StartTime,
				EndTime = this.EndTime,
				FilesTotal = new CountSize
				{
					Count = Math.Max(this.Statistics.TotalFilesCount, this.statistics.BackupsetFilesCount),
					Size = Math.Max(this.Statistics.TotalFilesSize, this.statistics.BackupsetFilesSize)
				},
				FilesUnchanged = new CountSize
				{
					Count = this.statistics.UnchangedFilesCount,
					Size = this.statistics.UnchangedFilesSize
				},
				FilesProtected = new CountSize
				{
					Count = this.statistics.UploadedFilesCount,
					Size = this.statistics.UploadedFilesSize
				},
				FilesFailed = new CountSize
				{
					Count = this.statistics.FailedFilesCount,
					Size = this.statistics.FailedFilesSize
				},
				ProgressPercent = this.statistics.ProgressPercent,
				IsProgressPercent = this.statistics.IsProgressPercent
			};
		}

		public IBackupServer BackupServer
		{
			get
			{
				return this.backupServer;
			}
		}

		public bool Exceeds(long additional = 0L)
		{
			bool result;
			// When the account allows uploading past its size, the check never reports excess.
			if (this.account.AllowUploadOverAccountSize)
			{
				result = false;
			}
			else
			{
				// With an AccountSize of 100 GB, 90 GB unchanged and 15 GB additional, 105 > 100
				// gives true; a sum exactly equal to AccountSize gives false.
				result = (additional + this.statistics.UnchangedFilesSize > this.account.AccountSize);
			}
			return result;
		}

		public IInstantSpeedCalculator InstantSpeedCalculator
		{
			get
			{
				return this.instantSpeedCalculator;
			}
		}

		public Exception AuthentificationException
		{
			get
			{
				return this.authentificationException;
			}
			set
			{
				this.authentificationException = value;
			}
		}

		/// <summary>
		///   Builds backup session name using backup type and other info. Can be used by end users.
		/// </summary>
		/// <returns>backup session name</returns>
		public string Name()
		{
			// FinalBackupType reduces the request type first. FileAndFolder gets its own online
			// label; other types use their Description.
			BackupType backupType = this.request.Type.FinalBackupType();
			string typeName = (backupType == BackupType.FileAndFolder) ? Resources.BackupTypes_FileFolderOnline : backupType.Description();
			string name = string.Format(Resources.OnlineBackupSession_Name__0__backup, typeName);
			// Only image stream backups with an Id look up folder units; an empty unit list keeps
			// the plain name.
			if (backupType == BackupType.ImageStream && !string.IsNullOrEmpty(this.Id))
			{
				List<ImageStreamFolderUnit> units = this.imageStreamRepository.Load(this.Account, this.ImageStreamSettings, this.Id);
				if (units.Count > 0)
				{
					name = string.Format(Resources.OnlineBackupSession_Name__0__for_folder___1__, name, units[0].PathWeak());
				}
			}
			return name;
		}

		public void Dispose()
		{
			// Undoes the constructor's subscription, so a finished session gets no more
			// maintenance messages.
			Context.I.LogManager.EventAggregator.Unsubscribe(this);
			// The last backup time is saved whatever the outcome: canceled, failed or completed.
			this.account.LastBackupTime = DateTime.Now;
			AccountRepository.Save(this.account);
			if (this.IsUserCanceled)
			{
				this.eventBus.Event<Warn>().Raise(Resources.BackupCancelled);
				// An empty path with status Cancelled signals the cancellation of the run, not of
				// one file.
				this.eventBus.Event<FileStatusChanged>().Raise(string.Empty, FileStatus.Cancelled);
			}
			if (this.statistics.FailedFilesCount > 0L)
			{
				string message = string.Format(Resources.OnlineBackupSession_Dispose_Failed_to_backup__0__file_s__1__See_more_details_in_backup_session_info_EventMsg, this.statistics.FailedFilesCount, this.statistics.FailedFilesSize.ToSizeString());
				this.eventBus.Event<Error>().Raise(message);
			}
			bool reportWanted = true;
			// Disk image, system state and VMware runs report only when IsReportRequired was set
			// or the user canceled; all other types stay eligible.
			if (this.request.Type.HasAny(BackupType.DiskImage | BackupType.SystemState | BackupType.VMware))
			{
				reportWanted = (this.IsReportRequired || this.IsUserCanceled);
			}
			if (BuildSettings.BackupReportsEnabled && this.account.SendEmailReport && this.account.HasEmail && reportWanted)
			{
				string applicationCaptionBranded = ApplicationSettings.ApplicationCaptionBranded;
				OnlineBackupEmailReport emailMessage = new OnlineBackupEmailReport(this.statistics, this.request.Credo.Login, applicationCaptionBranded)
				{
					Subject = string.Format(ResourceStringDecoder.ResolveString(-1705439675),
						applicationCaptionBranded,
						Resources.OnlineBackupSession_Dispose_Report,
						Environment.MachineName,
						this.request.Credo.Login,
						this.Name()),
					BackupName = this.Name()
				};
				// Account information is refreshed before sending, and the send result is raised
				// as Info on success or Warn on failure.
				this.account.RefreshInformation(false);
				if (EmailSender.Send(emailMessage, this.account))
				{
					this.eventBus.Event<Info>().Raise(string.Format(Resources.OnlineBackupSession_Dispose_Email_report_is_sent_to___0__EventMsg, this.account.Email));
				}
				else
				{
					this.eventBus.Event<Warn>().Raise(string.Format(Resources.OnlineBackupSession_Dispose_Failed_to_send_email_to___0__EventMsg, this.account.Email));
				}
			}
			if (this.centralManagementEventSender != null)
			{
				// Releases helpers the session created itself; the network manager exists only if
				// something used it.
				this.centralManagementEventSender.Dispose();
			}
			if (this.networkManager != null)
			{
				this.networkManager.Dispose();
			}
			// The completion message is raised only when the user did not cancel and the end time
			// has not been reached at disposal.
			if (!this.IsUserCanceled && !this.IsEndTimeReached(DateTime.Now))
			{
				string msg = string.Format(Resources.OnlineBackupSession_Dispose__0__for__1__completed_, this.Name(), this.request.Credo.Login);
				this.eventBus.Event<Info>().Raise(msg);
			}
			// The speed calculator comes from the caller but is disposed here, so it must not be
			// reused after the session ends.
			this.instantSpeedCalculator.Dispose();
		}

		public void StopUpload()
		{
			this.log.Warn(ResourceStringDecoder.ResolveString(-1705439707));
			// The stack trace records in the log who requested the stop.
			this.log.Warn(new StackTrace().ToString());
			// Only the session token is canceled; userCancelation is untouched, so IsUserCanceled
			// stays false and Dispose does not report a user cancellation.
			this.cancellationTokenSource.Cancel();
		}

		public event EventHandler OnServiceShutDown
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.serviceShutDown = (EventHandler)Delegate.Combine(this.serviceShutDown, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.serviceShutDown = (EventHandler)Delegate.Remove(this.serviceShutDown, value);
			}
		}

		public void ServiceShutDown()
		{
			// Copying the delegate to a local first means a concurrent remove cannot null it
			// between the check and the call.
			EventHandler eventHandler = this.serviceShutDown;
			if (eventHandler != null)
			{
				eventHandler(this, EventArgs.Empty);
			}
		}

		public void ResetCancellationToken()
		{
			// Tokens and AppCancelation instances obtained before this call stay tied to the
			// previous source, so a later StopUpload does not cancel them.
			this.cancellationTokenSource = new CancellationTokenSource();
			this.BackupTerminationToken = this.cancellationTokenSource.Token;
			this.appCancelation = new TokenCancelation(this.BackupTerminationToken);
		}

		public void Handle(MaitenanceStateMessage message)
		{
			// Started raises the please-wait message and Completed raises the completed message;
			// any other state throws ArgumentOutOfRangeException. The application culture is set
			// first, so the resource strings are localized on the thread that delivers the
			// message.
			MaitenanceStateMessage.States state = message.State;
			if (state != MaitenanceStateMessage.States.Started)
			{
				if (state != MaitenanceStateMessage.States.Completed)
				{
					throw new ArgumentOutOfRangeException();
				}
				LocalizationManager.SetAppCultureToCurrentThread();
				this.eventBus.Event<Info>().Raise(Resources.MaintenanceCompleted);
			}
			else
			{
				LocalizationManager.SetAppCultureToCurrentThread();
				this.eventBus.Event<Info>().Raise(Resources.MaintenancePleaseWait);
			}
		}

		/// <summary>
		/// Ors two cancellations; the first is checked before the second.
		/// </summary>
		private sealed class CombinedCancelation : ICancelation
		{
			private readonly ICancelation first;

			private readonly ICancelation second;

			public CombinedCancelation(ICancelation first, ICancelation second)
			{
				this.first = first;
				this.second = second;
			}

			public bool IsCanceled()
			{
				return this.first.IsCanceled() || this.second.IsCanceled();
			}
		}

		/// <summary>
		/// Polls the token's IsCancellationRequested instead of registering a callback.
		/// </summary>
		private sealed class TokenCancelation : ICancelation
		{
			private CancellationToken token;

			public TokenCancelation(CancellationToken token)
			{
				this.token = token;
			}

			public bool IsCanceled()
			{
				return this.token.IsCancellationRequested;
			}
		}
	}
}

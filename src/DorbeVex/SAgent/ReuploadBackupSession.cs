/*
 * Implements IBackupSession for a re-upload by wrapping an owner session. Most members simply
 * forward to that owner, but the event bus is the one passed in and BackupOption is always
 * ReUpload. Schedule, timing, id, report and summary members throw NotSupportedException. The
 * end-time, quota and size checks return fixed values (false or zero), so these limits never stop
 * a re-upload. Only the termination-token setter and the shutdown event change the owner's state.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using SOS.Client.Core;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.ImageStream;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.LocalBackup;
using DorbeVex.Client.Library.Core.Throttling;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
    public class ReuploadBackupSession : IBackupSession, IDisposable
    {
        private readonly IEventBus _eventBus;
        /// <summary>
        /// Owner session that supplies the account, servers, cancellations, throttling and other
        /// shared services. Both constructor arguments are guarded against null.
        /// </summary>
        private readonly IBackupSession _ownerSession;

        public ReuploadBackupSession([NotNull] IEventBus eventBus,
            [NotNull] IBackupSession ownerSession)
        {
            Guard.AgainstNull(eventBus, nameof(eventBus));
            Guard.AgainstNull(ownerSession, nameof(ownerSession));
            _ownerSession = ownerSession;
            _eventBus = eventBus;
        }

        /// <summary>
        /// Does nothing; the owner session is left for its creator to dispose.
        /// </summary>
        public void Dispose()
        {
        }

        public Guid BackupSessionId
        {
            get { return _ownerSession.BackupSessionId; }
        }

        public string Name()
        {
            return _ownerSession.Name();
        }

        public IInfiniscaleServer InfiniscaleServer
        {
            get { return _ownerSession.InfiniscaleServer; }
        }

        public ILocalBackupServer LocalBackupServer
        {
            // No local backup server is available to a re-upload, so callers must handle null
            // here.
            get { return null; }
        }

        /// <summary>
        /// Events go to the bus given to the constructor, not to the owner's bus.
        /// </summary>
        public IEventBus Bus
        {
            get { return _eventBus; }
        }

        public Account Account
        {
            get { return _ownerSession.Account; }
        }

        public IBatcher Batcher
        {
            get { return _ownerSession.Batcher; }
        }

        public IProtectRepository ProtectRepository
        {
            get { return _ownerSession.ProtectRepository; }
        }

        public bool IsUserCanceled
        {
            get { return _ownerSession.IsUserCanceled; }
        }

        public ICancelation UserCancelation
        {
            get { return _ownerSession.UserCancelation; }
        }

        public ICancelation AppCancelation
        {
            get { return _ownerSession.AppCancelation; }
        }

        public BackupType BackupType
        {
            get { return _ownerSession.BackupType; }
        }

        public ScheduleTypes ScheduleType
        {
            get { throw new NotSupportedException(); }
        }

        public string Id
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public BackupOption BackupOption
        {
            // ApplyRetentionPolicyInternal has no case for ReUpload, so with this session it finds
            // no backup set and returns after a warning.
            get { return BackupOption.ReUpload; }
        }

        public DateTime StartTime
        {
            get { throw new NotSupportedException(); }
        }

        public DateTime EndTime
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsEndTimeReached(DateTime when)
        {
            return false;
        }

        public TimeSpan EndTimeLeft(DateTime when)
        {
            return default(TimeSpan);
        }

        public ICancelation SessionCancelation
        {
            get { return _ownerSession.SessionCancelation; }
        }

        public bool IsReportRequired
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool Exceeds(long additional = 0)
        {
            return false;
        }

        public IInstantSpeedCalculator InstantSpeedCalculator
        {
            get { return _ownerSession.InstantSpeedCalculator; }
        }

        public IThrottler Throttler
        {
            get { return _ownerSession.Throttler; }
        }

        /// <summary>
        /// The setter is private and nothing here assigns it, so this stays null.
        /// </summary>
        public IBackupStatistics Statistics { get; private set; }

        public long ProcessedSize
        {
            get { return 0; }
        }

        public IFingerprintCalculator FingerprintCalculator
        {
            get { return _ownerSession.FingerprintCalculator; }
        }

        public string CurrentOSUser
        {
            get { return _ownerSession.CurrentOSUser; }
        }

        public string CallingProcessName
        {
            get { return _ownerSession.CallingProcessName; }
        }

        /// <summary>
        /// The setter writes through to the owner, so replacing the token here also replaces the
        /// owner's token.
        /// </summary>
        public CancellationToken BackupTerminationToken
        {
            get { return _ownerSession.BackupTerminationToken; }
            set { _ownerSession.BackupTerminationToken = value; }
        }

        /// <summary>
        /// These two properties are stored on this wrapper only and are not shared with the owner.
        /// </summary>
        public ImageStreamSettings ImageStreamSettings { get; set; }

        public Exception AuthentificationException { get; set; }

        public bool IgnorePolicy
        {
            get { return false; }
        }

        public void StopUpload()
        {
            _ownerSession.StopUpload();
        }

        /// <summary>
        /// Handlers attach directly to the owner's event, so they fire whenever the owner shuts
        /// down, even after this wrapper is discarded.
        /// </summary>
        public event EventHandler OnServiceShutDown
        {
            add { _ownerSession.OnServiceShutDown += value; }
            remove { _ownerSession.OnServiceShutDown -= value; }
        }

        public void ServiceShutDown()
        {
            _ownerSession.ServiceShutDown();
        }

        public void ResetCancellationToken()
        {
            _ownerSession.ResetCancellationToken();
        }

        public IFileReader FileReader
        {
            get { return _ownerSession.FileReader; }
        }

        public INetworkManager NetworkManager
        {
            get { return _ownerSession.NetworkManager; }
        }

        public BackupSummary GetSummary()
        {
            throw new NotSupportedException();
        }

        public IBackupServer BackupServer
        {
            get { return _ownerSession.BackupServer; }
        }
    }
}

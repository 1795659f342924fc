/*
 * Runs a recovery-info refresh as a queued job. It subscribes itself to the account's recovery
 * service events, starts the refresh and blocks until the refresh ends, then unsubscribes. Refresh
 * progress counts are copied into the session and pushed to callbacks. An error finish message
 * stores its text, so the base job ends in the Error state.
 */
using Caliburn.Micro;
using SOS.Client.Core.DataContracts.Update;
using SOS.Client.Core.EventBus;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Common;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.SDK;
using DorbeVex.SAgent.SDK.WcfExportWriters;

namespace DorbeVex.SAgent.Jobs.Implementations
{
	public class RefreshRecoveryInfoJob :
		Job<RefreshRecoveryInfoJobSessionContract, RunRefreshRecoveryInfoJobRequest, JobEventsContract>,
		IHandle,
		IHandle<RecoveryServiceProgressMessage>,
		IHandle<RecoveryServiceFinishedMessage>
	{
		public RefreshRecoveryInfoJob(RunRefreshRecoveryInfoJobRequest jobRequest, Account account, CallbackManager callbackManager, IEventBus eventBus)
			: base(jobRequest, account, callbackManager, eventBus)
		{
		}

		protected override void ExecuteInternal()
		{
			RecoveryService service = RecoveryService.Get(Account);
			try
			{
				service.Events.Subscribe(this);
				// Registered before the blocking start, so a cancel during the wait stops the
				// service refresh. If the token is already cancelled, CancellationToken runs the
				// callback at once.
				CancelationToken.Register(() => service.StopRefresh().Wait());
				service.StartRefresh(null).Wait();
			}
			finally
			{
				// Runs in finally, so the job stops receiving service messages even when
				// StartRefresh throws.
				service.Events.Unsubscribe(this);
			}
		}

		public void Handle(RecoveryServiceProgressMessage message)
		{
			// Only refresh progress is reported; other operation types are ignored.
			if (message.OperationType == RecoveryServiceProgressMessage.OperationTypes.Refresh)
			{
				Session.RefreshedCount = message.Count;
				OnProgress();
			}
		}

		public void Handle(RecoveryServiceFinishedMessage message)
		{
			if (message.OperationType == RecoveryServiceFinishedMessage.OperationTypes.Error)
			{
				Session.ErrorMessage = message.Error;
			}
		}
	}
}

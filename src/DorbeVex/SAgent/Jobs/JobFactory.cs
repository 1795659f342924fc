/*
 * Turns a run-job request into the matching job by testing its runtime type against each known
 * request type in turn; the event bus given at construction is passed to every job.
 */
using System;
using SOS.Client.Core.EventBus;
using SOS.Common.Logging;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Common;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Jobs.Implementations;
using DorbeVex.SAgent.SDK;

namespace DorbeVex.SAgent.Jobs
{
	public class JobFactory : IJobFactory
	{
		private readonly IEventBus _eventBus;

		public JobFactory(IEventBus eventBus)
		{
			_eventBus = eventBus;
		}

		public IJob CreateJob(RunJobRequest jobRequest, Account account, CallbackManager callbackManager)
		{
			Guard.AgainstNull(jobRequest, nameof(jobRequest));
			Guard.AgainstNull(account, nameof(account));
			Guard.AgainstNull(callbackManager, nameof(callbackManager));
			// The first cast that succeeds wins, so if one request type derives from another, the
			// order of these checks decides which job is built.
			var refreshRecoveryInfoJobRequest = jobRequest as RunRefreshRecoveryInfoJobRequest;
			if (refreshRecoveryInfoJobRequest != null)
			{
				return new RefreshRecoveryInfoJob(refreshRecoveryInfoJobRequest, account, callbackManager, _eventBus);
			}

			var recoveryJobRequest = jobRequest as RunRecoveryJobRequest;
			if (recoveryJobRequest != null)
			{
				return new RecoveryJob(recoveryJobRequest, account, callbackManager, _eventBus);
			}

            var scanNtfsVolumeJobRequest = jobRequest as ScanNtfsVolumeJobRequest;
		    if (scanNtfsVolumeJobRequest != null)
		    {
                return new ScanNtfsVolumeJob(scanNtfsVolumeJobRequest, account, callbackManager, _eventBus);
            }

			// Any other request type is rejected, so each new job kind needs its own branch above.
			throw new ArgumentOutOfRangeException(nameof(jobRequest));
		}
	}
}

/*
 * Base for agent jobs: holds one job's session record, its request and its account, and reports
 * the job's life to clients through the callback manager. Execute runs OnStart, then the
 * subclass's ExecuteInternal unless the job was cancelled first, and always ends in OnComplete.
 * OnComplete settles the final state and flushes queued events. Cancel may be called from another
 * thread; it flags the shared token that ExecuteInternal checks. Events queued with OnEvent are
 * batched into one TEvents contract per send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using SOS.Client.Core.EventBus;
using SOS.Common.Logging;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Common;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.SDK;
using DorbeVex.SAgent.SDK.WcfExportWriters;

namespace DorbeVex.SAgent.Jobs
{
	public abstract class Job<TSession, TRequest, TEvents> : IJob
		where TSession : JobSessionContract, new()
		where TRequest: RunJobRequest
		where TEvents : JobEventsContract, new()
	{
		private readonly CallbackManager _callbackManager;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private readonly ConcurrentQueue<JobEventContract> _events = new ConcurrentQueue<JobEventContract>();
		private readonly ExecutionThrottler _executionThrottler = new ExecutionThrottler(TimeSpan.FromSeconds(1), null);
		private readonly TRequest _jobRequest;
		private readonly IEventBus _eventBus;
		private readonly TSession _session;
		private readonly Account _account;

		protected abstract void ExecuteInternal();

		protected Job(TRequest jobRequest, Account account, CallbackManager callbackManager, IEventBus eventBus)
		{
			// The id is made here, so a job has its id and Scheduled state as soon as it is
			// constructed, before it is queued.
			_session = new TSession
				{
				    JobId = Guid.NewGuid().ToString(),
				    State = SessionStateContract.Scheduled,
				    CreatedUtc = DateTime.UtcNow
				};
			_callbackManager = callbackManager;
			Guard.AgainstNull(jobRequest, nameof(jobRequest));
			Guard.AgainstNull(eventBus, nameof(eventBus));
			Guard.AgainstNull(account, nameof(account));
			_account = account;
			_eventBus = eventBus;
			_jobRequest = jobRequest;
			_session.AccountLogin = account.Login;
		}

		public string Id => _session.JobId;

		protected TRequest Request => _jobRequest;

		RunJobRequest IJob.Request => Request;

		protected IEventBus EventBus => _eventBus;

		protected TSession Session => _session;

		public virtual JobSessionContract GetJobSession()
		{
			return _session;
		}

		public Account Account => _account;

		public void Execute()
		{
			try
			{
				OnStart();

				// A job cancelled while still queued still goes through OnStart, so clients see
				// JobStarted and then JobCompleted with state Canceled, and ExecuteInternal never
				// runs.
				if (!CancelationToken.IsCancellationRequested)
				{
					ExecuteInternal();
				}
			}
			catch (Exception exception)
			{
				// Only the message is stored; OnComplete marks the job Error from it unless it was
				// cancelled.
				Session.ErrorMessage = exception.Message;
			}
			finally
			{
				OnComplete();
			}
		}

		public void Cancel()
		{
			// State is set before the token fires, so a GetJobSession call made during the cancel
			// already sees Canceled.
			Session.State = SessionStateContract.Canceled;
			_cancellationTokenSource.Cancel();
			CancelInternal();
		}

		protected virtual void CancelInternal()
		{
		}

		protected CancellationToken CancelationToken => _cancellationTokenSource.Token;

		private void OnStart()
		{
			Session.State = SessionStateContract.Running;
			Session.StartedUtc = DateTime.UtcNow;
			JobSessionContract jobSessionContract = GetJobSession();

			// Start and progress callbacks go to Request.Identity, while the completion callback
			// goes to the session's AccountLogin.
			_callbackManager.SendCallbacks(callback => callback.JobStarted(jobSessionContract), Request.Identity);
		}

		protected void OnProgress()
		{
			JobSessionContract jobSessionContract = GetJobSession();
			_callbackManager.SendCallbacks(callback => callback.JobProgress(jobSessionContract), Request.Identity);
		}

		protected void OnEvents(TEvents events)
		{
			_callbackManager.SendCallbacks(callback => callback.JobEvents(events), Request.Identity);
		}

		protected void OnEvent([CanBeNull]JobEventContract jobEvent, bool force)
		{
			if (jobEvent != null)
			{
				_events.Enqueue(jobEvent);
			}

			// The drain runs through a throttler built with a one-second span. The force flag is
			// passed through, and OnComplete passes true so the last events are sent.
			_executionThrottler.Execute(() =>
				{
					var events = new List<JobEventContract>();
					JobEventContract result;
					// Everything queued by any thread up to now is drained into one batch; an
					// empty queue sends nothing.
					while (_events.TryDequeue(out result))
					{
						events.Add(result);
					}

					if (EmptyChecks.HasItems(events))
					{
						TEvents eventsContract = CreateEventsContract();
						eventsContract.Events = events.ToArray();
						OnEvents(eventsContract);
					}
				},
				force);
		}

		protected virtual TEvents CreateEventsContract()
		{
			TEvents eventsContract = new TEvents();
			eventsContract.AccountLogin = Session.AccountLogin;
			eventsContract.CompletedUtc = Session.CompletedUtc;
			eventsContract.CreatedUtc = Session.CreatedUtc;
			// Error text is never copied into event contracts; it reaches clients only through the
			// session.
			eventsContract.ErrorMessage = null;
			eventsContract.JobId = Session.JobId;
			eventsContract.ProgressPercentage = Session.ProgressPercentage;
			eventsContract.StartedUtc = Session.StartedUtc;
			eventsContract.State = Session.State;
			return eventsContract;
		}

		private void OnComplete()
		{
			// Cancellation outranks an error: a job that threw after being cancelled ends
			// Canceled, not Error.
			if (CancelationToken.IsCancellationRequested)
			{
				Session.State = SessionStateContract.Canceled;
			}
			else if(Session.State != SessionStateContract.Error)
			{
				// An Error state already set stays. Otherwise any stored error message means
				// Error, and a null or empty one means Success.
				Session.State = string.IsNullOrEmpty(Session.ErrorMessage) ? SessionStateContract.Success : SessionStateContract.Error;
			}

			Session.CompletedUtc = DateTime.UtcNow;

			JobSessionContract jobSessionContract = GetJobSession();

			OnEvent(null /*flush events*/, true);
			_callbackManager.SendCallbacks(callback => callback.JobCompleted(jobSessionContract), jobSessionContract.AccountLogin);
		}

		public void Dispose()
		{
			DisposeInternal();
		}

		protected virtual void DisposeInternal()
		{
		}

		public virtual bool IsSameRequest(RunJobRequest otherRequest, Account otherAccount)
		{
			// This is an exact type match: a request of a type derived from TRequest does not
			// count as the same.
			if (otherRequest.GetType() != typeof(TRequest))
			{
				return false;
			}

			// Two requests of the matching type are the same only when both accounts have equal
			// credentials; the requests' own fields are not compared.
			return Account.Credentials.Equals(otherAccount.Credentials);
		}
	}
}

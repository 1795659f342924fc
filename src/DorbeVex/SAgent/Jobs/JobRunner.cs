/*
 * Runs queued jobs one at a time on a single background task, and lets service calls queue, list
 * and cancel them. Start must run before any other member, since each one reads the cancellation
 * source that Start creates. Stop cancels that source, cancels and disposes the queued jobs, and
 * waits for the runner task. The runner polls the queue and takes each job out before running it,
 * so the running job is held apart in _activeJob, which GetJobs and CancelJob read from other
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Secure;
using SOS.Common.DataContracts;
using SOS.Common.Logging;
using SOS.Operations;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.Faults;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.SDK;

namespace DorbeVex.SAgent.Jobs
{
	public class JobRunner : Logged, IJobRunner
	{
		private IJob _activeJob;
		private Task _runnerTask;
		private CancellationTokenSource _cancellationTokenSource;

		private readonly ConcurrentQueue<IJob> _queue = new ConcurrentQueue<IJob>();

		private readonly CallbackManager _callbackManager;
		private readonly IJobFactory _jobFactory;
		private readonly SdkAuthProvider _authProvider;

		public JobRunner(CallbackManager callbackManager, IJobFactory jobFactory, SdkAuthProvider authProvider)
		{
			_callbackManager = callbackManager;
			_jobFactory = jobFactory;
			_authProvider = authProvider;
		}

		public void Start()
		{
			_cancellationTokenSource = new CancellationTokenSource();
			var parentOperation = Operation.Current;
			_runnerTask = Task.Factory.StartNew(() =>
			{
				// The caller's operation context is copied onto the task's thread so that logging
				// inside jobs nests under it.
				Operation.Current = parentOperation;

				for(;;)
				{
					if(_cancellationTokenSource.IsCancellationRequested)
					{
						return;
					}

					while (_queue.TryDequeue(out _activeJob))
					{
						using(_activeJob)
						{
							// A job dequeued after Stop is disposed by the using block without
							// being executed.
							if (_cancellationTokenSource.IsCancellationRequested)
							{
								return;
							}

							using (var operation = this.Operation($"Running job. {_activeJob}", log: Log))
							{
								try
								{
									_activeJob.Execute();
								}
								catch (Exception e)
								{
									operation.Error(e, "Job with id={0} unable to finish", _activeJob.Id);
								}
								finally
								{
									_activeJob = null;
								}
							}
						}
					}

					// Polls every 100 ms while idle, so a stop ends the wait within one interval.
					while (!_queue.Any() && !_cancellationTokenSource.IsCancellationRequested)
					{
						Thread.Sleep(100);
					}
				}
			});
		}

		public void Stop()
		{
			_cancellationTokenSource.Cancel();

			foreach (IJob job in _queue)
			{
				job.Cancel();
				job.Dispose();
			}

			if (_runnerTask != null)
			{
				// Blocks until a running job's Execute returns, since Stop does not cancel the
				// active job.
				_runnerTask.Wait();
				_runnerTask = null;
			}
		}

		public JobSessionContract QueueJob<T>(T jobRequest) where T : RunJobRequest
		{
			if (_cancellationTokenSource.IsCancellationRequested)
			{
				throw new FaultException<SDKIsStopped>(new SDKIsStopped(), new FaultReason("SDK is stopped by SDK control command"));
			}

			Account account = _authProvider.GetAccount(jobRequest.Identity);

			// Duplicates are looked for only among queued jobs, not the running one, so a matching
			// request can run twice. The look and the enqueue are one step for concurrent calls.
			lock (_queue)
			{
				// IsSameRequest is asked of each queued job; ScanNtfsVolumeJob always answers
				// false, so such requests are never merged.
				IJob existingJob = _queue.FirstOrDefault(e => e.IsSameRequest(jobRequest, account));
				if (existingJob != null)
				{
					return existingJob.GetJobSession();
				}

				IJob job = _jobFactory.CreateJob(jobRequest, account, _callbackManager);
				EnqueueJob(job);
				return job.GetJobSession();
			}
		}

		public JobSessionContract[] GetJobs(ICredentialsProvider credentialsProvider = null)
		{
			if (_cancellationTokenSource.IsCancellationRequested)
			{
				throw new FaultException<SDKIsStopped>(new SDKIsStopped(), new FaultReason("SDK is stopped by SDK control command"));
			}

			// The running job was taken out of the queue, so it is listed first on its own.
			return new[] { _activeJob }.Where(e => e != null).Concat(_queue)
				.Where(e => credentialsProvider == null || Equals(e.Account.Credentials, credentialsProvider.Credentials))
				.Select(e => e.GetJobSession())
				.ToArray();
		}

		public void CancelJob(string jobId)
		{
			if (_cancellationTokenSource.IsCancellationRequested)
			{
				return;
			}

			// Read once into a local, since the runner may set _activeJob to null or to another
			// job between the check and the call.
			IJob activeJob = _activeJob;
			if (activeJob != null && activeJob.Id == jobId)
			{
				activeJob.Cancel();
				return;
			}

			IJob job = _queue.FirstOrDefault(e => e.Id == jobId);
			// An unknown id is ignored. A cancelled queued job stays in the queue and is still run
			// through Execute, which skips its work.
			job?.Cancel();
		}

		private void EnqueueJob(IJob job)
		{
			// Checked again here because a stop can happen between QueueJob's first check and the
			// enqueue.
			if (_cancellationTokenSource.IsCancellationRequested)
			{
				throw new FaultException<SDKIsStopped>(new SDKIsStopped(), new FaultReason("SDK is stopped by SDK control command"));
			}

			_queue.Enqueue(job);
		}
	}
}

/*
 * Starts and stops job processing, queues typed run requests and returns their sessions, lists
 * sessions with an optional credentials provider, and cancels jobs by id.
 */
using SOS.Client.Core.Secure;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Requests;

namespace DorbeVex.SAgent.Jobs
{
    public interface IJobRunner
    {
        void Start();

        void Stop();

        JobSessionContract[] GetJobs(ICredentialsProvider credentialsProvider = null);

        void CancelJob(string jobId);

        JobSessionContract QueueJob<T>(T jobRequest) where T : RunJobRequest;
    }
}

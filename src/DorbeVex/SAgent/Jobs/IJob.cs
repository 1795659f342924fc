/*
 * A disposable job with an id, the request and account it runs for, and a session snapshot. It can
 * be executed or canceled, and can check whether another request and account match its own.
 */
using System;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Core.User;

namespace DorbeVex.SAgent.Jobs
{
    public interface IJob : IDisposable
    {
        string Id { get; }

        JobSessionContract GetJobSession();

        RunJobRequest Request { get; }

        Account Account { get; }

        void Execute();

        void Cancel();

        bool IsSameRequest(RunJobRequest otherRequest, Account otherAccount);
    }
}

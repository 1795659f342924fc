/*
 * Creates a job from a run request, an account and a callback manager; all three are marked not
 * null.
 */
using JetBrains.Annotations;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.SDK;

namespace DorbeVex.SAgent.Jobs
{
    public interface IJobFactory
    {
        IJob CreateJob([NotNull] RunJobRequest jobRequest, [NotNull] Account account,
            [NotNull] CallbackManager callbackManager);
    }
}

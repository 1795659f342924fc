using System.Threading;
using DorbeVex.Client.Library.Core.User;

namespace SOS.Client.Core.Secure
{
    public interface ICredentialsProvider
    {
        Credentials Credentials { get; }

        /// <summary>
        /// Signs in again for a new token; the token cancels a wait for one.
        /// </summary>
        void Renew(CancellationToken token);
    }
}

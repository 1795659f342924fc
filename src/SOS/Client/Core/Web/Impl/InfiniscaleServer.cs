/*
 * Fetches the account's settings from the provider's service under the stored login. Each public
 * method passes one operation as a lambda to Call. Call runs that lambda on a new service wrapper
 * for each attempt and, after a fault on the first attempt, renews the token and tries once more.
 */
using System;
using System.ServiceModel;
using System.Threading;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using SOS.Contracts.Infiniscale;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.SharedContext.Logging;

namespace SOS.Client.Core.Web.Impl
{
    /// <summary>
    /// The account's settings at the provider.
    /// </summary>
    public class InfiniscaleServer : IInfiniscaleServer
    {
        /// <summary>
        /// Supplies the login sent with every call.
        /// </summary>
        private readonly Credentials credentials;

        public InfiniscaleServer(Credentials credentials, ILog log = null)
        {
            this.credentials = credentials;
        }

        public RansomwareSettings GetRansomwareSettings(Func<string> authToken, Action renewToken, CancellationToken token)
        {
            // authToken is invoked inside the lambda, so a retry after renewToken sends the
            // renewed token rather than the one read first.
            return Call(s => s.GetRansomwareSettings(credentials.Login, authToken()), renewToken, token);
        }

        public ImageStreamSettings GetImageStreamSettings(Func<string> authToken, Action renewToken, CancellationToken token)
        {
            return Call(s => s.GetImageStreamSettings(credentials.Login, authToken()), renewToken, token);
        }

        public AccountBackupPolicyInfo GetBackupPolicy(Func<string> authToken, Action renewToken, CancellationToken token)
        {
            return Call(s => s.GetBackupPolicy(credentials.Login, authToken()), renewToken, token);
        }

        /// <summary>
        /// A call refused with a fault (for the token) is made once more after the token is
        /// renewed.
        /// </summary>
        public BareMetalSettings GetBareMetalSettings(Func<string> authToken, Action renewToken)
        {
            return Call(s => s.GetBareMetalSettings(credentials.Login, authToken()), renewToken, CancellationToken.None);
        }

        protected static T Call<T>(Func<IInfiniscaleService, T> call, Action renewToken, CancellationToken token)
        {
            // There are at most two attempts. A FaultException on attempt 0 is caught and the loop
            // goes on, while on attempt 1 the filter fails and the fault reaches the caller.
            // Exceptions of any other type propagate at once.
            for (var attempt = 0; ; attempt++)
            {
                // Cancellation is checked before each attempt, not during a call.
                token.ThrowIfCancellationRequested();
                try
                {
                    using (var service = DorbeVex.Client.Library.WS.Init<IInfiniscaleService>())
                        return call(service.Channel);
                }
                catch (FaultException) when (attempt == 0)
                {
                    renewToken();
                }
            }
        }
    }
}

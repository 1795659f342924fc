/*
 * Base for classes that talk to the Central Management web service for one account, passing its
 * login and token with each call. GetSettings fetches this machine's settings, and BuildBaseEvent
 * with SendEvent let subclasses fill in and send events. Errors on either path are logged and
 * swallowed, so callers get null settings or a dropped event rather than an exception.
 */
using System;
using DorbeVex.Client.Library.Core.User;
using SOS.Contracts.CentralManagement.DataContracts;
using SOS.Contracts.CentralManagement.ServiceContracts;
using SOS.SharedContext.Logging;

namespace DorbeVex.Client.Library.CM
{
    /// <summary>
    /// Talks to Central Management for an account: reads its settings and sends events. A failed
    /// call is logged and does not stop the backup.
    /// </summary>
    public abstract class CentralManagementEventSender : Logged
    {
        private readonly Account account;

        protected CentralManagementEventSender(Account account)
        {
            this.account = account;
        }

        /// <summary>
        /// The settings for this computer, or null when they cannot be had.
        /// </summary>
        protected Settings GetSettings()
        {
            try
            {
                var settings = Call(s => s.GetSettings(Environment.MachineName, account.Login, account.AuthToken));
                if (settings == null)
                {
                    // A null answer triggers one refresh of the account's information and a single
                    // second request; a second null is returned as is.
                    account.RefreshInformation(true);
                    settings = Call(s => s.GetSettings(Environment.MachineName, account.Login, account.AuthToken));
                }
                return settings;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to get the Central Management settings");
                return null;
            }
        }

        protected Event BuildBaseEvent()
        {
            // Local time with its kind cleared, so the date is sent without a UTC or local marker.
            return new Event
            {
                AccountName = account.Login,
                SystemName = Environment.MachineName,
                ClientDate = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified)
            };
        }

        protected void SendEvent(Event e)
        {
            try
            {
                Call(s => { s.LogEvent(e, account.AuthToken); return true; });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to send event to Central Management");
            }
        }

        /// <summary>
        /// Each call opens and disposes its own channel, and the result is taken before the channel
        /// is disposed.
        /// </summary>
        private static T Call<T>(Func<ICentralManagementService, T> call)
        {
            using (var service = WS.Init<ICentralManagementService>())
                return call(service.Channel);
        }
    }
}

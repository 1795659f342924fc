namespace SOS.Client.Core.Web
{
    /// <summary>
    /// A login's server token was renewed from outside the agent (an SDK client).
    /// </summary>
    public class RenewServerAuthTokenEvent
    {
        public RenewServerAuthTokenEvent(string accountLogin, string newServerAuthToken)
        {
            AccountLogin = accountLogin;
            NewServerAuthToken = newServerAuthToken;
        }

        public string AccountLogin { get; private set; }

        public string NewServerAuthToken { get; private set; }
    }

    /// <summary>
    /// A login's server token has expired and the agent waits for a new one.
    /// </summary>
    public class WaitingForRenewServerAuthTokenEvent
    {
        public string AccountLogin { get; set; }
    }
}

using System;
using SOS.Contracts.Infiniscale.UserAccount;

namespace DorbeVex.Client.Library.Exceptions
{
    /// <summary>
    /// Sign-in refused: a wrong login or password (status OK), or an account that may not be used.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message, UserAccountStatus accountStatus)
            : base(message)
        {
            AccountStatus = accountStatus;
        }

        public UserAccountStatus AccountStatus { get; private set; }
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace DorbeVex.Client.Library.Exceptions
{
    /// <summary>
    /// Uploads keep failing even with the smallest packets.
    /// </summary>
    public class LowBandwidthConnectionException : System.Exception
    {
        public LowBandwidthConnectionException(string message)
            : base(message)
        {
        }
    }
}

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

namespace DorbeVex.Client.Library.Exceptions
{
    /// <summary>
    /// A server the agent backs up refused the credentials it was given.
    /// </summary>
    public class CredentialException : System.Exception
    {
        public CredentialException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A server the agent backs up cannot be used.
    /// </summary>
    public class ServerException : System.Exception
    {
        public ServerException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace DorbeVex.Client.Library.Exceptions
{
    /// <summary>
    /// The user canceled the backup while it was being prepared.
    /// </summary>
    public class BackupCanceledException : System.OperationCanceledException
    {
        public BackupCanceledException()
            : base("The backup was canceled.")
        {
        }
    }
}

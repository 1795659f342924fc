using System;

namespace SOS.Client.Core.Exceptions
{
    public class SOSException : Exception
    {
        public SOSException()
        {
        }

        public SOSException(string message)
            : base(message)
        {
        }

        public SOSException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A transfer failed in a way that a new attempt may mend.
    /// </summary>
    public partial class RestransferException : SOSException
    {
        public RestransferException(string message)
            : base(message)
        {
        }

        public RestransferException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace SOS.Client.Core.Exceptions
{
    /// <summary>
    /// The server refused the account's token.
    /// </summary>
    public class InvalidAuthTokenException : SOSException
    {
        public InvalidAuthTokenException()
            : base("The authentication token is not valid.")
        {
        }
    }
}

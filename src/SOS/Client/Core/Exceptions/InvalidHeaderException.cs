/*
 * Restransfer exception raised for an invalid header, carrying only a message.
 */
namespace SOS.Client.Core.Exceptions
{
    public class InvalidHeaderException : RestransferException
    {
        public InvalidHeaderException(string message)
            : base(message)
        {
        }
    }
}

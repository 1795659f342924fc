/*
 * Exception with no message of its own, built only through its parameterless constructor.
 */
using SOS.Client.Core.Exceptions;

namespace DorbeVex.SAgent.Exceptions
{
    internal class MSExchangeBackupInconsistentException : SOSException
    {
        public MSExchangeBackupInconsistentException()
        {
        }
    }
}

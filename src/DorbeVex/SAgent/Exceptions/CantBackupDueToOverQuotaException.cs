/*
 * Exception for a backup that cannot run because the account is over its quota. The parameterless
 * form takes its message from resources, and the protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;
using DorbeVex.Common;
using DorbeVex.Common.Exceptions;

namespace DorbeVex.SAgent.Exceptions
{
    [Serializable]
    public class CantBackupDueToOverQuotaException : Exception
    {
        public CantBackupDueToOverQuotaException()
            : base(Resources.Agent_CantBackupDueToAccountOverQuota)
        {
        }

        public CantBackupDueToOverQuotaException(string message)
            : base(message)
        {
        }

        public CantBackupDueToOverQuotaException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected CantBackupDueToOverQuotaException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

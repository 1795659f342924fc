using System;
using System.Linq;
using System.Reflection;

namespace DorbeVex.Common.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and of all its inner exceptions, outermost first.
        /// </summary>
        public static string AllMessages(this Exception exception)
        {
            var aggregate = exception as AggregateException;
            if (aggregate != null)
                return string.Join(Environment.NewLine, aggregate.InnerExceptions.Select(AllMessages));
            return exception.InnerException == null
                ? exception.Message
                : exception.Message + Environment.NewLine + exception.InnerException.AllMessages();
        }

        /// <summary>
        /// The message a user should see: that of the exception the wrappers carry.
        /// </summary>
        public static string FriendlyMessage(this Exception exception)
        {
            while ((exception is AggregateException || exception is TargetInvocationException) && exception.InnerException != null)
                exception = exception.InnerException;
            return exception.Message;
        }
    }
}

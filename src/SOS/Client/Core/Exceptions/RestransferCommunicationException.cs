/*
 * Restransfer exception for communication failures, wrapping an inner exception with a message.
 */
using System;

namespace SOS.Client.Core.Exceptions
{
	public class RestransferCommunicationException : RestransferException
	{
		public RestransferCommunicationException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

using System;
using SOS.Client.Core.Exceptions;

namespace DorbeVex.SAgent.Exceptions
{
	/// <summary>
	/// Transfer exception that wraps a communication failure.
	/// </summary>
	public class TransferCommunicationException : RestransferException
	{
		public TransferCommunicationException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

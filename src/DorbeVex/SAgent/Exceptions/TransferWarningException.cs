using SOS.Client.Core.Exceptions;

namespace DorbeVex.SAgent.Exceptions
{
	/// <summary>
	/// Transfer exception used for warnings.
	/// </summary>
	public class TransferWarningException : RestransferException
	{
		public TransferWarningException(string message) :
			base(message)
		{
		}
	}
}

namespace SOS.Client.Core.Exceptions
{
	/// <summary>
	/// Transfer exception used for warnings.
	/// </summary>
	public class RestransferWarningException : RestransferException
	{
		public RestransferWarningException(string message) :
			base(message)
		{
		}
	}
}

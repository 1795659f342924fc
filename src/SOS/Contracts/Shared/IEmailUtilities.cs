using System.ServiceModel;
using SOS.Contracts.Infiniscale.EmailRelay;

namespace SOS.Contracts.Shared
{
    /// <summary>
    /// The provider's email relay.
    /// </summary>
    [ServiceContract]
    public interface IEmailUtilities
    {
        [OperationContract]
        SendBackupReportResult SendBackupReport(SendBackupReportRequest request);
    }

    /// <summary>
    /// How a call went, with the server's words for a failure.
    /// </summary>
    public class OperationResult
    {
        public ResultCode ResultCode { get; set; }

        public string Message { get; set; }

        public string Description()
        {
            return string.IsNullOrEmpty(Message) ? ResultCode.ToString() : Message;
        }
    }
}

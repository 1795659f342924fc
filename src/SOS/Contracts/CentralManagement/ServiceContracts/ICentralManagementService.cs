using System.ServiceModel;
using SOS.Contracts.CentralManagement.DataContracts;

namespace SOS.Contracts.CentralManagement.ServiceContracts
{
    /// <summary>
    /// Central Management: where an organisation follows the backups of its computers.
    /// </summary>
    [ServiceContract]
    public interface ICentralManagementService
    {
        /// <summary>
        /// Null for an invalid token.
        /// </summary>
        [OperationContract]
        Settings GetSettings(string systemName, string login, string authToken);

        [OperationContract]
        void LogEvent(Event e, string authToken);
    }
}

using System.ServiceModel;
using SOS.Contracts.CentralManagement.Faults;

namespace SOS.Contracts.RemoteControl
{
    /// <summary>
    /// The provider's remote-control host, through which an account's computers are reached.
    /// </summary>
    [ServiceContract]
    public interface IRemoteControlHost
    {
        [OperationContract, FaultContract(typeof(InvalidAuthenticationTokenFault))]
        void Register(string login, string authToken, string systemName);

        [OperationContract, FaultContract(typeof(InvalidAuthenticationTokenFault))]
        void Unregister(string login, string authToken, string systemName);
    }
}

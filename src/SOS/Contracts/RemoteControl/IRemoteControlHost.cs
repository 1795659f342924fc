using System.ServiceModel;

namespace SOS.Contracts.RemoteControl
{
    /// <summary>
    /// The provider's remote-control host, through which an account's computers are reached.
    /// </summary>
    [ServiceContract]
    public interface IRemoteControlHost
    {
        [OperationContract]
        void Register(string login, string authToken, string systemName);

        [OperationContract]
        void Unregister(string login, string authToken, string systemName);
    }
}

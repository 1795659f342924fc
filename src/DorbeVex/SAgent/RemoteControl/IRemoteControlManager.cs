/*
 * Opens and closes the remote control connections as a pair of calls.
 */
namespace DorbeVex.SAgent.RemoteControl
{
    public interface IRemoteControlManager
    {
        void OpenConnections();

        void CloseConnections();
    }
}

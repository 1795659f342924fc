/*
 * A single action that a caller can run as a hook through DoAction.
 */
namespace DorbeVex.SAgent
{
    public interface ICallbackHook
    {
        void DoAction();
    }
}

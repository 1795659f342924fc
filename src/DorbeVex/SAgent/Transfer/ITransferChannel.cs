using SOS.Client.Core.Upload;

namespace DorbeVex.SAgent.Transfer
{
    public interface ITransferChannel
    {
        string Name { get; }

        Position GetPosition();

        /// <summary>
        /// Returns the position the server holds after appending bytes at the given offset.
        /// </summary>
        Position Transfer(byte[] bytes, long offset, bool isLast);

        bool IsValid { get; }
    }
}

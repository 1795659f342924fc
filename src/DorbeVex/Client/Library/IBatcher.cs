namespace DorbeVex.Client.Library
{
    /// <summary>
    /// The size of upload packets, grown after successes and shrunk after failures.
    /// </summary>
    public interface IBatcher
    {
        IBatcher Clone();

        int PacketSize { get; }

        int Succeeds { get; }

        long Ceiling { get; }

        int Floor { get; }

        int Succeed();

        int Failed();
    }
}

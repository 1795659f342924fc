using SOS.SharedContext;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// The process-wide context; the host sets it before anything reads it.
    /// </summary>
    public static class Context
    {
        public static ISharedContext I { get; set; }
    }
}

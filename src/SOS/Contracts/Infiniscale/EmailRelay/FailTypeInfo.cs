using System.Collections.Generic;

namespace SOS.Contracts.Infiniscale.EmailRelay
{
    /// <summary>
    /// Failures of one kind: how many, and the first messages.
    /// </summary>
    public class FailTypeInfo
    {
        public string FailType { get; set; }

        public int TotalCountOfMessages { get; set; }

        public List<string> TopMessages { get; set; }
    }
}

using System;

namespace DorbeVex.Client.Library.Core.Throttling
{
    /// <summary>
    /// The current upload speed of a run.
    /// </summary>
    public interface IInstantSpeedCalculator : IDisposable
    {
        /// <summary>
        /// Bytes per second over the last seconds.
        /// </summary>
        long Speed { get; }
    }
}

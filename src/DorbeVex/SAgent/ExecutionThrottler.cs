using System;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// Runs an action at most once per interval; a forced run always happens.
    /// </summary>
    public class ExecutionThrottler
    {
        private readonly TimeSpan interval;
        private readonly Func<DateTime> clock;
        private readonly object sync = new object();
        private DateTime? lastRun;

        public ExecutionThrottler(TimeSpan interval, Func<DateTime> clock = null)
        {
            this.interval = interval;
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Runs the action if forced or if the interval has passed since the last run.
        /// </summary>
        public void Execute(Action action, bool force = false)
        {
            lock (sync)
            {
                var now = clock();
                if (!force && lastRun.HasValue && now - lastRun.Value < interval)
                    return;
                lastRun = now;
            }
            action();
        }

        /// <summary>
        /// Lets the next call run at once.
        /// </summary>
        public void Reset()
        {
            lock (sync)
                lastRun = null;
        }
    }
}

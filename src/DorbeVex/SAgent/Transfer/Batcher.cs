/*
 * Adapts the packet size used for transfers: successes step it up, failures step it down, and
 * repeated failures at the smallest size abort. Subclasses choose the step sizes through
 * IncreasePacketSize and DecreasePacketSize. The base class counts consecutive successes and
 * records failures per size in failedMap, so a size that has failed often is not tried again.
 */
namespace DorbeVex.SAgent.Transfer
{
    using System;
    using SOS.SharedContext.Logging;
    using SOS.SharedEverywhere;
    using DorbeVex.Client.Library;
    using DorbeVex.Client.Library.Exceptions;
    using DorbeVex.Common;

    // Thread safety was delegated to the callers
    public abstract class Batcher: Logged, IBatcher
    {
        public const int FailesFatal = 60; // Throw exception when certain number of failures with the floor map
        public const int FailesLimit = 30; // Skip the map when the count of the failures reaches the limit
        public const int SucceedLimit = 5;

        private readonly long ceiling;
        private readonly int floor;

        private int size;
        private int succeed;

        private readonly IntegerStore failedMap = new IntegerStore();

        public abstract IBatcher Clone();
        protected abstract int IncreasePacketSize(int oldSize);
        protected abstract int DecreasePacketSize(int oldSize);

        /// <summary>
        /// Requires a positive floor and ceiling, with the ceiling above the floor and the start
        /// size between them, both ends included.
        /// </summary>
        protected Batcher(long ceiling, int floor, int start)
        {
            Guard.AgainstLessOrEqualsZerro(floor, "floor");
            Guard.AgainstLessOrEqualsZerro(ceiling, "high");
            if(ceiling <= floor)
                throw new ArgumentException(Resources.Batcher_Batcher_High_has_to_be_bigger_than_low);
            if(start < floor || start > ceiling)
                throw new ArgumentException(Resources.Batcher_Batcher_Start_size_value_has_to_be_low_lt_size_lt_high);

            this.floor = floor;
            this.ceiling = ceiling;
            this.size = start;
        }

        /// <summary>
        /// Each success clears the failure count for the current size. On the fifth success in a
        /// row, a larger size is tried. It is accepted only if it stays within the ceiling and has
        /// failed fewer than 30 times. The run count then resets either way, and SucceedLimit is
        /// returned.
        /// </summary>
        public int Succeed()
        {
            succeed++;

            failedMap.SetValue(size, 0);
         
            if (succeed == SucceedLimit)
            {
                var larger = IncreasePacketSize(size);
                if(larger <= ceiling && failedMap.GetValue(larger) < FailesLimit)
                {
                    size = larger;
                    Log.Debug("Going up to {0} packet size", LongExtensions.ToSizeString(size));
                }
                succeed = 0;
                return SucceedLimit;
            }
            return succeed;
        }

        public int Failed()
        {
            // Failures are counted per packet size, so each size keeps its own history.
            var count = failedMap.GetValue(size) + 1;
            failedMap.SetValue(size, count);
            // A failure ends the run of successes.
            succeed = 0;

            // Only at the floor can the count reach fatal: the 60th failure there throws
            // LowBandwidthConnectionException. Above the floor, the size is lowered instead.
            if (size == floor && count >= FailesFatal)
                throw new LowBandwidthConnectionException(string.Format(Resources.Batcher_Failed_, size, count));

            if (size > floor)
            {
                size = DecreasePacketSize(size);
                Log.Debug("Dropping to {0} packet size", LongExtensions.ToSizeString(size));
            }
            
            // Returns the failure count of the size that just failed, before any decrease.
            return count;
        }

        public int PacketSize
        {
            get { return size; }
        }

        public int Succeeds
        {
            get { return succeed; }
        }

        public long Ceiling
        {
            get { return ceiling; }
        }

        public int Floor
        {
            get { return floor; }
        }
    }
}

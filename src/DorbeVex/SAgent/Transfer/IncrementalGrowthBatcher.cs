/*
 * Batcher that adds a fixed step to the packet size on success and subtracts it on failure; the
 * defaults are a floor, start and step of 65536 and a ceiling of 4194304.
 */
using DorbeVex.Client.Library;
using DorbeVex.Common;
using SOS.Client.Core;

namespace DorbeVex.SAgent.Transfer
{
    public class IncrementalGrowthBatcher : Batcher
    {
        private readonly int _step;

        public IncrementalGrowthBatcher(int floor = 65536, long ceiling = 4194304, int step = 65536, int start = 65536)
            : base(ceiling, floor, start)
        {
            Guard.AgainstLessOrEqualsZerro(step, "IncrementalGrowthBatcher step");
            _step = step;
        }

        public override IBatcher Clone()
        {
            // This constructor takes floor, ceiling, step, start, unlike the base order, and the
            // clone keeps the current size as its start.
            return new IncrementalGrowthBatcher(Floor, Ceiling, _step, PacketSize);
        }

        protected override int IncreasePacketSize(int oldSize)
        {
            return oldSize + _step;
        }

        protected override int DecreasePacketSize(int oldSize)
        {
            return oldSize - _step;
        }
    }
}

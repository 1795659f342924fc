/*
 * Batcher that multiplies the packet size by a factor on success and divides it on failure. The
 * defaults are a start of 131072, a floor of 32768, a ceiling of 4194304 and a factor of 2.
 */
using System;
using DorbeVex.Client.Library;

namespace DorbeVex.SAgent.Transfer
{
    public class ExponentialGrowthBatcher : Batcher
    {
        #region Private fields

        private readonly int _multiplicator;
        #endregion
        public ExponentialGrowthBatcher(long ceiling = 4194304, int floor = 32768, int start = 131072, int multiplicator = 2)
            : base(ceiling, floor, start)
        {
            // A factor of 1 or less would not grow the size, so it is rejected.
            if (multiplicator <= 1)
            {
                throw new ArgumentException("Multiplicator couldn't be less or equals to 1");
            }
            _multiplicator = multiplicator;
        }

        public override IBatcher Clone()
        {
            // The clone starts from the current packet size rather than the original start.
            return new ExponentialGrowthBatcher(Ceiling, Floor, PacketSize, _multiplicator);
        }

        protected override int IncreasePacketSize(int oldSize)
        {
            return  oldSize* _multiplicator;
        }

        protected override int DecreasePacketSize(int oldSize)
        {
            // Integer division, so odd sizes round down.
            return oldSize/_multiplicator;
        }
    }
}

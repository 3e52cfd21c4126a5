/*
 * Records one liquidity sweep: whether it was taken, its bar, side and three price levels.
 */
using Resources;

namespace Trading
{
    public sealed class SweepInfo
    {
        public bool IsTaken;
        public int Bar;
        public string Side = StringResources.B();
        public double SweepLevel = double.NaN, Extreme = double.NaN, CloseLevel = double.NaN;
    }
}

/*
 * Holds one ranked zone's trade figures: entry, stop, target, risk, reward and direction.
 */
namespace Trading
{
    public sealed class ZoneMetrics
    {
        public int Rank;
        public System.DateTime BarTime;
        public double EntryPrice, StopPrice, TargetPrice, RiskPoints, RewardPoints, RiskReward;
        public bool IsLong;
    }
}

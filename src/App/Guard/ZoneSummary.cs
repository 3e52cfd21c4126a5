/*
 * Plain data holder linking one Zone2 to a rank, labels, flags, and price and size fields. Only
 * touchDistance, confidence and ratio start as NaN, so an unset value is distinguishable from
 * zero.
 */
using Resources;

namespace App.Guard
{
    public sealed class ZoneSummary
    {
        public Zone2 Zone;
        public int zoneRank;
        public double touchDistance = double.NaN;
        public double confidence = double.NaN;
        public string sideLabel = StringResources.B();
        public string stateLabel = StringResources.B();
        public bool isFlagged;
        public double entryLevel;
        public double stopLevel;
        public double targetLevel;
        public double riskLevel;
        public double rewardLevel;
        public double tradeSize;
        public bool isActive;
        public double ratio = double.NaN;
    }
}

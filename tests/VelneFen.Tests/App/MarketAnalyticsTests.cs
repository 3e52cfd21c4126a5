using Resources;
using System;
using App.Guard;
using Xunit;

namespace VelneFen.Tests.App
{
    public class MarketAnalyticsTests
    {
        // Three days of one-minute bars drifting in one direction, fed the way the strategy feeds
        // its analyzer (no market reporter of its own, no external indicator values).
        internal static Snapshot Feed(OpeningRangeAnalyzer radio, int direction, bool standAside)
        {
            DateTime t = new DateTime(2026, 3, 2);
            double price = 20000;
            Snapshot snap = null;
            for (int i = 0; i < 3 * 24 * 60; i++)
            {
                t = t.AddMinutes(1);
                double o = price, c = price + direction * ((i % 7) < 5 ? 1.0 : -1.5);
                price = c;
                snap = radio.Process(t, o, Math.Max(o, c) + 0.5, Math.Min(o, c) - 0.5, c, 100, new IndicatorSnapshot(), double.NaN, standAside && i > 3 * 24 * 60 - 5);
            }
            return snap;
        }

        [Fact]
        public void TrendingSessionsGiveTheTrendDecisionAndTheNewsGateStandsAside()
        {
            Snapshot up = Feed(new OpeningRangeAnalyzer(null) { MinZoneWidth = 0.25 }, 1, false);
            Assert.True(up.IsUpdated);
            Assert.Equal(StringResources.LongDecision(), up.Label);
            Assert.Equal(StringResources.ScoredCode(), up.Code);
            Assert.True(up.OpenValue > up.High);

            Assert.Equal(StringResources.ShortDecision(), Feed(new OpeningRangeAnalyzer(null) { MinZoneWidth = 0.25 }, -1, false).Label);

            Snapshot gated = Feed(new OpeningRangeAnalyzer(null) { MinZoneWidth = 0.25 }, 1, true);
            Assert.Equal(StringResources.StandAsideDecision(), gated.Label);
            Assert.Equal(100d, gated.Open);
        }

        [Fact]
        public void WarmUpStandsAsideUntilTwoDaysOfSlowBars()
        {
            var radio = new OpeningRangeAnalyzer(null) { MinZoneWidth = 0.25 };
            Snapshot first = radio.Process(new DateTime(2026, 3, 2, 9, 31, 0), 100, 101, 99, 100.5, 10, null, double.NaN, false);
            Assert.False(first.IsUpdated);
            Assert.Equal(StringResources.StandAsideDecision(), first.Label);
            Assert.Equal(StringResources.StringAt6177(), first.Code);
        }
    }
}

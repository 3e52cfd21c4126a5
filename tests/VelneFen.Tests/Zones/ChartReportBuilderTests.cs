using System;
using System.Linq;
using App.Trading.Zones;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class ChartReportBuilderTests
    {
        private static bool Spans(TrackedLevel level, double a, double b)
        {
            return Math.Max(level.LowerBound, level.UpperBound) == Math.Max(a, b) && Math.Min(level.LowerBound, level.UpperBound) == Math.Min(a, b);
        }

        [Fact]
        public void ReportDrawsTheLiveZoneAndTheOpeningRange()
        {
            var sim = new TradeSimulator("NQ");
            var bars = ZoneEngineTests.ZoneToEntry();
            bars.RemoveRange(bars.Count - 13, 13);   // up to the confirmation of the zone
            ZoneEngineTests.Feed(sim, bars);

            var breakout = new BreakoutEngine();
            var levels = new LevelTracker();
            DateTime day = new DateTime(2026, 3, 2);
            for (int m = 31; m <= 36; m++)
            {
                DateTime t = day.AddHours(9).AddMinutes(m);
                levels.Update(t.AddMinutes(-1), t, 20004, 20010, 20000, 20005, 20005, null);
                breakout.EvaluateBar(t, 20004, 20010, 20000, 20005, 2, false, levels);
            }

            TradeLog log = new ChartReportBuilder().BuildReport(day.AddHours(9).AddMinutes(36), null, null, null, breakout, levels, sim.Strategy);

            Assert.Contains(log.Trades, l => Spans(l, 20002, 19996));
            Assert.Contains(log.Trades, l => Spans(l, 20010, 20000));
        }
    }
}

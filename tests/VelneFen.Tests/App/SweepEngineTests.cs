using Resources;
using System;
using System.Linq;
using App.Guard;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.App
{
    public class SweepEngineTests
    {
        private static readonly DateTime Wednesday = new DateTime(2026, 3, 11);

        // A full trading day (Mon 18:01 - Tue 17:59) swinging 99..111, then Wednesday's night and
        // morning quietly inside it, fed one-minute bar by bar as the strategy does.
        private static SweepEngine Warmed()
        {
            var engine = new SweepEngine { TickSize = 0.25 };
            DateTime t = Wednesday.AddDays(-2).AddHours(18);
            int i = 0;
            while (t < Wednesday.AddHours(10))
            {
                t = t.AddMinutes(1);
                double p = t < Wednesday.AddDays(-1).AddHours(18) ? 105 + 5 * Math.Sin(i++ / 60.0) : 105 + Math.Sin(i++ / 30.0);
                engine.ProcessBar(t, p, p + 1, p - 1, p, 100, null, null);
            }
            return engine;
        }

        private static TradeSetup PriorDayLowSetup(SweepEngine engine)
        {
            return engine.activeTrades.Concat(engine.closedTrades).Single(s => s.SweepBarIndex >= 0);
        }

        [Fact]
        public void SweepOfThePriorDayLowThatClosesBackAboveIsReclaimed()
        {
            SweepEngine engine = Warmed();
            Assert.Equal(99, engine.PriorDayLow, 1);
            Assert.Contains(engine.activeTrades, s => s.State == MpLr1State.LIQUIDITY_ARMED && s.Level.Price == 99);

            engine.ProcessBar(Wednesday.AddHours(10).AddMinutes(1), 103, 103.5, 99 - 0.5, 99 - 0.2, 300, null, null);
            TradeSetup setup = PriorDayLowSetup(engine);
            Assert.Equal(1, setup.Direction);
            Assert.Equal(MpLr1State.WAITING_RECLAIM, setup.State);

            engine.ProcessBar(Wednesday.AddHours(10).AddMinutes(2), 99 - 0.2, 99 + 0.8, 99 - 0.4, 99 + 0.5, 200, null, null);
            Assert.Equal(1, setup.BarsToReclaim);
            Assert.True(setup.State >= MpLr1State.WAITING_DISPLACEMENT);
        }

        [Fact]
        public void SweepWithoutReclaimOrTooDeepIsInvalidated()
        {
            SweepEngine engine = Warmed();
            double level = 99;
            engine.ProcessBar(Wednesday.AddHours(10).AddMinutes(1), 103, 103.5, level - 0.5, level - 0.2, 300, null, null);
            for (int k = 2; k <= 4; k++)
                engine.ProcessBar(Wednesday.AddHours(10).AddMinutes(k), level - 0.2, level - 0.1, level - 0.4, level - 0.3, 100, null, null);
            TradeSetup setup = PriorDayLowSetup(engine);
            Assert.Equal(MpLr1State.INVALIDATED, setup.State);
            Assert.Equal(StringResources.Bjc(), setup.LastEvent);

            engine = Warmed();
            engine.ProcessBar(Wednesday.AddHours(10).AddMinutes(1), 103, 103.5, level - 4, level - 3, 300, null, null);
            setup = PriorDayLowSetup(engine);
            Assert.Equal(MpLr1State.INVALIDATED, setup.State);
            Assert.Equal(StringResources.BjF(), setup.LastEvent);
        }

        [Fact]
        public void TheNewNightsFirstBarsAfterSixDoNotBecomeOvernightLevels()
        {
            SweepEngine engine = Warmed();
            for (DateTime t = Wednesday.AddHours(10).AddMinutes(1); t <= Wednesday.AddHours(18).AddMinutes(10); t = t.AddMinutes(1))
                engine.ProcessBar(t, 120, 121, 119, 120, 100, null, null);
            Assert.DoesNotContain(engine.LevelsByKey.Values, l => l.Strategy == StringResources.StringAt6088() && l.EntryTime > Wednesday.AddHours(18));
        }
    }
}

using System;
using Licensing;
using Trading3;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class MarketPipelineTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 10);

        // The strategy hands each closed 1-minute bar over as a SignalState: open, high, low,
        // close and volume in ExitPrice, StopPrice, TargetPrice, EntryPrice and PositionSize.
        private static SessionContext Close(AnchoredVwapEngine engine, int minute, double high, double low, double close, double volume)
        {
            DateTime end = Day.AddHours(9).AddMinutes(30 + minute);
            var state = new SignalState { EntryDate = end, ExitPrice = close, StopPrice = high, TargetPrice = low, EntryPrice = close, PositionSize = volume };
            state.Snapshots[0] = new MarketSnapshot();
            return engine.Evaluate(state, end.AddMinutes(-1), 0, 0, false);
        }

        private static AnchoredVwapEngine Engine()
        {
            return new AnchoredVwapEngine(new StrategySettings(), 20, false, true, new OpeningRangeTracker());
        }

        [Fact]
        public void EachBarYieldsAContextWithTheSessionVwapAndTheSignalDecision()
        {
            AnchoredVwapEngine engine = Engine();
            SessionContext first = Close(engine, 1, 101, 99, 100, 10);
            Assert.Equal(100, first.Poc, 6);
            SessionContext second = Close(engine, 2, 103, 101, 102, 30);
            // Volume-weighted typical prices: (100 x 10 + 102 x 30) / 40.
            Assert.Equal(101.5, second.Poc, 6);
            Assert.True(second.IsActive);
            Assert.Equal(102, second.Ceiling);
            Assert.Equal(103, second.CurrentBar.Secondary);
            Assert.NotNull(second.Trend);
            // Two bars give the timeframes no direction yet: the decision watches, with no entry.
            Assert.Equal(VelneFenLib.MpExec.Vigilar, second.Trend.Mode);
            Assert.True(double.IsNaN(second.Trend.NetPnl));
        }

        [Fact]
        public void TicksFromTheSessionStartReplaceTheBarEstimate()
        {
            AnchoredVwapEngine engine = Engine();
            engine.UpdateState(Day.AddHours(9).AddMinutes(30).AddSeconds(5), 100, 1, 1);
            engine.UpdateState(Day.AddHours(9).AddMinutes(30).AddSeconds(40), 104, 3, 1);
            Assert.Equal(103, Close(engine, 1, 104, 100, 104, 4).Poc, 6);
        }

        [Fact]
        public void AnUpdatePartWayIntoAMinuteOpensAThreeMinuteBar()
        {
            var tracker = new MarketStructureTracker();
            var bar = new SlopeWindow { Primary = 100, Secondary = 101, Tertiary = 99, Quaternary = 100 };
            tracker.Process(bar, Day.AddHours(10).AddMinutes(3), double.NaN);
            Assert.Equal(1, tracker.Bars3);
            tracker.Process(bar, Day.AddHours(10).AddMinutes(3).AddSeconds(30), double.NaN);
            Assert.Equal(1, tracker.Bars3);
            tracker.Process(bar, Day.AddHours(10).AddMinutes(4), double.NaN);
            Assert.Equal(1, tracker.Bars3);
        }
    }
}

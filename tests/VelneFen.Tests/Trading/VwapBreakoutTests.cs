using Resources;
using System;
using System.Collections.Generic;
using Trading2;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class VwapBreakoutTests
    {
        private static readonly DateTime Open = new DateTime(2026, 3, 10, 9, 31, 0);

        // The indicator's bar: high, low, close and volume in StopPrice, TargetPrice, HighPrice
        // and LowPrice; IsClosed marks the first bar of a session.
        private static PositionSnapshot Bar(int minute, double high, double low, double close, double volume, bool filled = true)
        {
            return new PositionSnapshot { Timestamp = Open.AddMinutes(minute), ClosedAt = Open, StopPrice = high, TargetPrice = low, HighPrice = close, LowPrice = volume, IsFilled = filled, IsClosed = minute == 0 };
        }

        [Fact]
        public void TheSessionVwapWeighsTypicalPricesAndAnUnfilledBarEndsTheSession()
        {
            var engine = new VwapBreakoutEngine(new ScanThresholds());
            var rows = new List<ExportRow>();
            engine.Process(Bar(0, 101, 99, 100, 10), rows);
            ScanState state = engine.Process(Bar(1, 103, 101, 102, 30), rows);
            // (100 x 10 + 102 x 30) / 40; deviation sqrt(E[p^2] - E[p]^2) = sqrt(0.75).
            Assert.Equal(101.5, state.LowWater, 6);
            Assert.Equal(Math.Sqrt(0.75), state.PivotHigh, 6);
            Assert.True(state.IsVwapAbove);

            ScanState outside = engine.Process(Bar(2, 103, 101, 102, 30, false), rows);
            Assert.Contains(StringResources.bNw(), outside.Lows);
            Assert.False(outside.HasBreakout);
            // The next filled bar starts a new session: its own typical price is the VWAP.
            Assert.Equal(105, engine.Process(Bar(3, 106, 104, 105, 5), rows).LowWater, 6);
        }
    }
}

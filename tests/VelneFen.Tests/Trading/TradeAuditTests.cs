using Resources;
using System;
using System.Collections.Generic;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class TradeAuditTests
    {
        private static readonly DateTime Open = new DateTime(2026, 3, 10, 10, 0, 0);

        private static void Bar(TradeTracker tracker, int minute, double high, double low, double close, List<TradeRecord> closed)
        {
            tracker.Update(new SlopeWindow { Secondary = high, Tertiary = low, Quaternary = close }, Open.AddMinutes(minute), MpExec.Vigilar, 0, 0, closed);
        }

        [Fact]
        public void TheAuditRecordsTheFirstOutcomeTheFiveBarMoveAndClosesAtMaxBars()
        {
            var tracker = new TradeTracker { MaxBars = 6 };
            var closed = new List<TradeRecord>();
            var trade = new TradeRecord { OpenTime = Open, Direction = 1, EntryPrice = 100, Zone = new ProjectionData { IsLocked = true, HighPrice = 98, LowPrice = 104 } };
            tracker.AddTrade(trade);
            Bar(tracker, 0, 101, 99, 100, closed);
            Assert.Equal(0, trade.BarsElapsed);
            Bar(tracker, 1, 104.5, 99.5, 104, closed);
            Assert.Equal(StringResources.IH(), trade.Outcome);
            Assert.Equal(1, trade.OutcomeBar);
            // A later stop touch does not change the outcome already recorded.
            Bar(tracker, 2, 101, 97, 98, closed);
            Assert.Equal(StringResources.IH(), trade.Outcome);
            Assert.True(trade.CrossedZoneStart);
            for (int m = 3; m <= 5; m++) Bar(tracker, m, 101, 100, 101, closed);
            Assert.Equal(1, trade.Move5Bars, 6);
            Assert.Empty(closed);
            Bar(tracker, 6, 101, 100, 101, closed);
            Assert.Same(trade, Assert.Single(closed));
            Assert.True(trade.IsClosed);
        }

        [Fact]
        public void StopAndTargetInOneBarGiveTheUndecidedOutcome()
        {
            var tracker = new TradeTracker();
            var closed = new List<TradeRecord>();
            var trade = new TradeRecord { OpenTime = Open, Direction = -1, EntryPrice = 100, Zone = new ProjectionData { IsLocked = true, HighPrice = 102, LowPrice = 96 } };
            tracker.AddTrade(trade);
            Bar(tracker, 1, 102.5, 95.5, 99, closed);
            Assert.Equal(StringResources.IG(), trade.Outcome);
        }

        [Fact]
        public void ExcursionsGoToTheirOwnColumns()
        {
            var tracker = new TradeTracker();
            var closed = new List<TradeRecord>();
            var trade = new TradeRecord { OpenTime = Open, Direction = 1, EntryPrice = 100 };
            tracker.AddTrade(trade);
            Bar(tracker, 1, 104, 99, 102, closed);
            Assert.Equal(4, trade.MaxFavorable, 6);
            Assert.Equal(1, trade.MaxAdverse, 6);
        }
    }
}

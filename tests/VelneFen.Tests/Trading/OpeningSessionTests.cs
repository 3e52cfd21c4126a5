using Resources;
using System;
using System.Collections.Generic;
using Trading2;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class OpeningSessionTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 10);

        // The stand-in's empty-text accessor is not empty, so the test opens the day itself
        // instead of letting the first bar's reset store that text as the halt reason.
        private static OsvSession OpenSession()
        {
            return new OsvSession { CurrentDay = Day, HaltReason = string.Empty };
        }

        private static List<OsvPosition> Bar(OsvSession s, int minute, double o, double h, double l, double c)
        {
            return s.ProcessBar(Day.AddHours(9).AddMinutes(30 + minute), o, h, l, c);
        }

        [Fact]
        public void FirstCloseOutsideTheOpeningBarEntersE1AndTheTrackerExitsAtThreeR()
        {
            OsvSession session = OpenSession();
            var tracker = new PositionTracker();
            Assert.Empty(Bar(session, 1, 100, 100.5, 99.5, 100));
            List<OsvPosition> entries = Bar(session, 2, 100.25, 101.25, 100.25, 101);
            OsvPosition e1 = Assert.Single(entries);
            Assert.Equal(1, e1.Direction);
            Assert.Equal(100.25, e1.StopPrice);
            Assert.Equal(103.25, e1.TargetPrice);
            Assert.True(session.PhaseOneDone);
            entries.ForEach(tracker.Add);

            Assert.Empty(tracker.Resolve(Day.AddHours(9).AddMinutes(32), 101.25, 100.25, 101));
            var exit = Assert.Single(tracker.Resolve(Day.AddHours(9).AddMinutes(33), 103.5, 101, 103));
            Assert.Equal(3.0, exit.RMultiple);
        }

        [Fact]
        public void AMissingOpeningBarOrARepeatedBarHaltsTheDay()
        {
            OsvSession late = OpenSession();
            Assert.Empty(Bar(late, 3, 100, 101, 99, 100));
            Assert.StartsWith(StringResources.bqT(), late.HaltReason);
            Assert.Empty(Bar(late, 4, 100, 105, 99, 104));
            Assert.Empty(late.Trades);

            OsvSession repeated = OpenSession();
            Bar(repeated, 1, 100, 100.5, 99.5, 100);
            Assert.Empty(Bar(repeated, 1, 100, 100.5, 99.5, 100));
            Assert.StartsWith(StringResources.bqs(), repeated.HaltReason);
        }

        [Fact]
        public void BothStopAndTargetInsideOneBarLeaveTheOutcomeUnknown()
        {
            var tracker = new PositionTracker();
            tracker.Add(new OsvPosition { Direction = -1, EntryTime = Day.AddHours(10), EntryPrice = 100, StopPrice = 101, Risk = 1, RewardRatio = 2, TargetPrice = 98 });
            var exit = Assert.Single(tracker.Resolve(Day.AddHours(10).AddMinutes(1), 101.5, 97.5, 99));
            Assert.Equal(StringResources.bRq(), exit.ExitReason);
            Assert.True(double.IsNaN(exit.RMultiple));
        }
    }
}

using System;
using App.Trading.Zones;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class BreakoutEngineTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 2);

        private readonly BreakoutEngine engine = new BreakoutEngine();
        private readonly LevelTracker levels = new LevelTracker();

        // One closed 1-minute bar, handed to the levels and then to the engine as the strategy does.
        private TradeSetup Bar(int hour, int minute, double o, double h, double l, double c, bool positionOpen = false)
        {
            DateTime t = Day.AddHours(hour).AddMinutes(minute);
            levels.Update(t.AddMinutes(-1), t, o, h, l, c, c, null);
            return engine.EvaluateBar(t, o, h, l, c, 2, positionOpen, levels);
        }

        // Overnight high 20030, opening range 20000-20010, a breakout, a pullback to the edge.
        private void UpToPullback()
        {
            Assert.Null(Bar(2, 0, 20000, 20030, 19980, 20000));
            Assert.Null(Bar(4, 0, 20000, 20005, 19995, 20000));
            for (int m = 31; m <= 35; m++) Assert.Null(Bar(9, m, 20004, 20010, 20000, 20005));
            Assert.True(engine.RangeClosed);
            Assert.Null(Bar(9, 36, 20006, 20013, 20005, 20012));
            Assert.Equal(1, engine.State);
            Assert.Null(Bar(9, 37, 20012, 20012.5, 20010.25, 20011));
            Assert.Equal(2, engine.State);
        }

        [Fact]
        public void RebreakAfterPullbackArmsASetupWithStopBelowThePullbackAndTheNextLevelAsTarget()
        {
            UpToPullback();
            TradeSetup setup = Bar(9, 38, 20011, 20014, 20010.75, 20013.5);

            Assert.NotNull(setup);
            Assert.Equal(MpSetupKind.Motor, setup.SetupKind);
            Assert.Equal(1, setup.Rank);
            Assert.Equal(20013.5, setup.Entry);
            Assert.Equal(20009.75, setup.Risk);       // pullback low less two ticks
            Assert.Equal(20030, setup.TakeProfit);    // overnight high
            Assert.Equal(20010, setup.StopLoss);      // the broken edge
            Assert.Equal(3, engine.State);
            Assert.Equal(setup.Headline, engine.ActiveSetupKey);
        }

        [Fact]
        public void TooLittleRoomToTheNextLevelRejectsTheRebreak()
        {
            engine.MinRewardRatio = 5;
            UpToPullback();
            Assert.Null(Bar(9, 38, 20011, 20014, 20010.75, 20013.5));
            Assert.Equal(1, engine.RejectedCount);
            Assert.Equal(0, engine.State);
        }

        [Fact]
        public void OpenTradeEndsOnACloseBackInsideTheRange()
        {
            UpToPullback();
            Assert.NotNull(Bar(9, 38, 20011, 20014, 20010.75, 20013.5));
            Assert.Null(Bar(9, 39, 20013.5, 20015, 20012, 20014, true));
            Assert.Equal(4, engine.State);
            Assert.Null(Bar(9, 40, 20014, 20014, 20008, 20009, true));
            Assert.True(engine.SignalRaised);
            Assert.Equal(1, engine.StopCount);
            Assert.Equal(0, engine.State);
        }

        [Fact]
        public void NoSetupIsArmedOnceAnOverriddenCutoffIsReached()
        {
            engine.SessionCutoffOverride = Day.AddHours(9).AddMinutes(38);
            UpToPullback();
            Assert.Null(Bar(9, 38, 20011, 20014, 20010.75, 20013.5));
            Assert.Equal(9, engine.State);
        }

        [Fact]
        public void OpenTradeIsStillManagedPastTheSessionEnd()
        {
            engine.SessionEndTime = new TimeSpan(9, 40, 0);
            engine.MaxHoldMinutes = 0;
            UpToPullback();
            Assert.NotNull(Bar(9, 38, 20011, 20014, 20010.75, 20013.5));
            Assert.Null(Bar(9, 39, 20013.5, 20015, 20012, 20014, true));
            Assert.Null(Bar(9, 40, 20014, 20014, 20008, 20009, true));
            Assert.True(engine.SignalRaised);
            Assert.Equal(1, engine.StopCount);
        }
    }
}

using Resources;
using System;
using Trading3;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class DailyLimitTrackerTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 10, 10, 0, 0);

        // The trade engine records each entry with its direction and each exit with its P&L.
        private static void Trade(DailyLimitTracker ledger, DateTime time, int direction, double pnl, bool lockout = false)
        {
            ledger.RecordTradeResult(time, direction);
            ledger.RecordTrade(time.AddMinutes(5), pnl, lockout);
        }

        [Fact]
        public void BlocksOnceTheSessionTradeCountIsReachedAndResetsAtTheEveningRollover()
        {
            var ledger = new DailyLimitTracker { MaxTrades = 2, MaxConsecutiveLosses = 0 };
            Trade(ledger, Day, 1, 10);
            Assert.Null(ledger.GetBlockReason(Day.AddMinutes(10)));
            Trade(ledger, Day.AddMinutes(10), -1, 10);
            Assert.StartsWith(StringResources.Le(), ledger.GetBlockReason(Day.AddMinutes(20)));
            // 18:00 starts the next trading day.
            Assert.Null(ledger.GetBlockReason(Day.Date.AddHours(18)));
            Assert.Equal(0, ledger.TradeCount);
        }

        [Fact]
        public void DailyLossAndLossStreakBlockBeforeTheTradeCount()
        {
            var ledger = new DailyLimitTracker { MaxTrades = 10, MaxConsecutiveLosses = 2, MaxDailyLoss = -250 };
            Trade(ledger, Day, 1, -100);
            Assert.Null(ledger.GetBlockReason(Day.AddMinutes(10)));
            Trade(ledger, Day.AddMinutes(10), 1, -100);
            Assert.StartsWith(StringResources.LD(), ledger.GetBlockReason(Day.AddMinutes(20)));
            Trade(ledger, Day.AddMinutes(20), 1, -50);
            Assert.StartsWith(StringResources.Lb(), ledger.GetBlockReason(Day.AddMinutes(30)));

            // A win clears the streak of the session.
            var streak = new DailyLimitTracker { MaxTrades = 10, MaxConsecutiveLosses = 2 };
            Trade(streak, Day, 1, -10);
            Trade(streak, Day.AddMinutes(10), 1, 20);
            Trade(streak, Day.AddMinutes(20), 1, -10);
            Assert.Null(streak.GetBlockReason(Day.AddMinutes(30)));
        }

        [Fact]
        public void LockoutHoldsForItsMinutesAndDirectionCapsApplyOnlyToTheirSide()
        {
            var ledger = new DailyLimitTracker { MaxTrades = 10, MaxConsecutiveLosses = 0, LockoutMinutes = 30, MaxWins = 1, MaxLosses = 2 };
            Trade(ledger, Day, 1, -20, true);
            DateTime exit = Day.AddMinutes(5);
            Assert.Equal(StringResources.LI(), ledger.EvaluateBlock(exit.AddMinutes(29), -1));
            Assert.Null(ledger.EvaluateBlock(exit.AddMinutes(30), -1));
            // One long taken: a second long is refused, a short is not.
            Assert.StartsWith(StringResources.Lg(), ledger.EvaluateBlock(exit.AddMinutes(30), 1));
            Assert.Null(ledger.GetBlockReason(exit.AddMinutes(30)));
        }
    }
}

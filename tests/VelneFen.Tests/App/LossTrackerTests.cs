using Resources;
using System;
using App.Guard;
using Xunit;

namespace VelneFen.Tests.App
{
    public class LossTrackerTests
    {
        [Fact]
        public void DailyLossLimitTrailsTheDaysPeakAndBlocksOnceUsedUp()
        {
            LossTracker.ClearAll();
            DateTime morning = new DateTime(2026, 3, 10, 10, 0, 0);
            // Closed trades are booked the way the strategy books them: account, time, trade key, P&L, commission.
            LossTracker.RecordTrade("Sim-A", morning, "t1", 300, double.NaN);
            Assert.Null(LossTracker.CheckLimit("Sim-A", morning, 500));
            LossTracker.RecordTrade("Sim-A", morning.AddHours(1), "t2", -400, 4);
            AccountDayStats day = LossTracker.GetStats("Sim-A", morning);
            Assert.Equal(-104, day.NetTotal, 6);
            Assert.Equal(300, day.PeakNet);
            Assert.Equal(96, LossTracker.GetHeadroom(day, 500), 6);   // 500 less the 404 drop from the peak
            Assert.Null(LossTracker.CheckLimit("Sim-A", morning, 500));

            LossTracker.RecordTrade("Sim-A", morning.AddHours(2), "t2", -1000, 0);   // same key: ignored
            Assert.Equal(2, LossTracker.GetStats("Sim-A", morning).TradeCount);
            LossTracker.RecordTrade("Sim-A", morning.AddHours(2), "t3", -100, double.NaN);
            string block = LossTracker.CheckLimit("Sim-A", morning.AddHours(3), 500);
            Assert.StartsWith(StringResources.DailyLossLimitPrefix(), block);

            Assert.Null(LossTracker.CheckLimit("Sim-B", morning, 500));              // other account
            Assert.Null(LossTracker.CheckLimit("Sim-A", morning, 0));                // limit off
            Assert.Null(LossTracker.CheckLimit("Sim-A", morning.Date.AddHours(18), 500)); // 18:00 starts the next trading day
        }
    }
}

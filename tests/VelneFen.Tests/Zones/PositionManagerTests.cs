using System;
using System.Collections.Generic;
using App.Trading.Zones;
using SlopeWindow = Licensing.SlopeWindow;
using Trading3;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class PositionManagerTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 2);

        private static List<ReportGroup> Tick(PositionManager ft, int minute, double o, double h, double l, double c)
        {
            DateTime t = Day.AddHours(9).AddMinutes(minute);
            var context = new SessionContext
            {
                CurrentTime = t, LastTime = t, Ceiling = c,
                CurrentBar = new SlopeWindow { StartStamp = t, Primary = o, Secondary = h, Tertiary = l, Quaternary = c },
            };
            return ft.EvaluateTick(context, new MarketSchedule(), true);
        }

        [Fact]
        public void OpeningRangeBreakoutIsPaperTradedFromTheNextOpenToItsStop()
        {
            PositionManager ft = PositionManager.CreateDefault(0.25);
            for (int m = 31; m <= 35; m++) Tick(ft, m, 20004, 20010, 20000, 20005);
            Tick(ft, 36, 20006, 20013, 20005, 20012);        // close over 20010.25: long from the edge
            Assert.Equal(1, ft.TotalTradesOpened);
            Tick(ft, 37, 20012, 20014, 20011, 20013);
            ReportRow trade = Assert.Single(ft.OpenTrades);
            Assert.Equal(20012.25, trade.GrossProfit);        // next open plus a tick
            Assert.Equal(19999.5, trade.Margin);              // two ticks under the range
            Assert.Equal(12.75, trade.Units);

            Tick(ft, 38, 20000, 20001, 19990, 19992);         // gap through the stop
            Assert.Empty(ft.OpenTrades);
            ReportRow closed = Assert.Single(ft.ClosedTrades);
            Assert.Equal(19999.25, closed.Exposure);          // stop less a tick
            Assert.Equal((19999.25 - 20012.25) / 12.75, closed.BestValue, 6);
        }
    }
}

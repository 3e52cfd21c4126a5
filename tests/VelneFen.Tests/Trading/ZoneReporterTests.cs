using Resources;
using System;
using Trading2;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class ZoneReporterTests
    {
        [Fact]
        public void TheReportWaitsForTheFifteenMinuteAtrThenShowsTheNearestZoneOrNone()
        {
            var reporter = new ZoneReporter();
            DateTime t = new DateTime(2026, 3, 10, 9, 31, 0);
            reporter.Update(t, 100, 100.5, 99.5, 100, 100);
            Assert.False(reporter.Report.HasZone);
            Assert.Equal(StringResources.bNL(), reporter.Report.FooterText);
            // A quiet range of one-minute bars, long enough for the fifteen-minute ATR.
            for (int i = 1; i < 16 * 15; i++)
            {
                double mid = 100 + (i % 2 == 0 ? 0.25 : -0.25);
                reporter.Update(t.AddMinutes(i), mid, mid + 0.5, mid - 0.5, mid, 100);
            }
            Assert.True(reporter.Report.HasZone);
            Assert.Equal(16 * 15, reporter.updateCount);
            Assert.Equal(reporter.Engine.Zones.Exists(z => !z.Dead), reporter.Report.IsActive);
        }
    }
}

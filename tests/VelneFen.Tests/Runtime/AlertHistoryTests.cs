using Resources;
using System;
using System.Collections.Generic;
using Analysis;
using App.Protection;
using Runtime;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class AlertHistoryTests
    {
        [Fact]
        public void ScanIssuesStayWithTheirFirstTimeAndAreMarkedWhenTheyClear()
        {
            // As ScanMonitor hands each scan's issues over and SeverityPanel reads the history.
            DateTime t0 = new DateTime(2026, 3, 2, 10, 0, 0);
            var breach = new ErrorDetail(3, "Sim101", "drawdown reached", StringResources.TL());
            AlertCache.Refresh(new List<ErrorDetail> { breach, new ErrorDetail(2, "Sim102", "room low", StringResources.TL()) }, t0);
            AlertCache.Refresh(new List<ErrorDetail> { breach }, t0.AddMinutes(1));

            List<AlertEntry> critical = AlertCache.Snapshot(new List<LogRecord>(), ScSev.Critica, 300).FindAll(a => a.Subject == "Sim101");
            AlertEntry open = Assert.Single(critical);
            Assert.Equal(t0, open.Timestamp);
            Assert.Equal(StringResources.cI(), open.State);

            AlertEntry cleared = AlertCache.Snapshot(new List<LogRecord>(), ScSev.Warning, 300).Find(a => a.Subject == "Sim102");
            Assert.NotEqual(StringResources.cI(), cleared.State);
            Assert.Equal(2, AlertCache.RankFor(cleared.Severity));

            // Log records join the history below the scan issues' severities.
            var log = new List<LogRecord> { new LogRecord(1, t0.AddMinutes(2), StringResources.UT(), "close all", "", "") };
            Assert.Contains(AlertCache.Snapshot(log, ScSev.Operativa, 300), a => a.Subject == "close all");
            Assert.DoesNotContain(AlertCache.Snapshot(log, ScSev.Warning, 300), a => a.Subject == "close all");
        }
    }
}

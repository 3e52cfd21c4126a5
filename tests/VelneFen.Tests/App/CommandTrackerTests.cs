using System;
using System.IO;
using Analysis;
using App.Protection;
using Resources;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.App
{
    public class CommandTrackerTests : IDisposable
    {
        private DateTime now = new DateTime(2026, 3, 10, 14, 0, 0, DateTimeKind.Utc);
        private readonly object strategy = new object();
        private int wakes;

        public CommandTrackerTests()
        {
            NinjaTrader.Core.Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "vf-app-" + Guid.NewGuid().ToString("N"));
            SuiteStorage.DefaultDirectory = NinjaTrader.Core.Globals.UserDataDir;
            CommandTracker.Clear();
            CommandTracker.Clock = () => now;
        }

        public void Dispose()
        {
            CommandTracker.Clear();
            CommandTracker.Clock = () => DateTime.UtcNow;
        }

        // Registered the way the Auto strategy does: account, instrument, bars label, the commands it accepts and a wake-up.
        private ScanIdentity RegisterAuto()
        {
            return CommandTracker.Register(strategy, ScSuiteModule.Auto, "Sim101", "MNQ 03-26", "1 Min", "x",
                new[] { ScSuiteCommandKind.AutoOn, ScSuiteCommandKind.AutoOff, ScSuiteCommandKind.CloseAll }, o => wakes++);
        }

        [Fact]
        public void SubmittedCommandIsQueuedThenExecutedByTheSessionsHandler()
        {
            ScanIdentity session = RegisterAuto();
            CommandEntry queued = CommandTracker.Submit(session.Id, ScSuiteCommandKind.AutoOn, "c1", "panel");
            Assert.Equal(ScCommandStatus.Queued, queued.Status);
            Assert.Equal(1, wakes);
            Assert.Equal(1, CommandTracker.PendingCount(session.Id));

            CommandRecord seen = null;
            Assert.Equal(1, CommandTracker.ProcessPending(session.Id, c => { seen = c; return ValidationResult.Success("on"); }));
            Assert.Equal(ScSuiteCommandKind.AutoOn, seen.Kind);
            CommandEntry done = CommandTracker.GetResult("c1");
            Assert.Equal(ScCommandStatus.Executed, done.Status);
            Assert.Equal("on", done.Text);
            Assert.Single(CommandTracker.GetSnapshots(ScSuiteModule.Auto));
        }

        [Fact]
        public void QueueAnswersDuplicatesRejectionsAndExpiries()
        {
            ScanIdentity session = RegisterAuto();
            Assert.Equal(ScCommandStatus.Rejected, CommandTracker.Submit("nope", ScSuiteCommandKind.AutoOn, "a", null).Status);
            Assert.Equal(ScCommandStatus.Duplicate, CommandTracker.Submit(session.Id, ScSuiteCommandKind.AutoOn, "a", null).Status);
            Assert.Equal(ScCommandStatus.Rejected, CommandTracker.Submit(session.Id, ScSuiteCommandKind.StopAutomation, "b", null).Status);

            Assert.Equal(ScCommandStatus.Queued, CommandTracker.Submit(session.Id, ScSuiteCommandKind.CloseAll, "c", null).Status);
            Assert.Equal(ScCommandStatus.Duplicate, CommandTracker.Submit(session.Id, ScSuiteCommandKind.CloseAll, "d", null).Status);
            now = now.AddSeconds(11);
            Assert.Equal(0, CommandTracker.ProcessPending(session.Id, c => ValidationResult.Success("")));
            Assert.Equal(ScCommandStatus.Expired, CommandTracker.GetResult("c").Status);

            Assert.Equal(ScCommandStatus.Queued, CommandTracker.Submit(session.Id, ScSuiteCommandKind.AutoOff, "e", null).Status);
            Assert.Equal(0, CommandTracker.ProcessPending(session.Id, c => { throw new InvalidOperationException(); }));
            Assert.Equal(ScCommandStatus.Rejected, CommandTracker.GetResult("e").Status);

            // Re-registering the same owner rejects what the old session still had queued.
            Assert.Equal(ScCommandStatus.Queued, CommandTracker.Submit(session.Id, ScSuiteCommandKind.AutoOn, "f", null).Status);
            RegisterAuto();
            Assert.Equal(ScCommandStatus.Rejected, CommandTracker.GetResult("f").Status);
        }

        [Fact]
        public void HeartbeatsArePublishedAtMostEvery250Milliseconds()
        {
            ScanIdentity session = RegisterAuto();
            var first = new ScanReportBuilder(session.Id, ScSuiteModule.Auto) { Region = "one" };
            first.AddSection("S");
            first.AddLine("k", "v", 1);
            first.values["limits"] = "5";
            Assert.True(CommandTracker.ApplyHeartbeat(first.Build()));
            now = now.AddMilliseconds(100);
            Assert.False(CommandTracker.ApplyHeartbeat(new ScanReportBuilder(session.Id, ScSuiteModule.Auto) { Region = "two" }.Build()));
            ScanReport shown = CommandTracker.GetSnapshot(session.Id).Report;
            Assert.Equal("one", shown.Region);
            Assert.Equal("5", shown.LookupValue("limits"));
            Assert.Equal("v", shown.Sections[0].Lines[0].Value);

            now = now.AddMilliseconds(200);
            Assert.Equal("two", CommandTracker.GetSnapshot(session.Id).Report.Region);
            Assert.False(CommandTracker.ApplyHeartbeat(new ScanReportBuilder("unknown", ScSuiteModule.Auto).Build()));
        }

        // The Auto heartbeat carries the automation flag; the scan's per-account count of running Autos follows it.
        [Fact]
        public void AutoHeartbeatsApprovalDrivesTheAccountsRunningAutoCount()
        {
            ScanIdentity session = RegisterAuto();
            foreach (bool on in new[] { true, false })
            {
                now = now.AddSeconds(1);
                CommandTracker.ApplyHeartbeat(new ScanReportBuilder(session.Id, ScSuiteModule.Auto) { Location = session.Variant, IsApproved = on }.Build());
                var state = new CatalogState();
                state.Markets.Add(new MarketSnapshot { Symbol = "Sim101" });
                state.Offers.AddRange(CommandTracker.GetSnapshots(null));
                Assert.Equal(on ? 1 : 0, Assert.Single(ReportBuilder.BuildAnalysis(state, StringResources.Yd()).Items).StartHour);
            }
        }
    }
}

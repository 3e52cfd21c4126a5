using Resources;
using System;
using Indicators;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class ContextMonitorTests
    {
        static readonly DateTime Cutoff = new DateTime(2026, 1, 5, 10, 0, 0);

        [Fact]
        public void MonitorWithoutFeedsMakesEsPoliciesWaitForData()
        {
            DataFeedMonitor monitor = new DataFeedMonitor(null);
            monitor.ApplyOptions();
            monitor.Tick = 0.25;
            SessionRow row = monitor.BuildReport(Cutoff, Cutoff);
            Assert.Same(row, monitor.LastSnapshot);
            Assert.Equal((int)ScCtx2Bias.INVALIDO, row.DirEs);

            string errors;
            EntryPolicy s4 = PolicyPresets.ParsePolicies(PolicyPresets.PresetCore, out errors)["S4"];
            DecisionRecord record = DecisionEngine.Decide(s4, row, 1, "sig", 100, 98, 106);
            Assert.Equal(ScCtx2Dec.ESPERAR_DATOS, record.Decision);

            string label, detail;
            ResultCache.Store("NQ-ctx", "manual", record, "why");
            Assert.Same(record, ResultCache.Lookup("nq-CTX", out label, out detail));
            Assert.Equal("why", detail);
        }

        [Fact]
        public void AnAutomaticDecisionIsNotOverwrittenByAnOlderManualOne()
        {
            DecisionRecord auto = new DecisionRecord { CutoffNy = Cutoff };
            ResultCache.Store("ES-ctx", StringResources.TL(), auto, "");
            string label, detail;
            ResultCache.Store("ES-ctx", "manual", new DecisionRecord { CutoffNy = Cutoff.AddMinutes(-5) }, "");
            Assert.Same(auto, ResultCache.Lookup("ES-ctx", out label, out detail));
            DecisionRecord newer = new DecisionRecord { CutoffNy = Cutoff.AddMinutes(5) };
            ResultCache.Store("ES-ctx", "manual", newer, "");
            Assert.Same(newer, ResultCache.Lookup("ES-ctx", out label, out detail));
        }

        [Fact]
        public void OneOwnerClaimsASignalUntilItReleasesIt()
        {
            string source = StringResources.Nz(), existing;
            Assert.True(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, source, "chart-A", out existing));
            Assert.True(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, source, "chart-A", out existing));
            Assert.False(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, source, "chart-B", out existing));
            Assert.Equal(source + StringResources.wv() + "chart-A", existing);
            RequestDeduplicator.Release("acct-dedup", Cutoff, source, "chart-B");
            Assert.False(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, source, "chart-B", out existing));
            RequestDeduplicator.Release("acct-dedup", Cutoff, source, "chart-A");
            Assert.True(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, source, "chart-B", out existing));
            Assert.True(RequestDeduplicator.TryClaim("acct-dedup", Cutoff, "untracked", "chart-C", out existing));
            RequestDeduplicator.Release("acct-dedup", Cutoff, source, "chart-B");
        }
    }
}

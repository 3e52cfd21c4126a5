using System;
using System.Collections.Generic;
using Indicators;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class DecisionEngineTests
    {
        static readonly DateTime T0 = new DateTime(2026, 1, 5, 15, 0, 0);

        static SessionRow Row(int dirEs)
        {
            return new SessionRow { DirEs = dirEs, CutoffNy = T0 };
        }

        [Fact]
        public void PresetPolicyEntersOnlyWithEsBehindTheTrade()
        {
            string errors;
            Dictionary<string, EntryPolicy> policies = PolicyPresets.ParsePolicies(PolicyPresets.PresetCore, out errors);
            Assert.Equal("", errors);
            EntryPolicy s4 = policies["s4"];

            DecisionRecord enter = DecisionEngine.Decide(s4, Row(1), 1, "sig-1", 100, 98, 106);
            Assert.Equal(ScCtx2Dec.ENTRAR, enter.Decision);
            Assert.Equal("S4", enter.SetupId);
            Assert.Equal(ScCtx2Dec.ESPERAR, DecisionEngine.Decide(s4, Row(-1), 1, "sig-2", 100, 98, 106).Decision);
            Assert.Equal(ScCtx2Dec.ESPERAR_DATOS, DecisionEngine.Decide(s4, Row((int)ScCtx2Bias.INVALIDO), 1, "sig-3", 100, 98, 106).Decision);
            Assert.Equal(ScCtx2Dec.ESPERAR_DATOS, DecisionEngine.Decide(s4, null, 1, "sig-4", 100, 98, 106).Decision);

            // An informative policy has no filters and enters even without a row.
            DecisionRecord informative = DecisionEngine.Decide(PolicyPresets.ParsePolicies(PolicyPresets.PresetFull, out errors)["OS1"], null, -1, "sig-5", 100, 102, 94);
            Assert.True(informative.AutoEnter);
            Assert.Equal(ScCtx2Dec.ENTRAR, informative.Decision);
        }

        [Fact]
        public void ZoneAheadCloserThanTheMinimumRatioDiscards()
        {
            string errors;
            EntryPolicy policy = PolicyPresets.ParsePolicies("P1=EXIGIR_ES,0,NO,2R", out errors)["P1"];
            Assert.Equal(2.0, policy.MinRatio);
            SessionRow row = Row(1);
            // The zone's low edge is 1 point ahead of a long entry with 2 points of risk.
            row.Levels.Add(new ZoneSignal { Timeframe = "5m", Bottom = 101, Top = 102 });

            DecisionRecord record = DecisionEngine.Decide(policy, row, 1, "sig", 100, 98, 106);
            Assert.Equal(0.5, record.RAvailable, 6);
            Assert.Equal(ScCtx2Dec.DESCARTAR, record.Decision);
            // Without a stop the ratio is unknown, and an unknown ratio never discards.
            Assert.Equal(ScCtx2Dec.ENTRAR, DecisionEngine.Decide(policy, row, 1, "sig", 100, double.NaN, 106).Decision);
        }

        [Fact]
        public void ZoneContactWaitsUntilTheTrackerSeesARejection()
        {
            LevelTracker tracker = new LevelTracker();
            ZoneSignal zone = tracker.Record("5m", 0, 100, 102, T0, 1, 101, "test");
            EntryPolicy policy = new EntryPolicy { Name = "P1", Mode = ScCtx2Pol.INFORMATIVO, RequireZoneContact = true };
            SessionRow row = Row(1);
            row.ZonesReady = true;
            row.Levels.AddRange(tracker.SnapshotSince(T0));
            Assert.Equal(ScCtx2Dec.ESPERAR, DecisionEngine.Decide(policy, row, 1, "sig", 106, 104, 112).Decision);

            // Price dips into the zone from above and closes 2 points (MaxAtr x tolerance) over it.
            tracker.Evaluate(T0.AddMinutes(5), 103, 105, 101.5, 104.5);
            Assert.Equal(ScZ2State.RECHAZO, zone.State);
            row.Levels.Clear();
            row.Levels.AddRange(tracker.SnapshotSince(T0));
            Assert.Equal(ScCtx2Dec.ENTRAR, DecisionEngine.Decide(policy, row, 1, "sig", 106, 104, 112).Decision);
        }

        [Fact]
        public void TrackerMergesNearbyZonesAndExpiresThem()
        {
            LevelTracker tracker = new LevelTracker();
            ZoneSignal first = tracker.Record("5m", 1, 100, 102, T0, 1, 101, "a");
            ZoneSignal merged = tracker.Record("5m", 1, 102.2, 103, T0.AddMinutes(1), 2, 102, "b");
            Assert.Same(first, merged);
            Assert.Equal(100, merged.Bottom);
            Assert.Equal(103, merged.Top);
            Assert.Equal(2, merged.Version);
            Assert.NotSame(first, tracker.Record("15m", 1, 100, 102, T0, 1, 101, "c"));

            tracker.Evaluate(merged.Expires, 90, 91, 89, 90);
            Assert.Equal(ScZ2State.CADUCADA, first.State);
            Assert.False(first.Live);
        }

        [Fact]
        public void PolicyTextErrorsSkipOnlyTheBrokenEntry()
        {
            string errors;
            Dictionary<string, EntryPolicy> policies = PolicyPresets.ParsePolicies("S4=NO_SUCH_MODE,0,NO;P1=EXIGIR_ES,99,NO;P4", out errors);
            Assert.False(policies.ContainsKey("S4"));
            Assert.Equal(30, policies["P1"].RearmCount);
            Assert.Equal(ScCtx2Rearm.CONFIRMACION_PRECIO, policies["P1"].RearmMode);
            Assert.False(policies.ContainsKey("P4"));
            Assert.Contains("S4", errors);
            Assert.Contains("P4", errors);
        }
    }
}

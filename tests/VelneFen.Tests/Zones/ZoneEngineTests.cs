using System;
using System.Collections.Generic;
using App.Trading.Zones;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class ZoneEngineTests
    {
        internal struct Bar
        {
            public DateTime Time; public double O, H, L, C;
            public Bar(DateTime t, double o, double h, double l, double c) { Time = t; O = o; H = h; L = l; C = c; }
        }

        // 15-minute bars spread over 1-minute bars: the high on the 6th minute, the low on the 10th.
        private static List<Bar> Quarters(DateTime start, double[][] q)
        {
            var list = new List<Bar>();
            DateTime t = start;
            foreach (var b in q)
                for (int i = 0; i < 15; i++)
                {
                    t = t.AddMinutes(1);
                    double o = b[0] + (b[3] - b[0]) * i / 15.0, c = b[0] + (b[3] - b[0]) * (i + 1) / 15.0;
                    list.Add(new Bar(t, o, i == 5 ? b[1] : Math.Max(o, c), i == 9 ? b[2] : Math.Min(o, c), c));
                }
            return list;
        }

        private static void Add(List<Bar> list, params double[][] bars)
        {
            foreach (var b in bars) list.Add(new Bar(list[list.Count - 1].Time.AddMinutes(1), b[0], b[1], b[2], b[3]));
        }

        // A demand zone 19996-20002 from a displacement that breaks the 20030 swing, confirmed on the
        // next quarter, then touched on 1-minute bars: sweep of the 20006 low, reclaim, and a strong
        // bar that closes over the 20022 swing high. The untaken 20100 swing is the target.
        internal static List<Bar> ZoneToEntry()
        {
            var q = new List<double[]>();
            for (int i = 0; i < 12; i++) q.Add(i % 2 == 0 ? new[] { 20000.0, 20010, 19990, 20005 } : new[] { 20005.0, 20010, 19990, 20000 });
            q[4] = new[] { 20000.0, 20100, 19990, 20005 };
            q.Add(new[] { 20000.0, 20030, 19995, 20005 });
            q.Add(new[] { 20005.0, 20010, 19992, 20000 });
            q.Add(new[] { 20000.0, 20010, 19992, 20002 });
            q.Add(new[] { 20002.0, 20006, 19996, 20000 });
            q.Add(new[] { 20000.0, 20045, 19998, 20042 });
            q.Add(new[] { 20042.0, 20055, 20035, 20050 });
            var list = Quarters(new DateTime(2026, 3, 2, 4, 0, 0), q.ToArray());
            Add(list,
                new[] { 20050.0, 20051, 20040, 20041 }, new[] { 20041.0, 20042, 20030, 20031 }, new[] { 20031.0, 20032, 20020, 20021 },
                new[] { 20021.0, 20022, 20010, 20012 }, new[] { 20012.0, 20014, 20006, 20008 }, new[] { 20008.0, 20016, 20007, 20015 },
                new[] { 20015.0, 20020, 20012, 20018 }, new[] { 20018.0, 20022, 20016, 20017 }, new[] { 20017.0, 20019, 20010, 20011 },
                new[] { 20011.0, 20013, 20008, 20009 }, new[] { 20009.0, 20010, 19999, 20001 }, new[] { 20001.0, 20010, 20000, 20009 },
                new[] { 20009.0, 20024, 20008, 20023.5 });
            return list;
        }

        internal static List<ZoneRecord> Feed(TradeSimulator sim, List<Bar> bars)
        {
            var events = new List<ZoneRecord>();
            foreach (var b in bars) events.AddRange(sim.ProcessBar(b.Time, b.O, b.H, b.L, b.C, 100));
            return events;
        }

        [Fact]
        public void ZoneTouchSweepAndShiftGiveAnEntryThatThePaperTradeTakesToTarget()
        {
            var sim = new TradeSimulator("NQ") { LogEnabled = true };
            var bars = ZoneToEntry();
            for (int i = 0; i < 40; i++) { double o = 20023.5 + i * 2; Add(bars, new[] { o, o + 2.5, o - 0.5, o + 2 }); }
            List<ZoneRecord> events = Feed(sim, bars);

            ZoneRecord entry = Assert.Single(sim.ValidatedSignals);
            Assert.Equal(1, entry.Direction);
            Assert.Equal(20002, entry.Zone.Upper);
            Assert.Equal(19996, entry.Zone.Lower);
            Assert.Equal(20023.5, entry.EntryPrice);
            Assert.Equal(19995.5, entry.StopPrice);     // far edge less two buffers of a tick
            Assert.Equal(20100, entry.TargetPrice);
            Assert.Contains(events, e => e.Time < entry.Time && e.InstitutionalZoneId == entry.InstitutionalZoneId);

            TradeState trade = Assert.Single(sim.ClosedTrades);
            Assert.Equal(20023.75, trade.EntryPrice);    // next open plus a tick
            Assert.Equal(20100, trade.ExitPrice);
            Assert.Equal((20100 - 20023.75) / 28.25, trade.FinalR, 6);
            Assert.Single(sim.TradeLog);
        }

        [Fact]
        public void OpenThroughTheStopCancelsThePendingEntry()
        {
            var sim = new TradeSimulator("NQ") { LogEnabled = true };
            var bars = ZoneToEntry();
            Add(bars, new[] { 19990.0, 19995, 19985, 19992 });
            Feed(sim, bars);
            Assert.Equal(1, sim.CancelledCount);
            Assert.Null(sim.ActiveTrade);
            Assert.Empty(sim.ClosedTrades);
        }

        [Fact]
        public void GapThroughTheStopExitsAtTheOpenLessATick()
        {
            var sim = new TradeSimulator("NQ") { LogEnabled = true };
            var bars = ZoneToEntry();
            Add(bars, new[] { 20023.5, 20026, 20020, 20024 }, new[] { 19990.0, 19992, 19980, 19985 });
            Feed(sim, bars);
            TradeState trade = Assert.Single(sim.ClosedTrades);
            Assert.Equal(19989.75, trade.ExitPrice);
            Assert.True(trade.FinalR < -1);
        }

        [Fact]
        public void OneMinuteCloseBeyondTheFarEdgeKillsTheZone()
        {
            var sim = new TradeSimulator("NQ");
            var bars = ZoneToEntry();
            bars.RemoveRange(bars.Count - 3, 3);
            Add(bars, new[] { 20009.0, 20010, 19990, 19994 });
            List<ZoneRecord> events = Feed(sim, bars);
            ZoneSnapshot zone = Assert.Single(sim.Strategy.Zones);
            Assert.True(zone.Dead);
            Assert.Equal(7, zone.Grade);
            Assert.Empty(sim.ValidatedSignals);
            Assert.DoesNotContain(events, e => !double.IsNaN(e.EntryPrice));
        }

        [Fact]
        public void EntryStagesAreTracedInOrderAndTooLittleRoomRejectsTheEntry()
        {
            var sim = new TradeSimulator("NQ");
            sim.Strategy.TrackingEnabled = true;
            Feed(sim, ZoneToEntry());
            var stages = sim.Strategy.Signals.ConvertAll(t => t.Stage);
            var expected = new[] { MpIzeStage.INSTITUTIONAL_ZONE, MpIzeStage.FIRST_TOUCH, MpIzeStage.LOCAL_SWEEP_1M, MpIzeStage.MSS_1M,
                MpIzeStage.CONFIRMATION, MpIzeStage.ANTI_CHASE, MpIzeStage.ROOM_TO_TARGET, MpIzeStage.RISK_OK, MpIzeStage.IZ_ENTRY };
            int at = -1;
            foreach (var stage in expected) { at = stages.IndexOf(stage, at + 1); Assert.True(at >= 0, stage.ToString()); }
            Assert.Equal(MpIzeReject.NONE, sim.Strategy.Signals[at].Reject);

            var strict = new TradeSimulator("NQ");
            strict.Strategy.TrackingEnabled = true;
            strict.Strategy.Options.Multiplier = 5;     // room to the 20100 target is about 2.7 R
            Feed(strict, ZoneToEntry());
            TraceRecord last = strict.Strategy.Signals[strict.Strategy.Signals.Count - 1];
            Assert.Equal(MpIzeStage.ROOM_TO_TARGET, last.Stage);
            Assert.Equal(MpIzeReject.ROOM_TO_TARGET_TOO_SMALL, last.Reject);
            Assert.Empty(strict.ValidatedSignals);
        }

        private static TouchState Level(int bar, double price, int taken)
        {
            return new TouchState { BarIndex = bar, Phase = -1, Elapsed = price, LastIndex = taken };
        }

        [Fact]
        public void SweepScanReportsTheFurthestStageReached()
        {
            // Demand leg from origin bar 10 down to 95, close 101.
            var swept = ZoneEngine.ScanLiquiditySweeps(new List<TouchState> { Level(5, 98, 10) }, 1, 10, 11, 95, 101, 2, 20, false);
            Assert.True(swept.IsRejected);
            Assert.Equal(MpIzeReject.NONE, swept.Reject);
            Assert.Equal(98, swept.StopPrice);

            var noClose = ZoneEngine.ScanLiquiditySweeps(new List<TouchState> { Level(5, 98, 11) }, 1, 10, 11, 95, 97, 2, 20, false);
            Assert.Equal(MpIzeReject.SWEEP_NO_CLOSE_BACK, noClose.Reject);

            var notReached = ZoneEngine.ScanLiquiditySweeps(new List<TouchState> { Level(5, 90, -1) }, 1, 10, 11, 95, 101, 2, 20, false);
            Assert.Equal(MpIzeReject.SWEEP_NOT_REACHED, notReached.Reject);

            var taken = ZoneEngine.ScanLiquiditySweeps(new List<TouchState> { Level(5, 98, 7) }, 1, 10, 11, 95, 101, 2, 20, false);
            Assert.Equal(MpIzeReject.SWEEP_ALREADY_TAKEN, taken.Reject);
            Assert.Equal(1, taken.BarCount);

            var outside = ZoneEngine.ScanLiquiditySweeps(new List<TouchState> { Level(10, 98, 10), Level(-20, 98, 10) }, 1, 10, 11, 95, 101, 2, 20, false);
            Assert.Equal(MpIzeReject.SWEEP_NO_LEVEL, outside.Reject);
        }
    }
}

using System;
using System.Collections.Generic;
using Licensing;
using Licensing2;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    public class EngineTests
    {
        static readonly DateTime Day = new DateTime(2026, 3, 2);

        static TimeSample Sample(DateTime t, double close)
        {
            return new TimeSample { Timestamp = t, Primary = close, Secondary = close + 0.5, Tertiary = close - 0.5, Quaternary = close, Quinary = 100 };
        }

        [Fact]
        public void FourSlotEngineDecidesOncePerPrimaryBarWhenAllSeriesArrived()
        {
            var engine = new TrendSignalEngine(new StrategySettings());
            var closed = new List<SnapshotRecord>();
            DateTime t = Day.AddHours(10);
            Assert.Empty(engine.ProcessTick(0, Sample(t, 100), closed));
            Assert.Empty(engine.ProcessTick(1, Sample(t, 50), closed));
            Assert.Empty(engine.ProcessTick(2, Sample(t, 60), closed));
            SignalState state = Assert.Single(engine.ProcessTick(3, Sample(t, 70), closed));
            Assert.Equal(t, state.EntryDate);
            Assert.Equal(100, state.EntryPrice);
            // Fresh series lack history: the engine stands aside.
            Assert.True(state.IsLong);
            Assert.Equal(McDecision.NoOperar, state.Decision);
            // A repeated sample is dropped; a primary bar a companion never reached is decided
            // when the next primary bar arrives.
            Assert.Empty(engine.ProcessTick(3, Sample(t, 70), closed));
            Assert.Empty(engine.ProcessTick(0, Sample(t.AddMinutes(1), 101), closed));
            Assert.Equal(t.AddMinutes(1), Assert.Single(engine.ProcessTick(0, Sample(t.AddMinutes(2), 102), closed)).EntryDate);
        }

        static SlopeRecord Record(int i, double open, double high, double low, double close, double volume)
        {
            return new SlopeRecord { Index = i, Stamp = Day.AddHours(10).AddMinutes(i), Primary = open, Secondary = high, Tertiary = low, Quaternary = close, Quinary = volume };
        }

        [Fact]
        public void ZoneDetectorListsARejectionZoneAndDropsItWhenClosedThrough()
        {
            var detector = new ZoneDetector(new DetectorOptions());
            for (int i = 0; i < 12; i++) detector.Detect(Record(i, 100, 100.5, 99.5, 100.25, 100));
            // Long lower wick on a wide bar with three times the volume.
            ZoneSet2 set = detector.Detect(Record(12, 100, 100.3, 97.3, 100.2, 300));
            Zone2 zone = Assert.Single(set.Zones);
            Assert.Equal(VelneFenLib.Legacy.ScZoneType.Rechazo, zone.Kind);
            Assert.Equal(1, zone.Side);
            Assert.Equal(97.3, zone.Bottom);
            Assert.Equal(65, zone.Relevance);
            set = detector.Detect(Record(13, 96.5, 97, 96.3, 96.4, 100));
            Assert.Empty(set.Zones);
            Assert.Equal(VelneFenLib.Legacy.ScZoneState.Invalidada, Assert.Single(detector.All).State);
        }

        [Fact]
        public void ZonePipelineStandsAsideWithoutADirection()
        {
            var engine = new TrendSignalEngine(new StrategySettings());
            var trend = new TrendDetector(new SignalParameters { SlopeThreshold = 0.25, ConfirmBarCount = 3 });
            var zones = new ZoneDetector(new DetectorOptions { ZoneWidthFactor = 0.25, ConfirmBars = 3 });
            var exec = new ZoneSignalEngine(new ZoneThresholds { TickSize = 0.25, PivotRadius = 2 });
            var closed = new List<SnapshotRecord>();
            var rows = new List<ReportRow>();
            PositionState position = null;
            for (int i = 0; i < 20; i++)
            {
                DateTime t = Day.AddHours(10).AddMinutes(i);
                List<SignalState> states = null;
                for (int slot = 0; slot < 4; slot++) states = engine.ProcessTick(slot, Sample(t, 100), closed);
                SlopeRecord bar = Record(i, 100, 100.5, 99.5, 100, 100);
                EngineState state = trend.Evaluate(bar);
                position = exec.Evaluate(Assert.Single(states), state, zones.Detect(bar), rows);
                Assert.Equal(0, state.Rank);
            }
            Assert.Equal(VelneFenLib.Legacy.McExec.NoOperar, position.Executor);
            Assert.Equal(0, position.EntryBar);
            Assert.False(position.IsActive);
        }

        static SlopeWindow Window(int i, double mid)
        {
            return new SlopeWindow { Index = i, StartStamp = Day.AddHours(10).AddMinutes(i), EndStamp = Day.AddHours(10).AddMinutes(i + 1),
                Primary = mid, Secondary = mid + 0.5, Tertiary = mid - 0.5, Quaternary = mid, Quinary = 100 };
        }

        static SlopeWindow Bar(int i, double open, double high, double low, double close, double volume)
        {
            return new SlopeWindow { Index = i, StartStamp = Day.AddHours(10).AddMinutes(i), Primary = open, Secondary = high, Tertiary = low, Quaternary = close, Quinary = volume };
        }

        [Fact]
        public void ZoneAnalyzerReportsTheNearestZoneWithItsNamedLevels()
        {
            var analyzer = new ZoneAnalyzer(new StrategySettings2 { EntryRatio = 0.25, LowScore = 55, HighScore = 70, MaxOppositeSignals = 2, MaxAgeBars = 240 });
            for (int i = 0; i < 12; i++) analyzer.Analyze(Bar(i, 100, 100.5, 99.5, 100.25, 100));
            analyzer.levelLabels = new Dictionary<string, double> { { "VWAP", 98 } };
            ZoneSet set = analyzer.Analyze(Bar(12, 100, 100.3, 97.3, 100.2, 300));
            ZoneRecord zone = Assert.Single(set.Zones);
            Assert.Same(zone, set.Previous);
            Assert.Null(set.Latest);
            Assert.Equal(ScZoneType.Rechazo, zone.Kind);
            Assert.Equal(97.3, zone.High);
            Assert.Equal(100, zone.Low);
            Assert.Contains("VWAP", zone.Notes);
            Assert.Equal(ScZoneState.Fresca, zone.State);
            set = analyzer.Analyze(Bar(13, 96.5, 97, 96.3, 96.4, 100));
            Assert.Empty(set.Zones);
        }

        [Fact]
        public void MarketStateEngineFollowsRisingSwingsAndWaitsForWarmUp()
        {
            var engine = new MarketStateEngine(1, new AnalyzerSettings { MinBodyRatio = 0.25, MinConfirmBars = 2, ZoneWidthLimit = 20, UseTrendFilter = false }, 20, 14, 14, 200);
            double price = 100;
            int index = 0;
            BarAnalysis analysis = null;
            // Up 10 over five bars, down 6 over five bars: higher highs and higher lows.
            for (int leg = 0; leg < 8; leg++)
                for (int k = 0; k < 5; k++)
                {
                    price += leg % 2 == 0 ? 2 : -1.2;
                    analysis = engine.Analyze(Window(index++, price));
                }
            Assert.Equal(1, analysis.TrendSnapshot.BarIndex);
            Assert.False(analysis.IsReady);
            Assert.Equal(0, analysis.Bias);
            Assert.True(engine.TrendEngine.Swings.Count >= 4);
        }

        [Fact]
        public void AggregatorClosesAPeriodOnItsLastBar()
        {
            var aggregator = new TimeframeAggregator(3);
            var closedBars = new List<SlopeWindow>();
            for (int m = 1; m <= 4; m++)
                closedBars.AddRange(aggregator.Aggregate(Window(m, 100 + m), Day.AddHours(10).AddMinutes(m)));
            SlopeWindow bar = Assert.Single(closedBars);
            Assert.Equal(103.5, bar.Secondary);
            Assert.Equal(100.5, bar.Tertiary);
            Assert.Equal(103, bar.Quaternary);
            Assert.Equal(300, bar.Quinary);
        }

        [Fact]
        public void OpeningRangeBreaksOnlyAfterTheRangeCloses()
        {
            var range = new OpeningRangeBreakout(0.25);
            var events = new List<string>();
            DateTime open = Day.Add(range.RangeStart);
            for (int m = 0; m < 5; m++) range.ProcessBar(m, open.AddMinutes(m), open.AddMinutes(m), 101 + m * 0.1, 99, 100, events);
            Assert.True(range.IsRangeOpen);
            Assert.Empty(events);
            range.ProcessBar(5, open.AddMinutes(5), open.AddMinutes(5), 103, 101, 102, events);
            Assert.True(range.IsArmed);
            Assert.Equal(101.4, range.RangeHigh, 6);
            Assert.Equal(range.LongLeg.Message, Assert.Single(events));
            Assert.Equal(ScLevelEvent.Rotura, range.LongLeg.CurrentEvent);
            // After the cutoff nothing is evaluated.
            Assert.False(range.IsTradingWindow(Day.Add(range.CutoffTime)));
        }

        [Fact]
        public void SessionWindowAcrossMidnightWatchesItsLevelsOnlyWhenComplete()
        {
            var asia = new SessionWindow("Asia", new TimeSpan(22, 0, 0), new TimeSpan(2, 0, 0), 0.25);
            var late = new SessionWindow("Asia", new TimeSpan(22, 0, 0), new TimeSpan(2, 0, 0), 0.25);
            var messages = new List<string>();
            var lateMessages = new List<string>();
            DateTime start = Day.AddHours(22);
            for (int m = 0; m < 240; m++)
            {
                double mid = 100 + (m % 10) * 0.1;
                asia.Update(m, start.AddMinutes(m), start.AddMinutes(m), mid + 0.5, mid - 0.5, mid, messages);
                if (m >= 60) late.Update(m, start.AddMinutes(m), start.AddMinutes(m), mid + 0.5, mid - 0.5, mid, lateMessages);
            }
            Assert.Equal(Day, asia.SessionDate);
            Assert.Empty(messages);
            DateTime close = start.AddMinutes(240);
            asia.Update(240, close, close, 99.6, 97, 97.2, messages);
            late.Update(240, close, close, 99.6, 97, 97.2, lateMessages);
            Assert.True(asia.JustEnded);
            Assert.False(asia.IsIncomplete);
            Assert.Equal(asia.DownBreakDetector.Message, Assert.Single(messages));
            Assert.True(late.IsIncomplete);
            Assert.Empty(lateMessages);
        }

        static BarAnalysis Ready(int bias, double score)
        {
            return new BarAnalysis { IsReady = true, Bias = bias, Score = score };
        }

        [Fact]
        public void ConfluenceNeedsAgreementAndThePrimaryCanVeto()
        {
            ConfluenceResult aligned = ConfluenceEvaluator.Evaluate(Ready(1, 0.6), Ready(1, 0.5), Ready(1, 0.4), 3, 2, 1, 1.0);
            Assert.True(aligned.IsAligned);
            Assert.Equal(1, aligned.Direction);
            Assert.Equal(1, aligned.DominantBias);
            // The weighted score is positive, but the primary timeframe leans the other way.
            ConfluenceResult vetoed = ConfluenceEvaluator.Evaluate(Ready(-1, -0.3), Ready(1, 0.9), Ready(1, 0.9), 1, 3, 3, 1.0);
            Assert.Equal(0, vetoed.Direction);
            Assert.True(vetoed.IsConflicting);
            // Without the two faster timeframes, strength is cut to 60 percent.
            ConfluenceResult partial = ConfluenceEvaluator.Evaluate(new BarAnalysis(), Ready(1, 0.5), Ready(1, 0.5), 3, 2, 1, 1.0);
            Assert.True(partial.IsPartial);
            Assert.Equal(0.3, partial.Strength, 6);
        }

        [Fact]
        public void SessionAnalyzerPublishesClosedSessionLevelsAndMarksBreaks()
        {
            var analyzer = new SessionAnalyzer();
            DateTime start = Day.AddHours(9).AddMinutes(31);
            for (int m = 0; m < 390; m++)
            {
                double mid = 100 + Math.Sin(m / 20.0) * 5;
                analyzer.AddBar(start.AddMinutes(m), mid + 0.5, mid - 0.5, mid, 1);
            }
            Assert.Empty(analyzer.Frame.Settings.FindAll(s => s.Order == 2 && !s.IsSelected));
            analyzer.AddBar(Day.AddHours(16).AddMinutes(1), 101, 100, 100.5, 1);
            SessionRange session = analyzer.Frame.Sessions.Find(s => s.Index == 2);
            Assert.False(session.IsActive);
            var high = analyzer.Frame.Settings.Find(s => s.Order == 2 && s.IsVisible);
            var low = analyzer.Frame.Settings.Find(s => s.Order == 2 && !s.IsVisible);
            Assert.Equal(105.5, high.Scale, 1);
            Assert.Equal(94.5, low.Scale, 1);
            Assert.False(high.IsDirty);
            // A close above the session high breaks it for good.
            analyzer.AddBar(Day.AddHours(16).AddMinutes(2), 107, 104, 106.5, 1);
            Assert.True(analyzer.Frame.Settings.Find(s => s.Order == 2 && s.IsVisible).IsDirty);
        }
    }
}

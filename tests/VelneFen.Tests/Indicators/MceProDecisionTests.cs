using System;
using System.Collections.Generic;
using Licensing;
using Resources;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Indicators
{
    public class MceProDecisionTests
    {
        const double Tick = 0.25;

        // DataLoaded's engines with the indicator's defaults, fed as Ana_OnBarUpdate feeds the
        // multi-market engine (one bar a market a minute) and as Process feeds the layers the
        // decision reads. A rise with pullbacks on every market; ES (market 1) can stay unfed,
        // as when its contract does not resolve.
        static List<Tuple<SignalState, ExecutionInfo>> Run(bool withEs)
        {
            var cfg = new StrategySettings { PullbackRatio = Tick, SessionStart = new TimeSpan(9, 30, 0), SessionEnd = new TimeSpan(16, 0, 0), UseVolumeFilter = true, ReverseSignals = true, MinSignalsPerDay = 5, AtrPeriod = 14, CooldownBars = 2 };
            var engine = new TrendSignalEngine(cfg, null);
            var tf1 = new MarketStateEngine(1, new AnalyzerSettings { MinBodyRatio = Tick, MinConfirmBars = 2, ZoneWidthLimit = 20d, AtrPeriod = 14 }, 20, 14, 14, 30);
            var tf3 = new MarketStateEngine(3, new AnalyzerSettings { MinBodyRatio = Tick, MinConfirmBars = 2, ZoneWidthLimit = 30d, AtrPeriod = 14 }, 20, 14, 14, 25);
            var tf15 = new MarketStateEngine(15, new AnalyzerSettings { MinBodyRatio = Tick, MinConfirmBars = 2, ZoneWidthLimit = 60d, AtrPeriod = 14 }, 20, 14, 14, 22);
            var agg3 = new TimeframeAggregator(3);
            var agg15 = new TimeframeAggregator(15);
            var osc = new MomentumEvaluator { OverboughtLevel = 70, OversoldLevel = 30, StrongOverboughtLevel = 80, StrongOversoldLevel = 20, NearEmaThreshold = 1.5, FarEmaThreshold = 2.5 };
            var zoneEngine = new ZoneAnalyzer(new StrategySettings2 { EntryRatio = Tick, LowScore = 55, HighScore = 70, MaxOppositeSignals = 2, MaxAgeBars = 240d });
            var decision = new SignalEngine(new DetectorSettings
            {
                RangeRatio = Tick, MinRangeWidth = 20, RiskLevel = MpNivel.Alta, MinLevel = MpNivel.Alta, ConfirmOnClose = true, UseTrendFilter = true,
                UseVolumeFilter = true, UseSpreadFilter = true, UseTimeFilter = true, MinBarsInRange = 2, UpperLimit = 70, LowerLimit = 30, MaxLimit = 80, MinLimit = 20,
                MinScore = 1, WarmupBars = 10, CooldownMinutes = 45, AllowRetest = true, ConfirmBars = 2, StopMultiplier = 1.5, TargetMultiplier = 2, TrailMultiplier = 2,
                ExitMultiplier = 2, UseSessionFilter = true, AlertsEnabled = false, LotSize = 1, TimeoutBars = 60, ReentryBars = 5, SessionStart = cfg.SessionStart, IsActive = true
            });
            var vwapNq = new SessionVwap { IsAfterHours = false, UsesSubSessions = true, SessionOpen = new TimeSpan(9, 30, 0) };
            var struct3 = new MarketStructureTracker();
            var pressure = new TrendMeter();
            var vwapWatch = new PressureTracker();
            var result = new List<Tuple<SignalState, ExecutionInfo>>();
            var closed = new List<SnapshotRecord>();
            int idx = 0;
            DateTime start = new DateTime(2026, 3, 10, 8, 0, 0);
            for (int i = 0; i < 180; i++)
            {
                DateTime t = start.AddMinutes(i);
                double wave = 20000 + 0.5 * i + 6 * Math.Sin(i * Math.PI / 10), prev = 20000 + 0.5 * (i - 1) + 6 * Math.Sin((i - 1) * Math.PI / 10);
                var events = new List<SignalState>();
                for (int m = 0; m < 4; m++)
                {
                    if (m == 1 && !withEs) continue;
                    double k = 1 + m * 0.1;
                    events.AddRange(engine.ProcessTick(m, new TimeSample { Timestamp = t, Primary = prev * k, Secondary = (Math.Max(prev, wave) + 0.5) * k, Tertiary = (Math.Min(prev, wave) - 0.5) * k, Quaternary = wave * k, Quinary = 1000 }, closed));
                }
                foreach (SignalState ev in events)
                {
                    MarketSnapshot mf = ev.Snapshots[0];
                    var cur = new SlopeWindow { Index = ++idx, StartStamp = ev.EntryDate, EndStamp = ev.EntryDate, Primary = ev.ExitPrice, Secondary = ev.StopPrice, Tertiary = ev.TargetPrice, Quaternary = ev.EntryPrice, Quinary = ev.PositionSize };
                    vwapNq.AddBar(cur, ev.EntryDate);
                    mf.IsTrendActive = vwapNq.IsValid; mf.SmoothedMean = vwapNq.Vwap; mf.StdDev = vwapNq.VwapStdDev;
                    double tickPx = mf.Atr > 0 ? mf.Atr : Math.Max(Tick, ev.StopPrice - ev.TargetPrice);
                    mf.SlopeChange = vwapNq.IsValid ? vwapNq.GetSlope(tickPx) : 0;
                    tf1.Analyze(cur);
                    bool anyHigher = false;
                    foreach (SlopeWindow c3 in agg3.Aggregate(cur, ev.EntryDate)) { tf3.Analyze(c3); anyHigher = true; }
                    foreach (SlopeWindow c15 in agg15.Aggregate(cur, ev.EntryDate)) tf15.Analyze(c15);
                    MarketStructure structInfo = struct3.Process(cur, ev.EntryDate, tf3.Atr.Value);
                    pressure.Update(cur, 0, false, mf.VolumeRatio, tf1.Atr.Value);
                    vwapWatch.TrackPressure(cur, mf.SmoothedMean, mf.IsTrendActive, tf3.Atr.Value, mf.SlopeChange, pressure.Value);
                    MomentumReport oscInfo = osc.EvaluateMomentum(tf3, tf1, cur.Quaternary, cur.Secondary, cur.Tertiary, anyHigher);
                    zoneEngine.levelLabels = new Dictionary<string, double> { { "VWAP", mf.SmoothedMean } };
                    ZoneSet zoneInfo = zoneEngine.Analyze(cur);
                    ConfluenceResult mtfInfo = ConfluenceEvaluator.Evaluate(tf15.LastAnalysis, tf3.LastAnalysis, tf1.LastAnalysis, 45, 35, 20, withEs ? 1.0 : 0.8);
                    var pocket = new PocketState { Execution = ev, CurrentBar = cur, EntryTime = ev.EntryDate, Range = mtfInfo, Breakout = oscInfo, Quote = zoneInfo, StopLoss = tf1.Atr.Value, TakeProfit = tf3.Atr.Value, OpenPrice = tf3.Ema.Update(cur.Quaternary), Context = structInfo, Note = vwapWatch.StatusText };
                    result.Add(Tuple.Create(ev, decision.Evaluate(pocket)));
                }
            }
            return result;
        }

        [Fact]
        public void TheDecisionFollowsTheMarketsAndFillsWhatTheChartDraws()
        {
            var all = Run(true);
            var noEs = Run(false);
            // All four markets: the multi-market engine buys in the rise; the decision prepares
            // over a box, then confirms on a close above it and is invalidated below it.
            Assert.Contains(all, r => r.Item1.Decision == McDecision.Comprar);
            int p = all.FindIndex(r => r.Item2.Mode == MpExec.PrepararLong && r.Item1.Decision != McDecision.NoOperar && r.Item2.IsSent);
            int c = all.FindIndex(p, r => r.Item2.Mode == MpExec.LongConfirmado);
            ExecutionInfo prep = all[c - 1].Item2, conf = all[c].Item2;
            Assert.Equal(ZoneSignalEngine.StateText(VelneFenLib.Legacy.McExec.PrepararLong), all[p].Item2.ErrorText);
            Assert.Equal(new object[] { MpExec.PrepararLong, 1, prep.Ask, prep.Bid - 2 * Tick, MpProj.Proyeccion },
                new object[] { prep.Mode, prep.LastBar, prep.Notional, prep.Commission, prep.Projection.Projection });
            Assert.True(prep.Bid < prep.Ask && double.IsNaN(prep.NetPnl));
            Assert.True(conf.IsSent);
            Assert.Equal(StringResources.Fy(), conf.ErrorText);
            Assert.Equal(new object[] { -9, all[c].Item1.EntryPrice, prep.Ask, prep.Commission, 1, MpProj.Confirmada, prep.Commission },
                new object[] { conf.LastBar, conf.NetPnl, conf.Notional, conf.Commission, conf.Projection.Index, conf.Projection.Projection, conf.Projection.HighPrice });
            Assert.Equal(conf.NetPnl - conf.Commission, conf.Projection.EntryPrice, 6);
            Assert.Contains(all, r => r.Item2.Mode == MpExec.Invalidado && r.Item2.ErrorText == StringResources.HV());

            // ES never fed: the multi-market engine stands aside on every bar with its warning,
            // and so does the decision, also where it confirmed with all four.
            Assert.All(noEs, r => Assert.Equal(McDecision.NoOperar, r.Item1.Decision));
            Assert.All(noEs, r => Assert.Equal(new object[] { MpExec.NoOperar, r.Item1.Notes, r.Item1.Warnings[0], -9 }, new object[] { r.Item2.Mode, r.Item2.Broker, r.Item2.Warnings[0], r.Item2.LastBar }));
            Assert.Contains(noEs, r => r.Item1.EntryDate == all[c].Item1.EntryDate);
        }
    }
}

/*
 * Turns each closed bar of the mapped secondary series into a sample for `engine.ProcessTick`, and
 * runs every event it returns through `Process`. `Process` chains the timeframe analyzers, range,
 * structure, train, pressure, profile, zone, pattern, confluence, decision and legacy evaluators,
 * then stores a `SignalReport` in `view` and draws only while the indicator is active and
 * licensed. Primary-series bars only paint the VWAP overlay. Trade ticks are classified by side
 * and summed into per-minute `flowBars` under `flowLock`, which `Process` reads back by bar time.
 * Intrabar realtime ticks run `Preview` for provisional train text. Drawing goes through tag-keyed
 * helpers that cache each draw action under `drawLock` and show or remove it according to the
 * layer flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using Licensing;
using Resources;
using VelneFenLib;
using SignalReport = global::Trading3.SignalReport;
using Trading3;
using Legacy = VelneFenLib.Legacy;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Runs on every bar update of every series. Setup must have created `engine`, and pending
        /// layer changes are applied before any event can draw.
        /// </summary>
        private void Ana_OnBarUpdate()
        {
            if (engine == null) return;
            if (layersDirty) ApplyLayers();
            int bip = BarsInProgress;

            // The primary series never feeds the engine; it only writes the overlay value from the
            // licence flag kept on the previous update, then returns.
            if (bip == 0)                       // instrumento mercado
            {
                if (MostrarVwapNq && lastLicensed && Activar && vwapNq != null && vwapNq.IsValid)
                    Values[0][0] = vwapNq.Vwap;        // overlay en el gráfico propio
                return;
            }
            // Series beyond the map, or mapped to a negative market, are ignored, as is each
            // series' first bar (index 0).
            if (bip >= bipToMarket.Length) return;
            int m = bipToMarket[bip];
            if (m < 0 || CurrentBars[bip] < 1) return;

            int offset = 0;
            // In realtime with intrabar calculation, only the first tick of a new bar processes
            // anything, and it reads the just-closed bar at offset 1. Every other tick only
            // previews on market 0. Historical or OnBarClose updates read offset 0.
            if (State == State.Realtime && Calculate != Calculate.OnBarClose)
            {
                if (!IsFirstTickOfBar)
                { if (m == 0) Preview(bip); return; }
                if (CurrentBars[bip] < 2) return;
                offset = 1;
                // A closed market-0 bar ends the provisional state, so its text and preview train
                // are reset before the real bar is processed.
                if (m == 0) { provisional = ""; provTrain = null; }
            }

            DateTime tLocal = Times[bip][offset];
            // OHLCV is mapped to Primary..Quinary in that order, with the timestamp converted by
            // `ToEt`. `Process` relies on this order, for example `Quaternary` as the close and
            // `Quinary` as the volume.
            TimeSample b = new TimeSample
            {
                Timestamp = ToEt(tLocal), Primary = Opens[bip][offset], Secondary = Highs[bip][offset],
                Tertiary = Lows[bip][offset], Quaternary = Closes[bip][offset], Quinary = Volumes[bip][offset]
            };
            // Remembers the chart-local time for each converted market-0 timestamp so `Process`
            // can recover it. Past 6000 entries the whole map is cleared, and later lookups fall
            // back to the current bar time.
            if (m == 0) { nqLocalByEt[b.Timestamp] = tLocal; if (nqLocalByEt.Count > 6000) nqLocalByEt.Clear(); }
            // Market-1 bars are also handed to `Mce23EsBar` before the engine runs.
            if (m == 1) Mce23EsBar(b);

            // Engine output and extended legacy logging are enabled only while processing history.
            engine.OutputFlag = (State == State.Historical);
            lgExec.ExtendedLogging = (State == State.Historical);
            // `finishedMc` is consumed by this call and cleared right after, so each entry reaches
            // the engine once.
            List<SignalState> events = engine.ProcessTick(m, b, finishedMc);
            finishedMc.Clear();

            // The licence is re-read every bar. `on` gates drawing and alerts in `Process`, and
            // `lastLicensed` gates the overlay branch above on later updates.
            license = SuiteLicStatus();
            bool Llicensed = license.State == ScLicenseState.Valid && license.Features.Contains("VelneFenMCEPro");
            bool on = Activar && Llicensed;
            lastLicensed = Llicensed;
            // The update notice prints once per edition change. Clearing `updVersion` while the
            // licence is invalid makes it print again once the licence is valid.
            if (LicenseManager.IsLicenseValid(license))
            {
                if (updVersion != license.Edition) { updVersion = license.Edition; Print("[Suite] Actualización disponible → v" + license.Edition + "."); }
            }
            else updVersion = "";
            // Every event is processed with this bar's local time as the fallback display time.
            foreach (SignalState ev in events)
                Process(ev, tLocal, on);

            // `finished` is filled by `log.Update` inside `Process`, so the CSV is written only
            // after events produced entries.
            if (finished.Count > 0) WriteCsv();
            // With the panel shown, the chart is refreshed on every realtime bar, but historically
            // only for market-0 bars within the last three bars of the series, avoiding one
            // repaint per historical bar.
            if (MostrarPanel)
                if (State == State.Realtime || (m == 0 && CurrentBars[bip] >= BarsArray[bip].Count - 3))
                    ForceRefresh();
        }

        /// <summary>
        /// Runs one engine event through the whole analysis chain. Later steps read results of
        /// earlier ones, so the order of the calls below matters.
        /// </summary>
        private void Process(SignalState ev, DateTime tFallback, bool on)
        {
            DateTime t;
            // `t` is the chart-local time used for drawing and flow lookup. It falls back to the
            // bar time when the map has no entry.
            if (!nqLocalByEt.TryGetValue(ev.EntryDate, out t)) t = tFallback;

            // Only the first snapshot is used, and it is mutated in place with the VWAP fields
            // below.
            MarketSnapshot mf = ev.Snapshots[0];
            // `idx1` is pre-incremented, so every event gets a fresh index; the legacy
            // `SlopeRecord` below reuses the same value.
            SlopeWindow cur = new SlopeWindow
            {
                Index = ++idx1, StartStamp = t, EndStamp = ev.EntryDate,
                Primary = ev.ExitPrice, Secondary = ev.StopPrice, Tertiary = ev.TargetPrice,
                Quaternary = ev.EntryPrice, Quinary = ev.PositionSize
            };
            // The window is added before `IsValid`, `Vwap` and the slope are read, so they include
            // this bar.
            vwapNq.AddBar(cur, ev.EntryDate);
            mf.IsTrendActive = vwapNq.IsValid; mf.SmoothedMean = vwapNq.Vwap; mf.StdDev = vwapNq.VwapStdDev;
            // The price unit is the ATR when positive, otherwise stop minus target, but never
            // below `TickSize`. Example: ATR 0, stop 101, target 100, tick 0.25 gives 1.0; if stop
            // is below target, the tick size is used.
            double tickPx = mf.Atr > 0 ? mf.Atr : Math.Max(TickSize, ev.StopPrice - ev.TargetPrice);
            mf.SlopeChange = vwapNq.IsValid ? vwapNq.GetSlope(tickPx) : 0;
            if (vwapNq.IsValid)
            {
                // Deviation is measured in price units. Example: entry 100.5, mean 100, unit 1
                // gives 0.5, so `MeanState` is 1. When VWAP is invalid, both fields keep the
                // snapshot's prior values.
                mf.DeviationFromMean = (ev.EntryPrice - mf.SmoothedMean) / tickPx;
                mf.MeanState = mf.DeviationFromMean >= 0.25 ? 1 : mf.DeviationFromMean <= -0.25 ? -1 : 0;
            }
            // Slope is Up at 0.1 or more and Down at -0.1 or less. An invalid VWAP forces slope 0
            // and therefore Flat.
            ScSlope slopeSide = mf.SlopeChange >= 0.1 ? ScSlope.Up :
                                mf.SlopeChange <= -0.1 ? ScSlope.Down : ScSlope.Flat;
            cur.IsActive = mf.IsTrendActive; cur.Weight = mf.SmoothedMean; cur.Slope = slopeSide;

            tf1.Analyze(cur);
            bool anyHigher = false;
            // `agg3` yields only completed 3-period windows. Each one is analyzed and updates the
            // range, and `anyHigher` records whether any window completed on this event.
            foreach (SlopeWindow c3 in agg3.Aggregate(cur, ev.EntryDate))
            {
                tf3.Analyze(c3);
                if (DetectorRango) rangeInfo = range.Update(c3, tf3.LastAnalysis);
                anyHigher = true;
            }
            foreach (SlopeWindow c15 in agg15.Aggregate(cur, ev.EntryDate)) tf15.Analyze(c15);
            // With no completed 3-period window, the range is updated from the 1-period window and
            // the current 3-period ATR instead.
            if (DetectorRango && !anyHigher) rangeInfo = range.Update(cur, tf3.Atr.Value);
            structInfo = struct3.Process(cur, ev.EntryDate, tf3.Atr.Value);
            // With the range detector off, `rangeInfo` is nulled so every later check treats the
            // range as absent.
            if (!DetectorRango) rangeInfo = null;

            // Trenes en vivo sobre swings de M3
            var sw3 = tf3.TrendEngine.Swings;
            // The live train start is moved to two minutes before the newest 3-period swing.
            if (sw3.Count > 0) train.UpdateTrainStart(sw3[sw3.Count - 1].Time.AddMinutes(-2));

            double flowDelta = 0; bool hasFlow = false; double[] bv;
            // Tick flow counts only when the ticks summed for this minute reach 95% of the bar
            // volume. Example: bar volume 1000 with 960 counted gives delta taken; with 900
            // counted, delta stays 0 and `hasFlow` is false.
            lock (flowLock)
                if (flowBars.TryGetValue(t, out bv) && cur.Quinary > 0 && bv[1] >= 0.95 * cur.Quinary)
                { flowDelta = bv[0]; hasFlow = true; }
            pressure.Update(cur, flowDelta, hasFlow, mf.VolumeRatio, tf1.Atr.Value);
            // Flow gives a direction only when the delta is at least 20% of volume. Example: -300
            // on 1000 is -0.3, giving -1; 150 on 1000 gives 0.
            int fsign = hasFlow && cur.Quinary > 0 && Math.Abs(flowDelta / cur.Quinary) >= 0.2 ? Math.Sign(flowDelta) : 0;
            trainInfo = train.UpdateCore(cur, tf1.Atr.Value, mf.VolumeRatio, fsign);

            // Runs after `pressure.Update`, so it receives this bar's pressure value.
            vwapWatch.TrackPressure(cur, mf.SmoothedMean, mf.IsTrendActive, tf3.Atr.Value, mf.SlopeChange, pressure.Value);
            // The profile receives a 9:30 session time with each bar.
            vprofile.AddBar(cur, ev.EntryDate, new TimeSpan(9, 30, 0));
            poc.ProcessBar(cur, ev.EntryDate);
            if (poc2 != null) poc2.ProcessBar(cur, ev.EntryDate);
            openRefs.ProcessBar(cur, ev.EntryDate);
            // Opening results are null when openings are hidden, and later code checks for null.
            openInfo = MostrarApertura ? opening.Update(cur, ev.EntryDate, tf1.Atr.Value) : null;
            open2Info = MostrarApertura ? opening2.Update(cur, ev.EntryDate, tf1.Atr.Value) : null;
            // `anyHigher` tells the oscillator whether a 3-period window completed on this event.
            oscInfo = osc.EvaluateMomentum(tf3, tf1, cur.Quaternary, cur.Secondary, cur.Tertiary, anyHigher);

            // Levels are rebuilt for every event: VWAP only while active, and range bounds only
            // while in range or broken.
            Dictionary<string, double> levels = new Dictionary<string, double>();
            if (mf.IsTrendActive) levels["VWAP"] = mf.SmoothedMean;
            if (rangeInfo != null && (rangeInfo.InRange || rangeInfo.Broken))
            { levels["RangoSup"] = rangeInfo.High; levels["RangoInf"] = rangeInfo.Low; }
            zoneEngine.levelLabels = levels;
            zoneInfo = zoneEngine.Analyze(cur);
            // Builds the pattern context from this event's results. It is evaluated only when
            // patterns are shown.
            if (MostrarPatrones)
            {
                PriceBar pctx = new PriceBar();
                pctx.Timestamp = ev.EntryDate; pctx.Bar = cur;
                pctx.Level = mf.SmoothedMean; pctx.HasData = mf.IsTrendActive;
                pctx.Price = openRefs.Tertiary.IsValid ? openRefs.Tertiary.Vwap : double.NaN;
                pctx.IsValid = openRefs.Tertiary.IsValid;
                pctx.High = tf1.Atr.Value; pctx.Low = pressure.Value;
                pctx.IsConfirmed = pressure.IsAligned; pctx.Sequence = oscInfo.DistanceBand;
                pctx.Direction = oscInfo.DistanceSign; pctx.Phase = zoneInfo;
                // Structure direction is used only once the break is past its first or forming
                // stage; otherwise, or with no structure, it is 0.
                pctx.Index = structInfo == null ? 0 : (structInfo.State == MpStructState.PrimeraRuptura
                    || structInfo.State == MpStructState.RupturaEnFormacion) ? 0 : structInfo.Direction;
                foreach (ZoneTouch q in tf1.TrendEngine.Swings) pctx.Swings.Add(q);
                patterns.Evaluate(pctx);
                // Each newly confirmed pattern is printed once, then the list is cleared so it is
                // not repeated next bar.
                if (patterns.JustConfirmed.Count > 0)
                {
                    foreach (string pn in patterns.JustConfirmed)
                        Print("[Suite] Patrón confirmado: " + pn);
                    patterns.JustConfirmed.Clear();
                }
            }
            // The POC counts only when one exists and its price is a number; otherwise the prices
            // passed on below are NaN.
            bool pocValid = poc.hasPoc && !double.IsNaN(poc.PocPrice);
            // Train level wins when non-zero in a break, retest or confirmed-retest state.
            // Otherwise a confirmed structure change gives its direction, else 0.
            int trainSign = trainInfo != null && trainInfo.Level != 0
                && (trainInfo.TrainState == MpTrainState.Ruptura || trainInfo.TrainState == MpTrainState.Retesteo
                    || trainInfo.TrainState == MpTrainState.RetestConfirmado) ? trainInfo.Level
                : structInfo != null && structInfo.State == MpStructState.CambioConfirmado ? structInfo.Direction : 0;
            pocWatch.Update(cur, poc.PocPrice, poc.hasPoc, mf.SmoothedMean, mf.IsTrendActive,
                tf3.Atr.Value, poc.GetPocShift(30), trainSign, pressure.Value);

            // Confidence by missing count: 0 gives 1.0, 1 gives 0.8, 2 gives 0.6, and 3 or more
            // gives 0.4.
            int missing = MissingCount();
            double mpConf = missing == 0 ? 1.0 : missing == 1 ? 0.8 : missing == 2 ? 0.6 : 0.4;

            // With multi-timeframe reading off, the 15-period input is an empty analysis with
            // BarId 15 and weight 0. The 3-period input is the same either way.
            mtfInfo = ConfluenceEvaluator.Evaluate(
                LecturaMultitemporal ? tf15.LastAnalysis : new BarAnalysis { BarId = 15 },
                LecturaMultitemporal ? tf3.LastAnalysis : tf3.LastAnalysis,
                tf1.LastAnalysis,
                LecturaMultitemporal ? Peso15 : 0,
                Peso3, Peso1, mpConf);

            // `PreviousBar` falls back to the current bar on the first event. `tf3.Ema.Update` is
            // called here with the close, once per event. `Flow` is null when train logic is
            // hidden.
            PocketState mctx = new PocketState {
                Execution = ev, CurrentBar = cur, PreviousBar = hasPrev ? prevBar : cur,
                EntryTime = ev.EntryDate, Range = mtfInfo, Breakout = oscInfo, Snapshot = rangeInfo,
                Quote = zoneInfo, StopLoss = tf1.Atr.Value, TakeProfit = tf3.Atr.Value,
                OpenPrice = tf3.Ema.Update(cur.Quaternary),
                Signals = tf3.TrendEngine.Swings,
                PendingSignals = tf15.TrendEngine.Swings,
                PositionSize = mpConf, ZoneCount = missing,
                Flow = MostrarTrenLogica ? trainInfo : null,
                IsOpen = vwapWatch.IsTouchingZone,
                Note = vwapWatch.StatusText,
                BarsHeld = vwapWatch.ExitSide,
                MaxPrice = pocValid ? poc.PocPrice : double.NaN,
                MinPrice = pocValid ? poc.SecondaryPrice : double.NaN,
                LastSignalBar = poc.BalanceState,
                HasStop = vwapWatch.IsChoppy,
                Attempts = vwapWatch.EntrySide,
                EventText = vwapWatch.StrengthText,
                Context = structInfo,
                AverageVolume = poc.PocPrice, IsFilled = poc.hasPoc,
                IsClosed = pocWatch.IsInZone, IsReversed = pocWatch.HasMajority,
                TitleText = pocWatch.Headline, HeaderText = pocWatch.Summary,
                TimeText = poc.FormatPoc(CultureInfo.InvariantCulture),
                PocState = pocWatch.State, Revision = pocWatch.Direction,
                IsPaused = pocWatch.HasMomentum,
                Score = pressure.Value, IsLong = pressure.IsAligned,
                BodyText = pressure.TrendText,
                FooterText = pressure.SignalText
            };

            {
            // The decision is made from the full context, then passed to both hooks with the same
            // bar.
            execInfo = decision.Evaluate(mctx);

            OnMceProDecision(ev, execInfo, cur);
            Mce23Bar(ev, t, cur, execInfo);

            // Set only after the decision, so the next event sees this bar as the previous one.
            prevBar = cur; hasPrev = true;

            // The legacy path gets a copy of the same window and index, with the slope translated
            // into the legacy enum.
            SlopeRecord cin = new SlopeRecord
            {
                Index = idx1, Stamp = t, Primary = ev.ExitPrice, Secondary = ev.StopPrice,
                Tertiary = ev.TargetPrice, Quaternary = ev.EntryPrice, Quinary = ev.PositionSize,
                IsActive = mf.IsTrendActive, Weight = mf.SmoothedMean
            };
            cin.Slope = slopeSide == ScSlope.Down ? Legacy.ScSlope.Down :
                        slopeSide == ScSlope.Up ? Legacy.ScSlope.Up : Legacy.ScSlope.Flat;
            EngineState trend = lgTrend.Evaluate(cin);
            ZoneSet2 zones = lgZones.Detect(cin);
            // `lgFinished` is consumed by this call and cleared.
            lgInfo = lgExec.Evaluate(ev, trend, zones, lgFinished);
            lgFinished.Clear();

            // +1 only for an active confirmed long, -1 only for an active confirmed short, else 0.
            int lgConfirmed = lgInfo.IsActive && lgInfo.Executor == Legacy.McExec.LongConfirmado ? 1
                            : lgInfo.IsActive && lgInfo.Executor == Legacy.McExec.ShortConfirmado ? -1 : 0;
            // May append to `finished`, which the caller writes to CSV after all events.
            log.Update(cur, ev.EntryDate, execInfo.Mode, execInfo.FillCount, lgConfirmed, finished);

            // A sent decision in any mode other than NoOperar forces a record.
            bool suppressStop = execInfo.IsSent && execInfo.Mode != MpExec.NoOperar;

            // Silencio de diagnóstico: solo se emite info cuando hay operativa que contar.
            // Mientras no hay acumulación real (NoOperar y sin rango lateral activo) el
            // motor queda mudo pero calcula internamente en cada barra.
            if (suppressStop || (execInfo.Exchange.Length > 0 && execInfo.Exchange != execInfo.Account
                                 && !execInfo.IsSent)
                || (rangeInfo != null && rangeInfo.Reason.Length > 0))
            {
                // A record is also written when the exchange text is set, differs from the account
                // and was not sent, or when the range has a reason.
                TradeRecord mev = new TradeRecord();
                mev.OpenTime = ev.EntryDate;
                mev.Symbol = seriesName[0] ?? "";
                mev.Description = execInfo.Account;
                // Uses the exchange text when present, otherwise the range reason.
                mev.Sector = execInfo.Exchange.Length > 0 ? execInfo.Exchange
                           : (rangeInfo != null ? rangeInfo.Reason : "");
                mev.Industry = execInfo.LabelText + (execInfo.ReasonCode.Length > 0 ? " · " + execInfo.ReasonCode : "");
                mev.Direction = execInfo.FillCount;
                mev.EntryPrice = cur.Quaternary;
                // Preparatory and wait modes mark the record as signalled.
                mev.IsSignalled = execInfo.Mode == MpExec.PosibleCambio || execInfo.Mode == MpExec.PrepararLong
                       || execInfo.Mode == MpExec.PrepararShort
                       || execInfo.Mode == MpExec.EsperarReaccion;
                mev.Country = "MTF " + mtfInfo.PrimaryLabel + "/" + mtfInfo.SecondaryLabel + "/" + mtfInfo.TertiaryLabel + " · " + mtfInfo.Summary;
                mev.Currency = rangeInfo != null ? rangeInfo.Headline + (rangeInfo.Reason.Length > 0 ? " — " + rangeInfo.Reason + "" : "") : "";
                mev.Broker = "OSC " + oscInfo.NormalizedScore.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " · " + oscInfo.RsiDescription;
                mev.Account = oscInfo.EmaDescription + " · V " + oscInfo.EmaDistance.ToString(StringResources.RatioFormat(), CultureInfo.InvariantCulture) + StringResources.RatioSuffix();
                mev.Source = execInfo.StatusMessage;
                mev.Reference = execInfo.Reference;
                mev.Zone = execInfo.Projection != null ? execInfo.Projection.Clone() : null;
                mev.Multiplier = pointValue;
                mev.Quantity = Contratos;
                mev.Comment = ZoneSignalEngine.StateText(lgInfo.Executor);
                mev.IsHistorical = State == State.Historical;
                mev.Note = trainInfo != null ? trainInfo.Label + (trainInfo.Remark.Length > 0 ? " — " + trainInfo.Remark + "" : "") : "";
                mev.Headline = execInfo.Broker + " · V " + execInfo.Counter + "%";
                mev.Footnote = execInfo.GroupName;
                mev.Remark = structInfo != null ? structInfo.Summary : "";
                mev.Annotation = poc.FormatPoc(CultureInfo.InvariantCulture) + (pocWatch.Headline.Length > 0 ? " · " + pocWatch.Headline : "");

                // When a provisional preview in the same direction came before a prepare or
                // confirm decision, `Score` is the minutes since it began, never negative.
                // Example: preview at 10:04, entry 10:10 gives 6. The preview is then reset so it
                // is counted only once.
                if (previewSinceEt != DateTime.MinValue && previewDir != 0 && previewDir == execInfo.FillCount
                    && (execInfo.Mode == MpExec.PrepararLong || execInfo.Mode == MpExec.PrepararShort
                        || execInfo.Mode == MpExec.LongConfirmado || execInfo.Mode == MpExec.ShortConfirmado))
                {
                    mev.Score = Math.Max(0, (ev.EntryDate - previewSinceEt).TotalMinutes);
                    previewSinceEt = DateTime.MinValue; previewDir = 0;
                }
                // For a range-only record, with nothing sent and no exchange text, the range
                // reason, direction and possible-break flag replace the decision fields.
                if (rangeInfo != null && rangeInfo.Reason.Length > 0 && !suppressStop && execInfo.Exchange.Length == 0)
                {
                    mev.Sector = "Plan MCE Pro v3.0.54 lateral — " + rangeInfo.Reason;
                    mev.Direction = rangeInfo.Direction; mev.IsSignalled = rangeInfo.State == MpRangeState.PosibleRuptura;
                }
                log.AddTrade(mev);
            }

            // The report is built for every event, whether or not a record was written.
            SignalReport lin = SignalReport.Create(ev, execInfo, mtfInfo, oscInfo,
                rangeInfo, zoneInfo, lgInfo, TickSize, pointValue, Contratos,
                false, ChartTfText(), MissingText(), tf1, tf3, tf15);
            lin.Train = trainInfo != null ? trainInfo.Copy() : null;
            lin.Price = mctx.MaxPrice;
            lin.PriceAlt = mctx.MinPrice;
            lin.Offset = poc.BalanceState;
            lin.Level1 = pocValid ? poc.ValueAreaHigh : double.NaN;
            lin.Level2 = pocValid ? poc.ValueAreaLow : double.NaN;
            lin.FlagCode = poc.SecondaryBalance;
            lin.Spread = poc.ReferencePrice;
            lin.Metric1 = pocWatch.Distance;
            lin.Subtitle = pocWatch.DetailText;
            lin.Heading = pocWatch.StatusText;
            lin.PocState = pocWatch.State;
            // `PerfilAmbito` value 0 selects the main-profile label; any other value gives the
            // partial label.
            lin.Epilogue = (int)PerfilAmbito == 0 ? "Principal BMPO" : "Parcial intradía";
            lin.Metric2 = poc.ExpandedHigh;
            lin.Metric3 = poc.ExpandedLow;
            lin.IsAlert = poc.HasValueArea;
            lin.Preface = poc.FormatRange(CultureInfo.InvariantCulture);
            lin.Metric4 = cur.Quaternary;
            lin.Metric5 = poc2 != null && poc2.hasPoc ? poc2.PocPrice : double.NaN;
            lin.Lede = poc2 == null ? "" : (int)PerfilAmbito == 0 ? StringResources.ChartProfileMain() : StringResources.ChartProfilePartial();
            // The warnings are copied into a new list, so later changes to `execInfo.Warnings` do
            // not affect the report.
            lin.Checklist = new List<string>(execInfo.Warnings);
            lin.OpenTrade = openInfo != null && openInfo.Active ? openInfo.Clone() : null;
            lin.Outcome = openRefs.Describe(CultureInfo.InvariantCulture);
            lin.Score = mf.SmoothedMean;
            lin.HasNote = mf.IsTrendActive;
            lin.Refresh();
            SetupView(lin, cur.Quaternary, mf.VolumeRatio);
            lin.Levels = poc.GetPriceLevelsNear(cur.Quaternary, 480);
            lin.IsReady = poc.WasCarried;
            lin.Structure = structInfo != null ? structInfo.Clone() : null;
            lin.Coefficient = poc.PocPrice;
            lin.HasPoc = poc.hasPoc;
            lin.IsUp = poc.IsConfirmed;
            lin.Verdict = poc.FormatPoc(CultureInfo.InvariantCulture);
            lin.Alert = pocWatch.Headline;
            lin.Remarks = pocWatch.Summary;
            lin.Gauge = pressure.Value;
            lin.Kind = pressure.TrendText;
            lin.IsPending = pressure.IsAligned;
            lin.Legend = vwapNq.IsValid ? vwapNq.Description : "";
            lin.IsMarked = vwapWatch.IsChoppy;
            lin.Alias = vwapWatch.StrengthText;
            // Notes are inserted at index 0, so the last insert ends up first. The final head is
            // pressure, then the signal text at index 1 if any, then VWAP if valid, then profile,
            // then opening.
            if (lin.OpenTrade != null)
            {
                lin.Notes.Insert(0, "Apertura 13:30 · " + lin.OpenTrade.HighPrice.ToString("0.##", CultureInfo.InvariantCulture) + " / " + lin.OpenTrade.LowPrice.ToString("0.##", CultureInfo.InvariantCulture) + (lin.OpenTrade.IsClosed ? " · rec " + lin.OpenTrade.PeakPrice.ToString("0.##", CultureInfo.InvariantCulture) + " / " + lin.OpenTrade.TroughPrice.ToString("0.##", CultureInfo.InvariantCulture) : "") + " · " + lin.OpenTrade.TitleText + " · " + lin.Outcome);
            }
            lin.Notes.Insert(0, "Perfil NQ" + ((int)PerfilAmbito == 0 ? "BMPO" : "Parcial") + " · " + poc.FormatPoc(CultureInfo.InvariantCulture) + " vía " + poc.Method);
            if (vwapNq.IsValid) lin.Notes.Insert(0, "Vwap " + (vwapNq.UsesSubSessions ? "07-22" : !vwapNq.IsAfterHours ? "Manual" : "18-22") + " vía " + vwapNq.Description);
            lin.Notes.Insert(0, vprofile.Ready ? "Presión: " + vprofile.PointOfControl.ToString("0.##", CultureInfo.InvariantCulture) + " - " + pressure.TrendText : "Presión " + pressure.TrendText);
            if (pressure.SignalText.Length > 0) lin.Notes.Insert(1, pressure.SignalText);
            // `view` is replaced by this report on every event.
            view = lin;

            // Drawing and alerts run only when active and licensed; all the analysis above runs
            // regardless.
            if (on)
            {
                DrawScenario(ev, execInfo, t);
                DrawRange(t);
                DrawZones(t);
                DrawTrainLabels(t, ev);
                DrawStructure(t);
                DrawOpening(t);
                DrawPattern(t);
                DoAlerts(ev, execInfo);
            }
            }
        }

        // --------------------------------------------------------------- market data
        private void Ana_OnMarketData(NinjaTrader.Data.MarketDataEventArgs e)
        {
            // Only last-trade ticks on the primary series count, and nothing happens until the
            // profile exists.
            if (BarsInProgress != 0 || e.MarketDataType != NinjaTrader.Data.MarketDataType.Last) return;
            if (vprofile == null) return;
            Mce23Tick(e);
            Mce2NqTick(e);
            int dir;
            // Side: at or above the ask is +1, at or below the bid is -1. Otherwise price versus
            // the last trade decides, and an unchanged price repeats the last side. Example: bid
            // 100, ask 100.25, price 100.25 gives +1.
            if (e.Ask > 0 && e.Price >= e.Ask) dir = 1;
            else if (e.Bid > 0 && e.Price <= e.Bid) dir = -1;
            else if (e.Price > lastTradePrice) dir = 1;
            else if (e.Price < lastTradePrice) dir = -1;
            else dir = lastTradeSide;
            lastTradePrice = e.Price; lastTradeSide = dir;

            DateTime bt = e.Time;
            // The minute key rounds up. Example: 10:03:20 is keyed at 10:04, while exactly
            // 10:03:00 stays at 10:03; `Process` looks the key up by the bar's local time.
            DateTime key = new DateTime(bt.Year, bt.Month, bt.Day, bt.Hour, bt.Minute, 0);
            if (bt > key) key = key.AddMinutes(1);
            lock (flowLock)
            {
                double[] bv;
                if (!flowBars.TryGetValue(key, out bv)) { bv = new double[2]; flowBars[key] = bv; }
                // Slot 0 holds signed volume and slot 1 total volume. Past 3000 minutes the whole
                // map is cleared.
                bv[0] += dir * e.Volume; bv[1] += e.Volume;
                if (flowBars.Count > 3000) flowBars.Clear();
            }
            // The profiles receive exchange-time stamps converted by `ToEt`.
            DateTime et = ToEt(bt);
            vprofile.AddTrade(et, e.Price, (double)e.Volume, dir);
            if (vwapNq != null) vwapNq.AddTick(et, e.Price, (double)e.Volume);
            if (poc != null) poc.AddTrade(et, e.Price, (double)e.Volume, dir);
            if (poc2 != null) poc2.AddTrade(et, e.Price, (double)e.Volume, dir);
            if (openRefs != null) openRefs.AddTrade(et, e.Price, (double)e.Volume, dir);
        }

        // --------------------------------------------------------------- preview
        private void Preview(int bip)
        {
            // Does nothing without a train engine, a 1-period analyzer and the provisional-warning
            // option.
            if (train == null || tf1 == null || !AvisoProvisional) return;
            // Checks the still-forming bar for a retest; a positive result means long, negative
            // means short.
            int pr = train.CheckRetest(Opens[bip][0], Highs[bip][0], Lows[bip][0], Closes[bip][0], tf1.Atr.Value);
            if (MostrarTren)
                try { provTrain = train.Preview(Times[bip][0], Opens[bip][0], Highs[bip][0], Lows[bip][0], Closes[bip][0], tf1.Atr.Value); }
                catch { provTrain = null; }
            string now = "";
            if (pr != 0 && MostrarTrenLogica)
            {
                now = "T" + (pr > 0 ? "▲" : "▼") + "" + (pr > 0 ? "long" : "short") + "·prov";
                // The start time is set only when the direction changes, one minute before the bar
                // time. `Process` uses it to measure how long the preview came before the
                // decision.
                if (previewDir != pr)
                {
                    previewDir = pr;
                    previewSinceEt = ToEt(Times[bip][0]).AddMinutes(-1);
                }
            }
            // The chart is refreshed only when the provisional text changes, and refresh errors
            // are ignored.
            if (now != provisional) { provisional = now; try { ForceRefresh(); } catch { } }
        }

        // ------------------------------------------------- capas y visibilidad
        private bool TagVisible(string tag, bool text)
        {
            // The analysis layer hides everything; the labels layer additionally hides text.
            // Prefix and exact-tag rules follow, and any other tag is visible.
            if (!capaAnalisis) return false;
            if (text && !capaEtiquetas) return false;
            if (tag.StartsWith("cnfM", StringComparison.Ordinal)) return MostrarConfirmacion;
            if (tag.StartsWith("ovrR", StringComparison.Ordinal)) return MostrarSobreextension;
            if (tag.StartsWith("prpZ", StringComparison.Ordinal)) return MostrarZonaPreparacion;
            if (tag == "Vw") return MostrarRutaVwap;
            if (tag == "VwL") return MostrarEtiquetaVwap;
            if (tag == "TrL" || tag == "TrW" || tag == "TrS") return MostrarEtiquetasTren;
            return true;
        }

        private void DPut(string tag, bool text, Action a)
        {
            // The latest action for a tag is cached even when hidden, and `drawIsText` records
            // whether the tag is text. A hidden tag is removed from the chart.
            bool vis = TagVisible(tag, text);
            lock (drawLock) { drawCache[tag] = a; if (text) drawIsText.Add(tag); else drawIsText.Remove(tag); }
            if (vis) a();
            else RemoveDrawObject(tag);
        }

        private void RemoveD(string tag)
        {
            // Removes the tag from the cache, the text set and the chart.
            lock (drawLock) { drawCache.Remove(tag); drawIsText.Remove(tag); }
            RemoveDrawObject(tag);
        }

        private void DText(string tag, bool isAuto, string text, DateTime t, double y, int off, Brush b,
            SimpleFont f, TextAlignment al, Brush ob, Brush ab, int op)
        { DPut(tag, true, () => Draw.Text(this, tag, isAuto, text, t, y, off, b, f, al, ob, ab, op)); }

        private void DLine(string tag, bool isAuto, DateTime t0, double y0, DateTime t1, double y1, Brush b, DashStyleHelper ds, int w)
        { DPut(tag, false, () => Draw.Line(this, tag, isAuto, t0, y0, t1, y1, b, ds, w)); }

        private void DRect(string tag, bool isAuto, DateTime t0, double y0, DateTime t1, double y1, Brush b, Brush area, int op)
        { DPut(tag, false, () => Draw.Rectangle(this, tag, isAuto, t0, y0, t1, y1, b, area, op)); }

        private void DHLine(string tag, double y, Brush b, DashStyleHelper ds, int w)
        { DPut(tag, false, () => Draw.HorizontalLine(this, tag, y, b, ds, w)); }

        private void DArrowUp(string tag, bool isAuto, DateTime t, double y, Brush b)
        { DPut(tag, false, () => Draw.ArrowUp(this, tag, isAuto, t, y, b)); }

        private void DArrowDown(string tag, bool isAuto, DateTime t, double y, Brush b)
        { DPut(tag, false, () => Draw.ArrowDown(this, tag, isAuto, t, y, b)); }
    }
}

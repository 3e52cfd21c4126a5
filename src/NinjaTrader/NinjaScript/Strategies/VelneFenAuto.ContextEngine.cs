/*
 * Connects a market-context monitor (ContextV2, a DataFeedMonitor) to the strategy's signal gating
 * and reporting. Ctx2Setup builds the monitor's options from the property group below, runs a
 * one-time migration of the template and matrix settings, parses the per-setup matrix, and
 * attaches providers and callbacks to the gate. Ticks, depth and per-bar snapshots reach the
 * monitor through Ctx2EsTick, Ctx2NqTick, OnMarketDepth and Ctx2OnNq. Gate decisions are collected
 * by Ctx2OnEval in ctx2ByKey, and Ctx2After reads them after commands exist to log each decision
 * and release unused exclusion claims. Ctx2Setup must run first, because most handlers return
 * early while ContextV2 is null.
 */
namespace NinjaTrader.NinjaScript.Strategies {
    using TradeSetup = Trading3.TradeSetup;
    using System;
    using System.IO;
    using System.Globalization;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using NinjaTrader.Data;
    using NinjaTrader.Cbi;
    using VelneFenLib.Auto;
    using global::App.Trading.Zones;
    using global::App.Protection;
    using global::Trading2;
    using global::Trading3;
    using global::Indicators;
    using global::Licensing;
    using global::Resources;

    public partial class VelneFenAuto : Strategy {

        /// <summary>
        /// Does nothing when ctx is null, and sends any exception to Ctx2Fail so that a setup
        /// failure does not propagate. The option fields are filled from properties with different
        /// names, so the pairing is defined only by the assignments below.
        /// </summary>
        private void Ctx2Setup(double tick) {
            try {
                if (ctx == null) {
                    return;
                }
                ContextV2 = new DataFeedMonitor(ctx);
                ContextGate options = new ContextGate();
                options.TickSize = Ctx2UmbralR5;
                options.FastPeriod = Ctx2VentanaR5;
                options.SlowPeriod = Ctx2Atr;
                options.ShortWindow = Ctx2VentanaFlujo;
                options.MaxSpread = CtxUmbralDn5Pct;
                options.MediumWindow = Ctx2EsperaParSeg;
                options.Session = Ctx2Sesion;
                options.FastWindow = Ctx2MapaTicks;
                options.SlowWindow = Ctx2MapaMin;
                options.MinRangePercent = Ctx2MapaPct;
                options.ConfirmBars = Ctx2MapaMinNiveles;
                // A minimum size of 0 becomes NaN, so the monitor gets no value instead of a zero
                // threshold. For example, 0 gives NaN and 250 gives 250.
                options.PriceLevel = Ctx2ProfMinTam > 0d ? Ctx2ProfMinTam : double.NaN;
                options.StaleLimit = Ctx2ProfMinSeg;
                ContextV2.Options = options;
                // ApplyOptions is called only after Options holds the complete set assigned above.
                ContextV2.ApplyOptions();
                ContextV2.Tick = tick;
                ContextV2.SourceName = StringResources.UR();
                ContextV2.IsEnabled = Ctx2LeerProfundidad;
                // Falls back to a resource string when no instrument is attached yet.
                ContextV2.SourceCode = Instrument != null ? Instrument.FullName : StringResources.Ce();
                ContextV2.SourceRegion = ctx2EsName;
                ContextV2.InstanceId = GetInstrumentName();
                ContextV2.PrimarySample.StatusText = string.Concat(ctx2EsName, StringResources.aZt());
                // One-time migration, guarded by the marker in Ctx2Migracion. The marker is set to
                // the same resource value at the end of this block, so later Ctx2Setup calls skip
                // it.
                if (Ctx2Migracion != StringResources.BBj()) {
                    // Captures the template and matrix before any change, so the printed message
                    // can show both the old and the new values.
                    string previous = string.Concat((object)CtxPlantilla, (object)StringResources.a(), (object)(CtxMatriz ?? StringResources.B()));
                    // Only an empty marker, meaning the migration never ran, switches an ACTUAL
                    // template to MATRIZ_V12. Any other non-matching marker leaves the template
                    // unchanged.
                    if (string.IsNullOrEmpty(Ctx2Migracion) && CtxPlantilla == ScCtx2Plantilla.ACTUAL) {
                        CtxPlantilla = ScCtx2Plantilla.MATRIZ_V12;
                    }
                    string matrix = (CtxMatriz ?? StringResources.B()).Trim();
                    // A blank matrix, or one equal to either of two resource values, is replaced
                    // by the default matrix resource string.
                    if (matrix.Length == 0 || matrix == StringResources.BBK() || matrix == StringResources.BBk()) {
                        CtxMatriz = StringResources.BBI();
                    }
                    Ctx2Migracion = StringResources.BBj();
                    Print(string.Concat(new object[] { StringResources.BBL(), CtxPlantilla, StringResources.apS(), CtxMatriz, StringResources.BBl(), previous, StringResources.BBM() }));
                }
                // Produces the per-setup policy dictionary and an error text in ctx2MatrixErr. The
                // Length of that error text is read here and in Ctx2CcSections.
                ctx2Matrix = PolicyPresets.ParsePolicies(CtxMatriz, out ctx2MatrixErr);
                if (ctxGate != null) {
                    // An existing gate gets the rule, snapshot and result hooks. The exclusion
                    // filter is attached only when Ctx2Exclusion is on.
                    ctxGate.RuleProvider = Ctx2RuleOf;
                    ctxGate.ContextProvider = Ctx2Snap;
                    ctxGate.ResultCallback = Ctx2OnEval;
                    if (Ctx2Exclusion) {
                        ctxGate.ExternalFilter = Ctx2Exclude;
                    }
                }
                // With context mode OFF but exclusion on, a standalone SignalEngine2 is built. Its
                // capa resolver returns REGISTRO for every id, so it applies the exclusion filter
                // and records results. It replaces ctxGate, so Ctx2Exclude and Ctx2After read this
                // instance. No RuleProvider is set on it.
                if (CtxModo == ScCtxModo.OFF && Ctx2Exclusion && auto != null) {
                    SignalEngine2 gate = new SignalEngine2();
                    gate.CapaResolver = (string id) => ScCtxCapa.REGISTRO;
                    gate.ExternalFilter = Ctx2Exclude;
                    gate.QueueDeferred = true;
                    ctxGate = gate;
                    gate.ContextProvider = Ctx2Snap;
                    gate.ResultCallback = Ctx2OnEval;
                    // A throwing evaluation returns true, which lets the candidate through; on error
                    // the signal is let through rather than held back.
                    auto.AcceptCandidate = (TradeSetup sg) => {
                        try {
                            // The gate time is set from lastCtx2Te before each evaluation.
                            // Ctx2Exclude reads that time to choose the claim day, and Ctx2OnNq
                            // updates lastCtx2Te on each bar.
                            gate.CurrentTime = lastCtx2Te;
                            return gate.EvaluateSignal(sg);
                        } catch (Exception ex) {
                            Ctx2Fail(StringResources.Cbj(), ex);
                            return true;
                        }
                    };
                }
                // Prints the option fingerprint, the ES name and the template. The matrix text
                // appears only under MATRIZ_V12, the parse error only when one exists, followed by
                // the depth and exclusion flags.
                Print(string.Concat(new object[] {
                    StringResources.BBm(), ContextV2.Options.Fingerprint(), StringResources.BBN(), ctx2EsName,
                    ctx2EsBip > 0 ? StringResources.B() : StringResources.BBn(), StringResources.BBO(), CtxPlantilla,
                    CtxPlantilla == ScCtx2Plantilla.MATRIZ_V12 ? string.Concat(StringResources.apS(), Ctx2MatrixText(), StringResources.aps()) : StringResources.B(),
                    ctx2MatrixErr.Length > 0 ? string.Concat(StringResources.BBo(), ctx2MatrixErr) : StringResources.B(),
                    StringResources.BBP(), Ctx2LeerProfundidad ? StringResources.BBQ() : StringResources.BBp(),
                    StringResources.BBq(), Ctx2Exclusion ? StringResources.aDe() : StringResources.acG() }));
            } catch (Exception ex) {
                Ctx2Fail(StringResources.azB(), ex);
            }
        }

        /// <summary>
        /// Stores each gate result by SignalId, so a later result for the same signal overwrites
        /// the earlier one. When a store pushes the count past 500, the whole dictionary is
        /// cleared, including the record just added, and Ctx2After will not see it. Exceptions are
        /// swallowed so that nothing is thrown back into the gate.
        /// </summary>
        private void Ctx2OnEval(DecisionRecord e) {
            try {
                ctx2ByKey[e.SignalId] = e;
                if (ctx2ByKey.Count > 500) {
                    ctx2ByKey.Clear();
                }
                if (State == State.Realtime) {
                    // The result cache is updated only in realtime. A waiting record shows its
                    // wait candle, and any other record shows the description of its policy from
                    // Ctx2RuleOf.
                    ResultCache.Store(ChartRoot(), StringResources.TL(), e, e.Waiting ? StringResources.BBR() + e.WaitCandle + StringResources.BBr() : Ctx2RuleOf(e.SetupId).Describe());
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns null when the template is not MATRIZ_V12, no matrix is parsed, the id is empty
        /// or the id is not in the matrix. Any policy mode other than the three EXIGIR modes maps
        /// to INFORMATIVO.
        /// </summary>
        private ScCtxCapa? Ctx2MatrixCapa(string id) {
            if (CtxPlantilla != ScCtx2Plantilla.MATRIZ_V12 || ctx2Matrix == null || string.IsNullOrEmpty(id)) {
                return null;
            }
            EntryPolicy policy;
            if (!ctx2Matrix.TryGetValue(id, out policy)) {
                return null;
            }
            switch (policy.Mode) {
            case ScCtx2Pol.EXIGIR_ES:
                return ScCtxCapa.EXIGIR_ES;
            case ScCtx2Pol.EXIGIR_ES_FLUJO_NQ:
                return ScCtxCapa.EXIGIR_ES_FLUJO_NQ;
            case ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS:
                return ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS;
            default:
                return ScCtxCapa.INFORMATIVO;
            }
        }

        /// <summary>
        /// A matrix hit returns a new EntryPolicy named after the requested id, so callers never
        /// modify the stored matrix entry. A null id is looked up under the value of
        /// StringResources.B(). Otherwise the fallback takes its mode from CtxCapaOf through
        /// SignalEngine2.ToPolicy and leaves the other fields at their defaults.
        /// </summary>
        private EntryPolicy Ctx2RuleOf(string id) {
            EntryPolicy found;
            if (CtxPlantilla == ScCtx2Plantilla.MATRIZ_V12 && ctx2Matrix != null) {
                if (ctx2Matrix.TryGetValue(id ?? StringResources.B(), out found)) {
                    EntryPolicy copy = new EntryPolicy();
                    copy.Name = id;
                    copy.Mode = found.Mode;
                    copy.RearmCount = found.RearmCount;
                    copy.RearmMode = found.RearmMode;
                    copy.RequireZoneContact = found.RequireZoneContact;
                    copy.RequireDepth = found.RequireDepth;
                    copy.MinRatio = found.MinRatio;
                    return copy;
                }
            }
            EntryPolicy fallback = new EntryPolicy();
            fallback.Name = id;
            fallback.Mode = SignalEngine2.ToPolicy(CtxCapaOf(id));
            return fallback;
        }

        /// <summary>
        /// Joins "key separator PolicyId" pairs in the dictionary's enumeration order. The callers
        /// shown invoke it only under MATRIZ_V12.
        /// </summary>
        private string Ctx2MatrixText() {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, EntryPolicy> entry in ctx2Matrix) {
                parts.Add(entry.Key + StringResources.azk() + entry.Value.PolicyId);
            }
            return string.Join(StringResources.Bt(), parts.ToArray());
        }

        /// <summary>
        /// Reuses the last snapshot when its cutoff equals te. Otherwise it builds a fresh report
        /// for te, stamped with the current UTC time.
        /// </summary>
        private SessionRow Ctx2Snap(DateTime te) {
            if (ContextV2 == null) {
                return null;
            }
            if (ContextV2.LastSnapshot != null && ContextV2.LastSnapshot.CutoffNy == te) {
                return ContextV2.LastSnapshot;
            }
            return ContextV2.BuildReport(te, DateTime.UtcNow);
        }

        /// <summary>
        /// The key combines the instrument name and suiteInst. TryClaim and Release both use it, so
        /// claims are made and released under the same instance key.
        /// </summary>
        private string Ctx2InstKey() {
            return GetInstrumentName() + StringResources.uE() + suiteInst;
        }

        /// <summary>
        /// Returns null to let a signal through, or a text that blocks it. Untracked ids pass.
        /// Historical bars on a non-backtest account also pass, without any claim being made.
        /// </summary>
        private string Ctx2Exclude(TradeSetup s, string id) {
            if (!RequestDeduplicator.IsTrackedSource(id)) {
                return null;
            }
            if (State == State.Historical && !IsBacktestAccount()) {
                return null;
            }
            // DateTime.MinValue means the gate time has not been set yet, in which case NowEt is
            // used. The time is rolled to the next day after the cutoff, so late signals claim
            // under the following day.
            DateTime now = ctxGate != null && ctxGate.CurrentTime != DateTime.MinValue ? ctxGate.CurrentTime : NowEt();
            string holder;
            if (RequestDeduplicator.TryClaim(GetAccountName(), ProductInfo.RollToNextDayAfterCutoff(now), id, Ctx2InstKey(), out holder)) {
                if (s != null) {
                    // Records headline to id so Ctx2After can release the claim if no entry is
                    // submitted. When s is null the claim is kept but not recorded, and Ctx2After
                    // never releases it.
                    ctx2Claims[s.Headline] = id;
                }
                return null;
            }
            return StringResources.BBS() + holder.Replace(StringResources.wv(), StringResources.aDC()) + StringResources.BBs() + GetAccountName() + StringResources.aN();
        }

        /// <summary>
        /// Only Last-type events reach the carrier feed. Ctx2NqTick, by contrast, forwards every
        /// event type and casts the volume to double.
        /// </summary>
        private void Ctx2EsTick(MarketDataEventArgs e) {
            if (ContextV2 == null || e.MarketDataType != MarketDataType.Last) {
                return;
            }
            try {
                ContextV2.OnCarrierReceived(e.Time, e.Price, e.Volume, e.Bid, e.Ask, DateTime.UtcNow);
            } catch (Exception ex) {
                Ctx2Fail(StringResources.BBT(), ex);
            }
        }

        private void Ctx2NqTick(MarketDataEventArgs e) {
            if (ContextV2 == null) {
                return;
            }
            try {
                ContextV2.OnTickReceived(e.Time, e.Price, (double)e.Volume, e.Bid, e.Ask, DateTime.UtcNow);
            } catch (Exception ex) {
                Ctx2Fail(StringResources.BBt(), ex);
            }
        }

        /// <summary>
        /// Depth is recorded only when reading is enabled and only for the primary series
        /// (BarsInProgress 0). Bid maps to side 1, Ask to -1 and anything else to 0. Any operation
        /// other than Add or Update is sent as REMOVE. Errors are swallowed.
        /// </summary>
        protected override void OnMarketDepth(MarketDepthEventArgs e) {
            if (ContextV2 == null || !Ctx2LeerProfundidad || BarsInProgress != 0 || e == null) {
                return;
            }
            try {
                int side = e.MarketDataType == MarketDataType.Bid ? 1 : e.MarketDataType == MarketDataType.Ask ? -1 : 0;
                ScDepthOp op = e.Operation == Operation.Add ? ScDepthOp.ADD : e.Operation == Operation.Update ? ScDepthOp.UPDATE : ScDepthOp.REMOVE;
                ContextV2.RecordDepth(side, op, e.Position, e.Price, e.Volume, e.Time);
            } catch {
            }
        }

        /// <summary>
        /// On disconnect, the monitor's profile state is reset, with a resource string passed as
        /// the reason.
        /// </summary>
        private void Ctx2Disconnected() {
            try {
                if (ContextV2 != null) {
                    ContextV2.ProfileState.Reset(StringResources.BBU());
                }
            } catch {
            }
        }

        /// <summary>
        /// Finds the ES bar whose time equals tl, scanning from current+3 down to current-3 within
        /// the series bounds. Because times fall as the index falls, the scan stops at the first
        /// earlier time. For example, with current 100 and count 102, it scans 101 to 97. On
        /// failure all outputs stay NaN and why holds the reason.
        /// </summary>
        private bool Ctx2EsAt(DateTime tl, out double o, out double h, out double l, out double c, out double v, out string why) {
            o = h = l = c = v = double.NaN;
            why = StringResources.B();
            if (ctx2EsBip < 0 || BarsArray == null || ctx2EsBip >= BarsArray.Length) {
                why = StringResources.BBu() + ctx2EsName + StringResources.aN();
                return false;
            }
            Bars bars = BarsArray[ctx2EsBip];
            int count = bars.Count;
            if (count <= 0) {
                why = StringResources.BBV();
                return false;
            }
            int current = Math.Max(0, CurrentBars[ctx2EsBip]);
            int upper = Math.Min(count - 1, current + 3);
            int lower = Math.Max(0, current - 3);
            for (int i = upper; i >= lower; i--) {
                DateTime time = bars.GetTime(i);
                if (time == tl) {
                    o = bars.GetOpen(i);
                    h = bars.GetHigh(i);
                    l = bars.GetLow(i);
                    c = bars.GetClose(i);
                    v = Convert.ToDouble(bars.GetVolume(i));
                    return true;
                }
                if (time < tl) {
                    break;
                }
            }
            why = StringResources.BBv() + tl.ToString(StringResources.IF(), CultureInfo.InvariantCulture);
            return false;
        }

        /// <summary>
        /// Skips a snapshot whose Quaternary value is not positive. lastCtx2Te is set here for the
        /// AcceptCandidate hook. The calls run in a fixed order: StartCycle with the ES bar (or the
        /// reason it is missing), then ProcessSnapshot, then BuildReport. A row with account and
        /// instrument appended is written only in realtime.
        /// </summary>
        private void Ctx2OnNq(SessionContext o, DateTime tl) {
            if (ContextV2 == null || o == null || o.CurrentBar.Quaternary <= 0d) {
                return;
            }
            try {
                ContextV2.IsLive = State == State.Realtime;
                lastCtx2Te = o.CurrentTime;
                double open, high, low, close, volume;
                string why;
                bool found = Ctx2EsAt(tl, out open, out high, out low, out close, out volume, out why);
                ContextV2.StartCycle(o.CurrentTime, tl, found, open, high, low, close, volume, why);
                ContextV2.ProcessSnapshot(o.CurrentTime, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary);
                SessionRow row = ContextV2.BuildReport(o.CurrentTime, DateTime.UtcNow);
                if (State == State.Realtime) {
                    C23Write(StringResources.BBW(), StringResources.BBw(), row.ToRow() + StringResources.Bp() + Formatting.Sanitize(GetAccountName()) + StringResources.Bp() + Formatting.Sanitize(GetInstrumentName()));
                }
            } catch (Exception ex) {
                Ctx2Fail(StringResources.aXS(), ex);
            }
        }

        /// <summary>
        /// Reports each stored decision whose cutoff equals the current bar time, then releases
        /// exclusion claims that produced no entry command. The status text is chosen by priority:
        /// a non-zero decision, then a waiting log without a command, then the submitted command,
        /// and finally the candidate's or auto's reason.
        /// </summary>
        private void Ctx2After(SessionContext o, List<TradeCommand> cmds, bool virt) {
            if (ContextV2 == null) {
                return;
            }
            try {
                foreach (KeyValuePair<string, DecisionRecord> entry in ctx2ByKey) {
                    DecisionRecord record = entry.Value;
                    if (record.CutoffNy != o.CurrentTime) {
                        continue;
                    }
                    TradeCommand command = cmds.Find((TradeCommand x) => (int)x.Kind == 0 && x.Reason == entry.Key);
                    AutoTrader.SetupCandidate candidate = auto.CandidateBuffer.Find((AutoTrader.SetupCandidate x) => x.Setup != null && x.Setup.Headline == entry.Key);
                    string logText = StringResources.B();
                    LogRow log = null;
                    // The log is kept only for a waiting record whose setup log belongs to this
                    // same signal id. Otherwise it is set to null, so a log from another signal of
                    // the same setup is never reported.
                    if (record.Waiting && ctxGate != null && ctxGate.LogByKey.TryGetValue(record.SetupId, out log) && log.SignalId == entry.Key) {
                        logText = string.Concat(new object[] { log.Capability, StringResources.a(), log.Decision, StringResources.a(), log.Reason, StringResources.Ee(), log.Effect });
                    } else {
                        log = null;
                    }
                    string status;
                    if ((int)record.Decision != 0) {
                        status = StringResources.BBX() + record.DecisionText + StringResources.aN();
                    } else if (log != null && log.Decision != StringResources.BaN() && command == null) {
                        status = string.Concat(new object[] { StringResources.BBx(), log.Capability, StringResources.LP(), log.Decision, StringResources.a(), log.Effect, StringResources.aN() });
                    } else if (command != null) {
                        // The side label is chosen by IsHedge, and virtual runs append a marker.
                        status = string.Concat(new object[] { StringResources.BAB(), command.Lots, StringResources.Bs(), command.IsHedge ? auto.LongLabel : auto.ShortLabel, virt ? StringResources.BBY() : StringResources.B() });
                    } else {
                        string reason = candidate != null
                            ? candidate.DisplayName + (candidate.Detail.Length > 0 ? StringResources.Bs() + candidate.Detail : StringResources.B())
                            : auto.LastBlockReason.Length > 0 ? auto.LastBlockReason : auto.StatusText;
                        // A null reason counts as empty. When the reason contains either of two
                        // resource substrings, ignoring case, a reason code is added to the
                        // record.
                        if ((reason ?? StringResources.B()).IndexOf(StringResources.tj(), StringComparison.OrdinalIgnoreCase) >= 0
                            || (reason ?? StringResources.B()).IndexOf(StringResources.aRk(), StringComparison.OrdinalIgnoreCase) >= 0) {
                            record.ReasonCodes.Add(StringResources.BBy());
                        }
                        status = StringResources.BBZ() + reason;
                    }
                    int rpcCount;
                    // An empty rpc row is replaced by a resource placeholder in the written line.
                    string rpc = Cand23RpcRow(out rpcCount);
                    // Rows are written only for non-virtual runs, but ctx2LastTxt below is updated
                    // in both cases.
                    if (!virt) {
                        C23Write(StringResources.BBz(), StringResources.BbA(), record.ToRow() + StringResources.Bp() + Formatting.Sanitize(logText) + StringResources.Bp() + ContextV2.Options.Fingerprint()
                            + StringResources.Bp() + Formatting.Sanitize(GetAccountName()) + StringResources.Bp() + Formatting.Sanitize(GetInstrumentName())
                            + StringResources.Bp() + Formatting.Sanitize(ctx2EsName) + StringResources.Bp() + Formatting.Sanitize(rpc.Length > 0 ? rpc : StringResources.Bba())
                            + StringResources.Bp() + Formatting.Sanitize(status));
                    }
                    // Overwritten for each matching record, so it holds the last one in
                    // enumeration order. Ctx2CcSections displays it.
                    ctx2LastTxt = record.CutoffNy.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs() + record.SetupId + StringResources.Bs()
                        + (record.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.BbB() + record.Decider + StringResources.a()
                        + (log != null ? log.Decision : record.DecisionText) + StringResources.a() + record.ToSummary() + StringResources.Ee() + status;
                }
                foreach (KeyValuePair<string, string> claim in ctx2Claims) {
                    // Uses a prefix match, so an entry whose Reason begins with the claimed
                    // headline counts as submitted.
                    bool submitted = cmds.Exists((TradeCommand x) => (int)x.Kind == 0 && (x.Reason ?? StringResources.B()).StartsWith(claim.Key, StringComparison.Ordinal));
                    if (!submitted) {
                        RequestDeduplicator.Release(GetAccountName(), ProductInfo.RollToNextDayAfterCutoff(o.CurrentTime), claim.Value, Ctx2InstKey());
                    }
                }
                // Claims are cleared on every call, so each recorded claim is checked exactly
                // once, at the next Ctx2After.
                ctx2Claims.Clear();
            } catch (Exception ex) {
                Ctx2Fail(StringResources.aVm(), ex);
            }
        }

        /// <summary>
        /// Adds a context section to the report builder. The numeric last argument of AddLine is a
        /// level from 0 to 3, chosen below.
        /// </summary>
        private void Ctx2CcSections(ScanReportBuilder b) {
            if (b == null || ContextV2 == null) {
                return;
            }
            SessionRow snap = ContextV2.LastSnapshot;
            b.AddSection(StringResources.Bbb());
            if (snap == null) {
                b.AddLine(StringResources.Uj(), StringResources.BbC(), 0);
                return;
            }
            // A live snapshot older than 90 seconds gets the stale label. For example, a snapshot
            // taken at 12:00:00 UTC is stale at 12:01:31, because 91 s is more than 90.
            bool stale = ContextV2.IsLive && (DateTime.UtcNow - snap.TimestampUtc).TotalSeconds > 90d;
            string summary = snap.CutoffNy.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.aqk() + snap.IndexState
                + StringResources.Bbd() + SessionRow.StateLabel(snap.DirNq) + StringResources.BbE() + TradeReasons.FormatNumber(snap.R5Nq, StringResources.ahS())
                + StringResources.Bbe() + SessionRow.StateLabel(snap.DirEs) + StringResources.BbE() + TradeReasons.FormatNumber(snap.R5Es, StringResources.ahS())
                + StringResources.BbF() + TradeReasons.FormatNumber(snap.Dn5Nq, StringResources.aIy())
                + StringResources.Bbf() + TradeReasons.FormatNumber(snap.Dn5Es, StringResources.aIy())
                + (snap.DivNq || snap.DivEs ? StringResources.BbG() + (snap.DivNq ? StringResources.Bbg() : StringResources.B()) + (snap.DivEs ? StringResources.BbH() : StringResources.B()) : StringResources.B());
            // Level 2 when either direction equals 9 or any divergence is set, and level 1
            // otherwise.
            b.AddLine(stale ? StringResources.BbD() : StringResources.Bbc(), summary, snap.DirNq == 9 || snap.DirEs == 9 ? 2 : snap.DivNq || snap.DivEs ? 2 : 1);
            DataSource[] sources = new DataSource[] { snap.NqPriceSource, snap.EsPriceSource, snap.NqFlowSource, snap.EsFlowSource, snap.DepthSource };
            for (int i = 0; i < sources.Length; i++) {
                DataSource source = sources[i];
                // OK maps to level 1, PARCIAL to 2, NO_CONFIGURADO to 0 and any other state to 3.
                b.AddLine(StringResources.uh() + source.Name.ToUpperInvariant(), source.Summary(),
                    source.State == ScSrcState.OK ? 1 : source.State == ScSrcState.PARCIAL ? 2 : source.State == ScSrcState.NO_CONFIGURADO ? 0 : 3);
            }
            string settings = string.Concat(new object[] {
                StringResources.Bbh(), CtxPlantilla,
                CtxPlantilla == ScCtx2Plantilla.MATRIZ_V12 ? StringResources.a() + Ctx2MatrixText() : StringResources.BbI(),
                ctx2MatrixErr.Length > 0 ? StringResources.BaF() + ctx2MatrixErr : StringResources.B(),
                StringResources.Bbi(), ContextV2.Options.Fingerprint(), StringResources.BBq(),
                Ctx2Exclusion ? StringResources.aDe() : StringResources.acG() });
            // Level 2 only when the matrix template is combined with FILTER mode.
            b.AddLine(StringResources.tb(), settings, CtxPlantilla == ScCtx2Plantilla.MATRIZ_V12 && CtxModo == ScCtxModo.FILTER ? 2 : 0);
            if (ctx2LastTxt.Length > 0) {
                b.AddLine(StringResources.BbJ(), ctx2LastTxt, 0);
            }
            int shown = 0;
            // Lists at most six levels whose timeframe does not start with the resource prefix.
            // Skipped levels do not count toward the six.
            foreach (ZoneSignal zone in snap.Levels) {
                if (shown >= 6) {
                    break;
                }
                if (!zone.Timeframe.StartsWith(StringResources.Bbj())) {
                    shown++;
                    b.AddLine(StringResources.BbK() + zone.Symbol, zone.Describe() + StringResources.a() + zone.Reason, 0);
                }
            }
            if (ctx2Err.Length > 0) {
                b.AddLine(StringResources.Up(), ctx2Err, 3);
            }
        }

        [Display(Name = "Plantilla de contexto", Description = "MATRIZ_V12 (por defecto desde la 3.0.0.28) = la matriz por setup de abajo sustituye a los setups que nombra; los demás siguen con el filtro del grupo 22 (ES + CVD) · ACTUAL = el grupo 22 para todos (comportamiento de la 3.0.0.26). En los dos casos la lectura ES / CVD v1.2 se registra en cada señal.", Order = 1, GroupName = "22b. Contexto de mercado v1.2")]
        public ScCtx2Plantilla CtxPlantilla {
            get;
            set;
        }

        [Display(Name = "Matriz por setup (v1.2)", Description = "Por defecto: S4=EXIGIR_ES,0,NO;IZE=EXIGIR_ES,0,NO;P1=INFORMATIVO,0,NO · ID=POLITICA,vigencia,rearmado[,espacioR][,Z][,D]; … · POLITICA: INFORMATIVO / EXIGIR_ES / EXIGIR_ES_FLUJO_NQ / EXIGIR_ES_AMBOS_FLUJOS · vigencia en velas (0 = la entrada no se desplaza) · rearmado NO / C (confirmación del precio) · espacioR = R mínimo hasta la zona contraria · Z = exige reacción en zona · D = exige profundidad.", Order = 2, GroupName = "22b. Contexto de mercado v1.2")]
        public string CtxMatriz {
            get;
            set;
        }

        [Display(Name = "R5: umbral (ATR)", Description = "[PROPUESTA] ±0,25 · R5 = (cierre 1M − cierre de hace N velas) / ATR de 1M. Es desplazamiento normalizado, no cotización ni probabilidad.", Order = 3, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(0.01, 5d)]
        public double Ctx2UmbralR5 {
            get;
            set;
        }

        [Display(Name = "R5: velas", Order = 4, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(1, 60)]
        public int Ctx2VentanaR5 {
            get;
            set;
        }

        [Range(2, 100)]
        [Display(Name = "R5: periodo del ATR", Order = 5, GroupName = "22b. Contexto de mercado v1.2")]
        public int Ctx2Atr {
            get;
            set;
        }

        [Display(Name = "Flujo: velas (DN)", Description = "[PROPUESTA] 5 · el umbral es el de «Contexto: umbral DN5 (%)».", Order = 6, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(1, 60)]
        public int Ctx2VentanaFlujo {
            get;
            set;
        }

        [Display(Name = "Corte NQ–ES: espera del par (s)", Description = "[PROPUESTA] 5 s.", Order = 7, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(1, 60)]
        public int Ctx2EsperaParSeg {
            get;
            set;
        }

        [Display(Name = "Sesión de cálculo del CVD", Description = "Común a NQ y ES. No es el horario autorizado de entrada.", Order = 8, GroupName = "22b. Contexto de mercado v1.2")]
        public ScCtx2Session Ctx2Sesion {
            get;
            set;
        }

        [Display(Name = "Leer profundidad (nivel 2)", Description = "Si la conexión no la envía: «Liquidez pendiente no disponible» (solo se bloquea esa capa).", Order = 9, GroupName = "22b. Contexto de mercado v1.2")]
        public bool Ctx2LeerProfundidad {
            get;
            set;
        }

        [Display(Name = "Profundidad: tamaño mínimo para destacar", Description = "0 = sin valor (la profundidad solo se muestra; nunca filtra).", Order = 10, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(0, 100000)]
        public double Ctx2ProfMinTam {
            get;
            set;
        }

        [Display(Name = "Profundidad: persistencia mínima (s)", Order = 11, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(0, 3600)]
        public int Ctx2ProfMinSeg {
            get;
            set;
        }

        [Range(1, 40)]
        [Display(Name = "Mapa ejecutado: ticks por nivel", Description = "[PROPUESTA] 4.", Order = 12, GroupName = "22b. Contexto de mercado v1.2")]
        public int Ctx2MapaTicks {
            get;
            set;
        }

        [Range(1, 240)]
        [Display(Name = "Mapa ejecutado: ventana (min)", Description = "[PROPUESTA] 15.", Order = 13, GroupName = "22b. Contexto de mercado v1.2")]
        public int Ctx2MapaMin {
            get;
            set;
        }

        [Range(50d, 99.9)]
        [Display(Name = "Mapa ejecutado: percentil", Description = "[PROPUESTA] 90.", Order = 14, GroupName = "22b. Contexto de mercado v1.2")]
        public double Ctx2MapaPct {
            get;
            set;
        }

        [Display(Name = "Mapa ejecutado: niveles mínimos", Description = "[PROPUESTA] 20 · con menos, perfil sin zonas destacadas.", Order = 15, GroupName = "22b. Contexto de mercado v1.2")]
        [Range(1, 500)]
        public int Ctx2MapaMinNiveles {
            get;
            set;
        }

        [Display(Name = "Exclusión OS1 / OSV_E1 por cuenta", Description = "ON (por defecto): OS1 y OSV_E1 no se duplican en la misma cuenta y día, aunque vengan de instancias NQ y MNQ distintas.", Order = 16, GroupName = "22b. Contexto de mercado v1.2")]
        public bool Ctx2Exclusion {
            get;
            set;
        }

        [Display(Name = "Contrato ES de contexto (vacío = ES del mismo vencimiento)", Description = "Siempre ES: con un gráfico MNQ no se usa MES (no se mezclan volúmenes).", Order = 17, GroupName = "22b. Contexto de mercado v1.2")]
        public string Ctx2ContratoES {
            get;
            set;
        }

        [Browsable(false)]
        public string Ctx2Migracion {
            get;
            set;
        }

        [Display(Name = "Setups creados por el usuario", Description = "SÍ (por defecto) = los setups del Control Center → SETUPS (archivos .scsetup) se evalúan en este gráfico y, según su estado (REGISTRO / SIM / REAL), registran u operan con el mismo selector, límites y contexto que el resto. NO = ninguno se evalúa aquí.", Order = 110, GroupName = "03. Setups")]
        public bool UsrSetups {
            get;
            set;
        }

        /// <summary>
        /// Counts every error and keeps the latest message in usErr, but prints only the first
        /// three. A fourth error updates usErr without printing.
        /// </summary>
        private void UsFail(string where, Exception ex) {
            usErrors++;
            usErr = string.Concat(where, StringResources.LP(), ex.Message);
            if (usErrors <= 3) {
                Print(string.Concat(new string[] { StringResources.Bbk(), where, StringResources.iv(), ex.Message, StringResources.BbL() }));
            }
        }

        private static string UsDir() {
            // Builds a path under the platform's user data folder from three resource segments.
            return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.Bbl());
        }

        /// <summary>
        /// Null, disabled and paused profiles are inactive. A profile with no aliases applies to
        /// every chart. Otherwise the chart root, upper-cased with the invariant culture, must be
        /// among the aliases.
        /// </summary>
        private bool UsActive(SetupProfile d) {
            if (d == null || d.Status == ScUsEstado.DESACTIVADO || d.Status == ScUsEstado.PAUSADO) {
                return false;
            }
            return d.Aliases.Count == 0 || d.Aliases.Contains(ChartRoot().ToUpperInvariant());
        }
    }
}

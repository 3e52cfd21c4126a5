/*
 * Sets up and drives the candidate layers of the strategy: the OSV session, the P5 VWAP session,
 * the context engine with its gate, and the risk clock. Cand23Defaults fills the properties that
 * Cand23Setup later reads to build OsvFeed, osvTheo, P5VwapFeed, ctx and ctxGate, and to chain
 * hooks into the auto engine. Cand23Tick, Cand23EsBar and Cand23Bar then feed those objects, and
 * they skip a stage when its object is null or CtxModo is OFF. Signals that pass are added to
 * auto.PendingSignals, and their headline is mapped to a module code in c23Pending. Context
 * records are cached per key and direction in ctxByKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using Licensing;
using Trading2;
using Trading3;
using Auto = VelneFenLib.Auto;
using SignalEngine = Trading2.SignalEngine;
using SignalRecord = Trading2.SignalRecord;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>
        /// Assigns the starting value of every candidate property, and Cand23Setup later turns
        /// these values into live objects. Ctx2Defaults runs last and sets the defaults of the
        /// second context layer.
        /// </summary>
        private void Cand23Defaults()
        {
            // OSV (LEGACY default): registro activo, solo lógica (EJECUTOR=NINGUNO)
            OsvFamilia = Auto.MpOsvFamilia.LEGACY;
            // With Ejecutor Ninguno and both E1/E2 Opera flags false, OSV stays in logging only;
            // Setup prints its executor note only for family VIDEO with an executor other than
            // Ninguno.
            OsvEjecutor = Auto.MpOsvEjecutor.Ninguno;
            OsvRegistroE1 = true; OsvRegistroE2 = true; OsvRegistroE3 = true;
            OsvE1Opera = false; OsvE2Opera = false;
            PlantillaSetups = Auto.MpSetupPlantilla.PERSONALIZADA;
            IzeModo = Auto.MpIzeRegModo.OPERA;   // IZE by default
            Lr1Modo = Auto.MpLr1Modo.OPERA;      // LR-1 by default
            UsrSetups = true;
            OsvUltimaHoraE1E2 = "16:00"; OsvE3Hasta = "11:30";
            P5Modo = Auto.MpP5Modo.ORIGINAL; P5Opera = true;
            // Same value Setup falls back to when P5BandaK is not positive.
            P5BandaK = 2.7;
            // CONTEXTO base: FILTER (gate fail-open).
            CtxModo = Auto.ScCtxModo.FILTER;
            // contexto generico por defecto: ES_CVD
            CtxGenerica = Auto.ScCtxCapa.ES_CVD;
            CtxDireccion = Auto.ScCtxDir.AMBAS;
            CtxFiltrarEn = "";
            // The threshold is in percent: Setup divides it by 100, so 10.0 becomes DeltaThreshold
            // 0.10, and 5 becomes DeltaTimeoutSeconds 5.
            CtxUmbralDn5Pct = 10.0; CtxMaxFeedSeg = 5;
            // With MaxContratosEnMnq false, Setup leaves auto.MaxOrderSize at 0; CtxEsperaVelas
            // and CtxEntradaTardiaR become the gate's MinWaitBars and RiskMultiplier.
            MaxContratosEnMnq = false; CtxEsperaVelas = 3; CtxEntradaTardiaR = 1.0;
            // Handed to the gate as its NoDataPolicy.
            CtxSinDatos = Auto.ScCtxSinDatos.ENTRAR;
            // Risk/Prop Controller (RPC) at defaults: DESACTIVADO.
            RpcActivo = false; RpcCapital = 50000.0; RpcDdMax = 2000.0;
            RpcDdModo = Auto.ScRpcDdModo.FIJO; RpcFuente = Auto.ScRpcFuente.SUITE;
            RpcDdCalculo = Auto.ScRpcDdCalculo.INTRADIA;
            RpcPerdidaSesion = 1000.0; RpcRiesgoOperacion = 500.0; RpcRiesgoConjunto = 500.0;
            RpcMaxNq = 1; RpcMaxMnq = 10;
            RpcCosteNq = 4.50; RpcCosteMnq = 1.20; RpcDeslizTicks = 1;
            RpcMargen = 100.0; RpcReinicioSesion = true;
            // Module contexts at defaults: GENERICA everywhere.
            Ctx_OS1 = Ctx_OS2 = Ctx_OS3 = Ctx_AP1 = Ctx_AP5 = Auto.ScCtxCapa.GENERICA;
            // A module left at GENERICA has no layer of its own, so CtxCapaOf falls back to
            // CtxGenerica (ES_CVD here) unless the matrix sets one.
            Ctx_P1 = Ctx_P2 = Ctx_P3 = Ctx_P4 = Ctx_P5 = Ctx_P6 = Ctx_P7 = Ctx_P8 = Auto.ScCtxCapa.GENERICA;
            Ctx_S1 = Ctx_S2 = Ctx_S3 = Ctx_S4 = Ctx_S5 = Ctx_S6 = Ctx_S7 = Ctx_S7P = Auto.ScCtxCapa.GENERICA;
            Ctx_S11 = Ctx_S12 = Ctx_S11V2 = Ctx_S12V2 = Auto.ScCtxCapa.GENERICA;
            Ctx_RE3M = Ctx_RTREN = Ctx_RVWAP = Ctx_RPOC = Ctx_RZONA = Ctx_REV = Ctx_IZE = Ctx_O5 =
                Ctx_LR1 = Ctx_OSV_E1 = Ctx_OSV_E2 = Ctx_P5V = Ctx_MOTOR = Auto.ScCtxCapa.GENERICA;
            AnaExigir = false;
            AnaEstEn = AnaTrenEn = AnaVwapEn = AnaPocEn = AnaExtEn = AnaMceEn = "";
            Ctx2Defaults();
        }

        /// <summary>
        /// Builds the feeds and the gate from the current properties, then wraps the auto engine's
        /// hooks. tick becomes the OSV minimum risk and is passed on to Ctx2Setup. The whole body
        /// sits in one try, so a failure part way leaves the later objects unset, and the bar
        /// handlers test for null.
        /// </summary>
        private void Cand23Setup(double tick)
        {
            try
            {
                // The second ParseTime arguments, 16:00 and 11:30, are the same times as the
                // defaults.
                OsvFeed = new OsvSession { MinRiskFraction = tick, FirstBreakEnabled = OsvRegistroE1, SecondBreakEnabled = OsvRegistroE2, BreakoutEnabled = OsvRegistroE3,
                    EntryCutoff = ParseTime(OsvUltimaHoraE1E2, new TimeSpan(16, 0, 0)), ConfirmationCutoff = ParseTime(OsvE3Hasta, new TimeSpan(11, 30, 0)) };
                osvTheo = new PositionTracker();
                // A non-positive band multiplier is replaced by 2.7.
                P5VwapFeed = new P5Session { BandMultiplier = P5BandaK > 0 ? P5BandaK : 2.7 };
                // The values are clamped: a negative percent gives threshold 0, and CtxMaxFeedSeg
                // 0 gives a 1 second timeout.
                ctx = new SignalEngine { DeltaThreshold = Math.Max(0.0, CtxUmbralDn5Pct) / 100.0,
                    DeltaTimeoutSeconds = Math.Max(1, CtxMaxFeedSeg) };
                // Takes the second series name only when seriesName has at least two entries;
                // otherwise it uses an empty string.
                ctx.Levels.StatusText = seriesName != null && seriesName.Length > 1 ? (seriesName[1] ?? "") : "";
                // The suffix is empty on an NQ chart and "CH" otherwise, so an NQ status reads as
                // the instrument name followed by "_".
                ctx.Cvd.StatusText = (Instrument != null ? Instrument.FullName : "") + "_" +
                    (ChartRoot() == "NQ" ? "" : "CH");
                // The gate resolves each candidate's layer through CtxCapaOf. QueueDeferred starts
                // false, and Cand23Bar switches it on in FILTER mode. BarProvider builds a record
                // at the current UTC time with setup "None".
                ctxGate = new SignalEngine2 {
                    CapaResolver = CtxCapaOf,
                    MinWaitBars = Math.Max(0, CtxEsperaVelas),
                    RiskMultiplier = CtxEntradaTardiaR > 0 ? CtxEntradaTardiaR : 1.0,
                    NoDataPolicy = CtxSinDatos,
                    DirectionFilter = CtxDireccion,
                    QueueDeferred = false,
                    BarProvider = (t, dir) => ctx.BuildRecord(t, dir, "None", "", GetInstrumentName(), CtxModo, DateTime.UtcNow)
                };
                // Candidates go through the gate only when the mode is not OFF. If evaluation
                // throws, the error is reported and true is returned, so the candidate still
                // passes (fail-open).
                if (CtxModo != Auto.ScCtxModo.OFF)
                    auto.AcceptCandidate = sg => { try { return ctxGate.EvaluateSignal(sg); } catch (Exception e) { C23Fail("ctx_gate", e); return true; } };
                // With the cap on, MaxContratos is used with a floor of 1; otherwise 0 is set.
                auto.MaxOrderSize = MaxContratosEnMnq ? Math.Max(1, MaxContratos) : 0;
                Ctx2Setup(tick);
                AnaSetup();
                if (OsvFamilia == Auto.MpOsvFamilia.VIDEO && OsvEjecutor != Auto.MpOsvEjecutor.Ninguno)
                    Print("OSV: " + OsvEjecutor + ": la variante EDUCATIVA nacida de video no ejecuta en el motor general (ruta futura via ATM/OrderFlowBot, fuera de alcance)");
                // ORIGINAL mode with P5Opera turns on slot 5 of the setup book with its reactions in both directions.
                if (P5Modo == Auto.MpP5Modo.ORIGINAL && P5Opera) { auto.SetupBook.slotEnabled[5] = auto.SetupBook.ReactionAllowedUp[5] = auto.SetupBook.ReactionAllowedDown[5] = true; }
                // Keeps the previous exit guard so the new one chains onto it. A non-null answer
                // from the earlier guard wins. Only after that does the P5 session give an exit
                // alert, and only for trades whose StatusNote marks VWAP mode. Exceptions are
                // reported and end in null.
                var prevExit = auto.ExitGuard;
                auto.ExitGuard = (t, ob) => {
                    var fromPrev = prevExit != null ? prevExit(t, ob) : null;
                    if (fromPrev != null) return fromPrev;
                    try { if (t != null && P5VwapFeed != null && P5Session.IsVwapMode(t.StatusNote)) return P5VwapFeed.ExitAlert(t.Side, t.LastUpdate); }
                    catch (Exception e) { C23Fail("p5_exit", e); } return null; };
                if (VisualLayer != null)
                {
                    // Chains in the same way: the earlier visual callback runs first, then
                    // Cand23Visual.
                    var prevVis = VisualLayer.ReportCallback;
                    VisualLayer.ReportCallback = (f, te) => { if (prevVis != null) prevVis(f, te); Cand23Visual(f, te); };
                }
                // Startup summary line. The P5 suffix /op or /obs appears only for modes other
                // than ORIGINAL, the CTX list shows "none" when CtxActivos is empty, and the
                // TOPE-MNQ part appears only with the cap on.
                Print(string.Format(CultureInfo.InvariantCulture,
                    "Raldaren {0}: CANDIDATES v2.3 — OSV {1}/{2} · P5 {3}{4} · CTX {5}/{6}/{7} · {8}{9}",
                    Formatting.Text, IsOsvE1Enabled() ? "on" : "off", IsOsvE2Enabled() ? "on" : "off",
                    P5Modo, P5Modo != Auto.MpP5Modo.ORIGINAL ? (P5Opera ? "/op" : "/obs") : "",
                    CtxModo, CtxGenerica, CtxDireccion,
                    CtxActivos().Length > 0 ? CtxActivos() : "none",
                    MaxContratosEnMnq ? " · TOPE-MNQ on/" + Math.Max(1, MaxContratos) : ""));
            }
            catch (Exception e) { C23Fail("setup", e); }
        }

        private bool C23Filtered(string module)
        {
            return false;
        }

        // ---- per-module contexts, resolved by candidate id ----
        private Auto.ScCtxCapa CtxCapaOf(string id)
        {
            // Matriz explícita manda por candidato; GENERICA se trata como "sin nivel propio"
            // y cae a la capa global (ES_CVD si la global también es GENERICA).
            var matriz = Ctx2MatrixCapa(id);
            // An explicit matrix entry for the id overrides the per-module properties.
            if (matriz != null) return matriz.Value;
            var raw = CtxCapaRaw(id);
            // Example: module at GENERICA with CtxGenerica GENERICA gives ES_CVD; with CtxGenerica
            // ES_CVD it also gives ES_CVD. Any other module value, OFF included, is returned
            // unchanged.
            if (raw == Auto.ScCtxCapa.GENERICA) raw = CtxGenerica == Auto.ScCtxCapa.GENERICA ? Auto.ScCtxCapa.ES_CVD : CtxGenerica;
            return raw;
        }

        /// <summary>
        /// E1 counts as enabled only in SIM or REAL mode; any other setup mode leaves it off.
        /// </summary>
        private bool IsOsvE1Enabled()
        {
            return osvE1Setup == Auto.ScModoSetup.SIM || osvE1Setup == Auto.ScModoSetup.REAL;
        }

        /// <summary>
        /// Same rule as E1, applied to osvE2Setup.
        /// </summary>
        private bool IsOsvE2Enabled()
        {
            return osvE2Setup == Auto.ScModoSetup.SIM || osvE2Setup == Auto.ScModoSetup.REAL;
        }

        /// <summary>
        /// Maps each fixed candidate id to its Ctx_ property. Ids starting with "US-" go to UsCapa,
        /// and any other id, null included, gets REGISTRO.
        /// </summary>
        private Auto.ScCtxCapa CtxCapaRaw(string id)
        {
            switch (id)
            {
                case "OS-1": return Ctx_OS1; case "OS-2": return Ctx_OS2; case "OS-3": return Ctx_OS3;
                case "AP-1": return Ctx_AP1; case "AP-5": return Ctx_AP5;
                case "P1": return Ctx_P1; case "P2": return Ctx_P2; case "P3": return Ctx_P3;
                case "P4": return Ctx_P4; case "P5": return Ctx_P5; case "P6": return Ctx_P6;
                case "P7": return Ctx_P7; case "P8": return Ctx_P8;
                case "S1": return Ctx_S1; case "S2": return Ctx_S2; case "S3": return Ctx_S3;
                case "S4": return Ctx_S4; case "S5": return Ctx_S5; case "S6": return Ctx_S6;
                case "S7": return Ctx_S7; case "S7P": return Ctx_S7P;
                case "S11": return Ctx_S11; case "S12": return Ctx_S12; case "S11V2": return Ctx_S11V2; case "S12V2": return Ctx_S12V2;
                case "RE3M": return Ctx_RE3M; case "RTREN": return Ctx_RTREN; case "RVWAP": return Ctx_RVWAP;
                case "RPOC": return Ctx_RPOC; case "RZONA": return Ctx_RZONA; case "REV": return Ctx_REV; case "IZE": return Ctx_IZE; case "O5": return Ctx_O5;
                case "LR-1": return Ctx_LR1; case "OSV-E1": return Ctx_OSV_E1; case "OSV-E2": return Ctx_OSV_E2; case "P5V": return Ctx_P5V;
                case "MOTOR": return Ctx_MOTOR;
            }
            return id != null && id.StartsWith("US-") ? UsCapa(id) : Auto.ScCtxCapa.REGISTRO;
        }

        /// <summary>
        /// Lists each known code whose resolved layer is not OFF as "id=layer", joined by "|", for
        /// example "P1=ES_CVD|S1=ES_CVD". It returns an empty string when none remain.
        /// </summary>
        private string CtxActivos()
        {
            var l = new List<string>();
            foreach (var id in ContextCodes.KnownCodes)
            {
                var c = CtxCapaOf(id);
                if (c != Auto.ScCtxCapa.OFF) l.Add(id + "=" + c);
            }
            return l.Count > 0 ? string.Join("|", l.ToArray()) : "";
        }

        /// <summary>
        /// Empty name when there is no account, so the CSV rows still get a field.
        /// </summary>
        private string GetAccountName()
        {
            return Account == null ? "" : Account.Name;
        }

        private string GetInstrumentName()
        {
            return MainInst == null ? "" : MainInst.FullName;
        }

        /// <summary>
        /// Per tick runs three stages: the risk check, the delta feed, and the second context
        /// layer. The first two each have their own try.
        /// </summary>
        private void Cand23Tick(MarketDataEventArgs e)
        {
            // RPC: checked at most once per second while realtime.
            try
            {
                // The risk block runs only in realtime with RPC on, and only once 1000 ms have
                // passed since rpcGuardUtc.
                if (RpcOn() && State == State.Realtime && (DateTime.UtcNow - rpcGuardUtc).TotalMilliseconds >= 1000)
                    Cand23RpcBlock(NowEt());
            }
            catch (Exception ex) { C23Fail("rpc_timer", ex); }
            // tick feed into the context
            try { if (ctx != null && CtxModo != Auto.ScCtxModo.OFF) ctx.Cvd.AccumulateDelta(e.Time, e.Price, e.Volume, e.Bid, e.Ask, DateTime.UtcNow); }
            catch (Exception ex) { C23Fail("ctx_tick", ex); }
            // Called outside the try blocks, so its errors are not reported under this handler's
            // tags.
            Ctx2NqTick(e);
        }

        /// <summary>Second-series bar: feeds the context session levels.</summary>
        private void Cand23EsBar(TimeSample b)
        {
            try
            {
                // Second-series bars update the session levels only while ctx exists and the mode
                // is not OFF.
                if (ctx != null && CtxModo != Auto.ScCtxModo.OFF)
                    ctx.Levels.Update(b.Timestamp, b.Primary, b.Secondary, b.Tertiary, b.Quaternary, b.Quinary);
            }
            catch (Exception e) { C23Fail("ctx_es", e); }
        }

        private void Cand23Bar(SessionContext o, DateTime tl)
        {
            // Bars with no context or a non-positive close are skipped entirely, so no stage below
            // runs for them.
            if (o == null || o.CurrentBar.Quaternary <= 0) return;
            anaLast = o;
            IsSimAccount();
            var bt = DateTime.UtcNow;
            // contextual layers: observation feed + send decision
            try
            {
                if (ctx != null && CtxModo != Auto.ScCtxModo.OFF)
                {
                    // The delta check is on only in realtime, so historical bars are processed
                    // without it.
                    ctx.IsDeltaCheckEnabled = State == State.Realtime;
                    ctx.Process(o.CurrentTime, tl, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary, o.CurrentBar.Quinary);
                    SkinDelta(o.CurrentTime, ctx.Cvd.HasDeltaData, ctx.Cvd.BarDelta, o.CurrentBar.Quaternary); // display-only candle skin
                    // Bar-level record, built with direction 1 and setup "E1", and marked final
                    // rather than provisional.
                    ctxNow = ctx.BuildRecord(o.CurrentTime, 1, "E1", "", GetInstrumentName(), CtxModo, bt);
                    ctxNow.Provisional = false;
                }
            }
            catch (Exception e) { C23Fail("ctx_decide", e); }
            Ctx2OnNq(o, tl);
            // RPC clock: close time + close price
            try { rpcPx = o.CurrentBar.Quaternary; Cand23RpcBlock(o.CurrentTime); }
            catch (Exception e) { C23Fail("rpc_tick", e); }
            // gate config refresh + release of deferred setups
            try
            {
                if (ctxGate != null && CtxModo != Auto.ScCtxModo.OFF)
                {
                    // Deferral is kept only in FILTER. In the other modes the pending queue is
                    // cleared, so nothing deferred is released later.
                    ctxGate.QueueDeferred = CtxModo == Auto.ScCtxModo.FILTER;
                    if (!ctxGate.QueueDeferred) ctxGate.PendingEntries.Clear();
                    // Pending setups are resolved against this bar's high, low and close and moved
                    // to the engine queue before the gate's time and initial range are set to this
                    // bar.
                    foreach (var sg in ctxGate.ResolvePending(o.CurrentTime, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary))
                        auto.PendingSignals.Add(sg);
                    ctxGate.CurrentTime = o.CurrentTime;
                    ctxGate.InitialUpper = o.CurrentBar.Secondary;
                    ctxGate.InitialLower = o.CurrentBar.Tertiary;
                }
            }
            catch (Exception e) { C23Fail("ctx_gate", e); }
            // ---- OSV v2.3 ----
            try
            {
                if (OsvFeed != null)
                {
                    foreach (var hy in osvTheo.Resolve(o.CurrentTime, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary))
                        C23Write("Log", "OsvTeorica", OsvSession.FormatCsvRow(o.CurrentTime, hy.Position.Variant, "TEORICA", hy.Position.Direction, hy.Position, hy.ExitReason + (double.IsNaN(hy.RMultiple) ? "" : "@" + hy.RMultiple.ToString("0.0#", CultureInfo.InvariantCulture)), "THEO", "", GetAccountName(), GetInstrumentName()));
                    // ProcessBar returns the events closed on this bar. Its Logs are then written,
                    // except OPERADO entries that carry a trade, because the loop below logs those
                    // itself.
                    var closed = OsvFeed.ProcessBar(o.CurrentTime, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary);
                    foreach (var q in OsvFeed.Logs)
                        if (!(q.Message == "OPERADO" && q.Trade != null))
                        { C23Write("Log", "OsvTeorica", OsvSession.FormatCsvRow(q.Time, q.Category, q.Message, q.Sign, null, q.Details, "", "", GetAccountName(), GetInstrumentName())); lastOsvTxt = q.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ", " + q.Category + ", " + q.Message; }
                    foreach (var ev in closed)
                    {
                        // Each event is also tracked in theory, so later bars can resolve it.
                        osvTheo.Add(ev);
                        osvByKey[ev.Label] = ev;
                        if (osvByKey.Count > RecLockMs) osvByKey.Clear();
                        // True only for an E1 event with E1 enabled or an E2 event with E2
                        // enabled; an E3_BASE event is never true.
                        var onKind = ev.Kind == Auto.MpOsvKind.E1 && IsOsvE1Enabled() || ev.Kind == Auto.MpOsvKind.E2 && IsOsvE2Enabled();
                        // The context record is fetched even for events that are not sent, so the
                        // log can show its state.
                        var octx = GetOrCreateContext(o.CurrentTime, ev.Direction, ev.Variant, ev.Label, bt);
                        string oman, otxt = "";
                        // An event that is not enabled only gets a decision label. The send branch
                        // converts the event with ToOrder, queues it, and records its headline
                        // against the variant.
                        if (!onKind)
                            oman = ev.Kind == Auto.MpOsvKind.E3_BASE ? "E3 gate (never sent)" : "v" + ev.Variant + " " + (ev.Kind == Auto.MpOsvKind.E1 ? osvE1Setup : osvE2Setup) + " (pair bootstrap)";
                        else if (C23Filtered(ev.Variant) && !SignalEngine.IsActionable(octx))
                        { oman = "ctx FILTRADA"; otxt = octx != null ? octx.SummaryText() : ""; }
                        else { oman = C23Filtered(ev.Variant) ? "ctx DEFERIDA (warranty)" : "ENVIADA"; var sv = OsvSession.ToOrder(ev); auto.PendingSignals.Add(sv); c23Pending[sv.Headline] = ev.Variant; }
                        // The decision is written onto the cached record that other readers share.
                        if (octx != null) octx.Decision = oman;
                        C23Write("Log", "OsvTeorica", OsvSession.FormatCsvRow(o.CurrentTime, ev.Variant, "OPERADO", ev.Direction, ev, octx != null ? "ctx " + octx.State : "", oman, otxt, GetAccountName(), GetInstrumentName()));
                        lastOsvTxt = o.CurrentTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ", " + ev.Variant + ", " + (ev.Direction > 0 ? "CALL" : "PUT") + ", " + oman;
                        // Console log only in realtime; historical bars write only the CSV and
                        // lastOsvTxt.
                        if (State == State.Realtime) Log("OSV", ev.Variant + ", " + (ev.Direction > 0 ? "CALL" : "PUT") + " @ " + FormatPrice(ev.EntryPrice) + " SL " + FormatPrice(ev.StopPrice) + " TP " + FormatPrice(ev.TargetPrice) + ", " + oman);
                    }
                }
            }
            catch (Exception e) { C23Fail("OSV", e); }
            // ---- P5V + P5 MpSetups ----
            try
            {
                if (P5VwapFeed != null)
                {
                    // The VWAP session is updated on every bar, whatever the mode, so the exit
                    // alerts stay current.
                    P5VwapFeed.Update(o.CurrentTime, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary, o.Ceiling, o.Poc, o.IsActive);
                    // In ORIGINAL mode, P5 runs through setup-book slot 5; the other modes scan
                    // the bar's P5 levels that have an empty timeframe.
                    if (P5Modo != Auto.MpP5Modo.ORIGINAL && o.Levels != null)
                        foreach (var c in o.Levels)
                            if (c.SetupKind == VelneFenLib.MpSetupKind.P5 && c.Timeframe == "")
                            {
                                var kctx = GetOrCreateContext(o.CurrentTime, c.Rank, P5Session.CodeFor(P5Modo), c.Headline, bt);
                                var pj = P5VwapFeed.Evaluate(c, o.CurrentTime);
                                var pm = P5Session.CodeFor(P5Modo);
                                var usesEntryFilter = P5Modo != Auto.MpP5Modo.SOLO_SALIDAS;
                                // SOLO_SALIDAS builds the order whether or not it triggered; the
                                // other modes need pj.Triggered. A null order is logged as NEVER
                                // SENT with its decision.
                                var psg = !usesEntryFilter || pj.Triggered ? P5Session.BuildOrder(c, pm, pj.Reason) : null;
                                string pman;
                                var ptxt = "";
                                if (psg == null)
                                    pman = "NEVER SENT [" + pj.Decision + "]";
                                else if (!P5Opera)
                                    pman = "OBSERVE ONLY";
                                else if (C23Filtered(pm) && !SignalEngine.IsActionable(kctx))
                                { pman = "ctx FILTRADA [" + pm + "]"; ptxt = kctx != null ? kctx.SummaryText() : ""; }
                                else
                                {
                                    pman = "SENT [" + pm + "]";
                                    auto.PendingSignals.Add(psg);                          // same pipe as E1/E2
                                    c23Pending[psg.Headline] = pm;
                                }
                                if (kctx != null) kctx.Decision = pman;
                                C23Write("Log", "P5v", P5VwapFeed.FormatCsvRow(o.CurrentTime, pm, c, pj, pman, ptxt, GetAccountName(), GetInstrumentName()));
                                // A positive rank is a CALL and any other rank is a PUT.
                                lastP5vTxt = o.CurrentTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ", " + (c.Rank > 0 ? "CALL" : "PUT") + ", " + pman;
                                if (State == State.Realtime) Log("P5V", (c.Rank > 0 ? "CALL" : "PUT") + ", " + pj.Decision + ", " + pman + (pj.Reason.Length > 0 ? ", " + pj.Reason : ""));
                            }
                }
            }
            catch (Exception e) { C23Fail("P5V", e); }
        }

        /// <summary>Context record for one entry, built once per key and direction
        /// (cache cleared beyond 500 entries).</summary>
        private SignalRecord GetOrCreateContext(DateTime te, int dir, string setup, string key, DateTime nowUtc)
        {
            // Returns null when ctx is missing or the mode is OFF, and every caller tests for
            // null.
            if (ctx == null || CtxModo == Auto.ScCtxModo.OFF) return null;
            try
            {
                // The key includes the direction, so "X|1" and "X|-1" are separate records.
                var ck = key + "|" + dir;
                SignalRecord v;
                if (ctxByKey.TryGetValue(ck, out v)) return v;
                v = ctx.BuildRecord(te, dir, setup, key, GetInstrumentName(), CtxModo, nowUtc);
                // Decision is preset to "sent" only in DISPLAY_AND_RECORD; Cand23Bar later
                // overwrites it with its own label.
                v.Decision = CtxModo == Auto.ScCtxModo.DISPLAY_AND_RECORD ? "sent" : "";
                ctxByKey[ck] = v;
                // Past 500 entries the whole cache is dropped, so the next lookup for any key
                // builds and registers a new record.
                if (ctxByKey.Count > 500) ctxByKey.Clear();
                ctxLast = v;
                // Registration under the chart root happens only when a record is newly built.
                global::Indicators.SessionRegistry.Register(ChartRoot(), v);
                return v;
            }
            catch (Exception e) { C23Fail("ctx_decide", e); return null; }
        }
    }
}

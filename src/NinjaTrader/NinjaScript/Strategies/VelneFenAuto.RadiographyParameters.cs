/*
 * Runs two optional per-bar analysis pipelines and holds the properties that configure them. The
 * market-report path records each new bar into a lazily created MarketReporter and, for each
 * routed candidate row, appends a CSV row that combines selected row fields with the reporter's
 * report. The radiography path copies the property values into the shared auto trader, runs an
 * OpeningRangeAnalyzer on every bar, and adds Setup 7+ signals to the trader's pending list. It
 * also writes step and trade logs. Each path turns itself off after its first exception through a
 * dead flag, and RadSetup clears only the radiography one. The remaining helpers describe the
 * current settings to a CSV, the output window and a report builder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using App.Guard;
using App.Protection;
using App.Trading.Zones;
using Licensing;
using Resources;
using Trading3;
using VelneFenLib;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        void MieBar(SignalState ev, SessionContext o)
        {
            // A bar is recorded at most once per EntryDate, so repeated calls for the same bar do
            // nothing.
            if (!mieEnabled || mieDead || ev == null || o == null || ev.EntryDate == mieLastBarTime) return;
            try
            {
                // The reporter is created on the first recorded bar, and MieRoute does nothing
                // until this has happened.
                if (MieEngine == null) MieEngine = new MarketReporter();
                // The timestamp is stored before RecordBar runs, so a bar that makes RecordBar
                // throw is not retried; the throw also disables the path through MieFail.
                mieLastBarTime = ev.EntryDate;
                // Minimum takes the Poc only while the session is active and Maximum takes the Ask
                // only while closing; otherwise they are NaN. BarCount falls back to 0 and Label
                // to a resource string when there is no Context.
                MieEngine.RecordBar(ev.EntryDate, ev.ExitPrice, ev.StopPrice, ev.TargetPrice, ev.EntryPrice, ev.PositionSize,
                    new IndicatorSnapshot {
                        Minimum = o.IsActive ? o.Poc : double.NaN, Maximum = o.IsClosing ? o.Ask : double.NaN,
                        Average = o.Mid, Deviation = o.Last, Median = o.Spread,
                        BarCount = o.Context != null ? o.Context.Direction : 0,
                        Label = o.Context != null ? o.Context.State.ToString() : StringResources.B() });
            }
            catch (Exception ex) { MieFail(ex); }
        }

        void MieRoute(string row)
        {
            if (!mieEnabled || mieDead || MieEngine == null || row == null) return;
            try
            {
                string[] f = row.Split(';');
                // At least 18 fields are needed because index 17 is the highest one read; shorter
                // rows are skipped without an error.
                if (f.Length <= 17) return;
                // Field 6 sets the report side: +1 when it matches the resource string, -1 for any
                // other value.
                int lado = f[6] == StringResources.bD() ? 1 : -1;
                // Each write supplies the header, built from ColumnNames, and one data row. The
                // row holds fields 0, 4, 5, 2, 3, 6, 14, 15 and 17 in that order, followed by
                // BuildReport for the side. Separator characters in field 17 are replaced so the
                // field cannot split into extra columns.
                AutoWrite(StringResources.vm(),
                    StringResources.aWH() + string.Join(StringResources.Bp(), MarketReporter.ColumnNames),
                    string.Join(StringResources.Bp(), new string[] { f[0], f[4], f[5], f[2], f[3], f[6],
                        f[14], f[15], f[17].Replace(StringResources.Bp(), StringResources.BS()) })
                    + StringResources.Bp() + string.Join(StringResources.Bp(), MieEngine.BuildReport(lado)));
            }
            catch (Exception ex) { MieFail(ex); }
        }

        void MieFail(Exception ex)
        {
            // The dead flag is set first so that every later MieBar and MieRoute call returns at
            // once. The Print is wrapped in an empty catch so a logging failure cannot escape this
            // handler.
            mieDead = true;
            try { Print(StringResources.MO() + ex.GetType().Name + StringResources.hE() + ex.Message + StringResources.aGk()); } catch { }
        }

        // ---- Radiografía + gestión parametrizable + Setup 7+ + sizing dinámico (rc.12) ----

        [Display(Name = "Radiografía de mercado", Description =
            "SHADOW (por defecto) = calcula y REGISTRA la radiografía (régimen, mapa HTF/sesiones, " +
            "liquidez, FVG, order flow, puertas y QualityScore) de cada candidato en " +
            "radiography_*.csv sin cambiar NADA. OFF = no calcula. ACTIVE = igual que SHADOW " +
            "(las puertas tienen su propio modo).", Order = 1, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode RadiografiaModo
        { get { return radModo; } set { radModo = value; } }

        /// <summary>
        /// This property and the other gate properties only store their fields. RadSetup maps them
        /// into ScoreSettings: gReg to StructureMode, poiGate to VolumeMode, gStr to MomentumMode,
        /// orderFlowGate to SpreadMode and gNews to TimingMode.
        /// </summary>
        [Display(Name = "Puerta 1 · Régimen", Description =
            "SHADOW = solo registra si el régimen (TREND/RANGE/TRANSITION/NO_TRADE) permite la familia " +
            "del setup. ACTIVE = BLOQUEA la entrada incompatible (BLOCKED_RADIOGRAPHY). Por defecto SHADOW.",
            Order = 2, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode PuertaRegimen
        { get { return gReg; } set { gReg = value; } }

        [Display(Name = "Puerta 2 · Localización (POI / liquidez)", Description =
            "SHADOW / ACTIVE: la señal debe estar en un nivel o POI válido (no en mitad del recorrido). " +
            "Los setups de apertura están exentos. Por defecto SHADOW.", Order = 3, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode PuertaPoi
        { get { return poiGate; } set { poiGate = value; } }

        [Display(Name = "Puerta 3 · Estructura (sweep / displacement / MSS-BOS)",
            Description = "SHADOW / ACTIVE. Por defecto SHADOW.", Order = 4, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode PuertaEstructura
        { get { return gStr; } set { gStr = value; } }

        [Display(Name = "Puerta 4 · Order flow", Description =
            "SHADOW / ACTIVE: bloquea solo si el flujo es CONTRARIO con confianza ≥ 60. " +
            "Sin dato real (histórico, sin ticks) NUNCA bloquea: se registra WouldEnterWithoutOF. " +
            "Por defecto SHADOW.", Order = 5, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode PuertaOrderFlow
        { get { return orderFlowGate; } set { orderFlowGate = value; } }

        [Display(Name = "Noticias · NO_NEW_ENTRY (variante)", Description =
            "SHADOW / ACTIVE: no abrir entradas nuevas dentro de la ventana de una noticia. " +
            "No cierra posiciones abiertas. Por defecto SHADOW (no aprobado para producción).",
            Order = 6, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.RadMode PuertaNoticias
        { get { return gNews; } set { gNews = value; } }

        /// <summary>
        /// RadSetup hands the routing value to the trader as its ToString text in GroupKey.
        /// </summary>
        [Display(Name = "Routing", Description =
            "R0 = selector actual (por defecto, sin cambios) · R1 = quita los candidatos que la " +
            "radiografía no permite y mantiene el orden · R2 = R1 + gana el mayor QualityScore · " +
            "R3 = R2 + reserva A+ para S7/S7+/OS1. Nunca cierra una posición abierta.", Order = 7,
            GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.ScRadRouting RoutingVariante
        { get { return radRouting; } set { radRouting = value; } }

        /// <summary>
        /// RadSetup passes the variant to the trader as its name in TradeMode. For G0, RadSetup
        /// leaves the percentage and activation out of its printed summary.
        /// </summary>
        [Display(Name = "Gestión (G0–G5)", Description =
            "G0 = gestión actual (por defecto) · G1 = BE 1R + lock 0,5R a 1,5R + suelo 50 % MFE desde 2R " +
            "· G2 = igual desde 2,5R · G3 = 35 → 50 → 60 % (2R/3R/4R) · G4 = trailing estructural + suelo G1 " +
            "· G5 = sin TP ciego, suelo 50 % al tocar la liquidez objetivo. Los perfiles fijos (One Shot, LR1) " +
            "no cambian. NO VALIDADO: solo Sim.", Order = 8, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.ScGestionVar GestionVariante
        { get { return gVar; } set { gVar = value; } }

        [Display(Name = "Gestión · % del MFE protegido", Description =
            "35 / 50 / 60 % (G1, G2, G4, G5). Por defecto 50.", Order = 9, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        [Range(35, 60)]
        public int GestionPct
        {
            get { return managementPct; }
            // Out-of-range values are clamped rather than rejected: 70 is stored as 60 and 20 as
            // 35. RadSetup later divides by 100, so 50 becomes 0.5 in TrailMultiplierLow.
            set { managementPct = Math.Max(35, Math.Min(60, value)); }
        }

        [Display(Name = "Gestión · activación (R)", Description =
            "0 = la de la variante (G1 2R · G2 2,5R) · 2 / 2,5 / 3.", Order = 10, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        [Range(0, 3)]
        public double GestionActivacionR
        {
            get { return gFrom; }
            // The value is clamped to 0..3. Zero is kept as 0 here, and RadSetup turns it into NaN
            // for TrailSpeedLimit, meaning the variant's own activation applies.
            set { gFrom = Math.Max(0, Math.Min(3, value)); }
        }

        /// <summary>
        /// When this is on, RadSetup creates a SignalDetector. RadBar then keeps the analyzer
        /// running even with RadiografiaModo Off, so detection can still scan it.
        /// </summary>
        [Display(Name = "Setup 7+ (OB/FVG + confirmación 1M) opera", Description =
            "OB/FVG 5M–15M = contexto · entrada 1M: sweep → reclaim → MSS/BOS → displacement → FVG 1M → " +
            "retest · stop de microestructura. Entra al MISMO selector, riesgo y gestión. " +
            "NO VALIDADO: apagado por defecto.", Order = 11, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public bool Setup7Plus
        { get { return s7Plus; } set { s7Plus = value; } }

        /// <summary>
        /// RadSetup copies this flag into auto.AllowPartialAdd.
        /// </summary>
        [Display(Name = "Sizing dinámico antes de BLOCKED_RISK", Description =
            "Si 1 NQ y 3 MNQ no caben, entra con los MNQ que quepan (2 o 1) con el MISMO stop. " +
            "Nunca mueve el stop. Apagado por defecto.", Order = 12, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public bool SizingDinamico
        { get { return dynSizing; } set { dynSizing = value; } }

        /// <summary>
        /// This flag and the four that follow are copied by RadPortfolio into IncludeNz,
        /// IncludeAry, IncludeCbwPlain, IncludeCbwAlt and IncludeAscItem, in that order.
        /// </summary>
        [Display(Name = "MCE (ENTRAR) usado como entrada", Description =
            "ANÁLISIS TÉCNICO, no es un setup: mejor como confirmación (grupo 03c). Vuelve a poder abrir " +
            "operaciones, validado por price action + radiografía + order flow + riesgo (estados MCE_CONTEXT / " +
            "MCE_CONFIRM / MCE_ENTRY). Apagado por defecto (no está en la cartera validada).", Order = 1,
            GroupName = "03b. Análisis técnico · NO son setups (usarlos como entrada: no validado)")]
        public bool MceProOpera
        { get { return mceOpera; } set { mceOpera = value; } }

        [Display(Name = "Ruptura estructural 3M usada como entrada", Description =
            "ANÁLISIS TÉCNICO, no es un setup: mejor como confirmación «Estructura 3M a favor» (grupo 03c). " +
            "BREAK_ACCEPTED / BREAK_RETEST_ACCEPTED / FAILED_BREAK / RECLAIM / NO_ACCEPTANCE. Apagado por defecto.",
            Order = 2, GroupName = "03b. Análisis técnico · NO son setups (usarlos como entrada: no validado)")]
        public bool Ruptura3MOpera
        { get { return r3mOpera; } set { r3mOpera = value; } }

        [Display(Name = "Opening 5 (clasificación de la apertura) usado como entrada", Description =
            "ANÁLISIS TÉCNICO, no es un setup (el setup de apertura es O5-REBREAK). Dentro del " +
            "OPENING ENGINE (BREAKOUT_REAL / FAILED_BREAKOUT / LIQUIDITY_GRAB / CONTINUATION / TRAP). Apagado por defecto.",
            Order = 3, GroupName = "03b. Análisis técnico · NO son setups (usarlos como entrada: no validado)")]
        public bool Opening5Opera
        { get { return o5Opera; } set { o5Opera = value; } }

        [Display(Name = "One Shot E2 opera", Description =
            "Apagado por defecto.", Order = 16, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public bool OsE2Opera
        { get { return e2Opera; } set { e2Opera = value; } }

        [Display(Name = "One Shot E3A opera", Description =
            "Apagado por defecto.", Order = 17, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public bool OsE3AOpera
        { get { return e3Opera; } set { e3Opera = value; } }

        /// <summary>
        /// When this is off, RadBar clears radView on every bar. When it is on, the view is rebuilt
        /// only in realtime or on the last few historical bars.
        /// </summary>
        [Display(Name = "Radiografía en el gráfico", Description =
            "Mapa HTF / sesiones / liquidez, referencias de borde, FVG filtrados y bloque de radiografía. " +
            "Solo DIBUJO: apagarlo no cambia nada de la operativa. Cada capa se enciende / apaga en " +
            "CONFIGURAR GRÁFICO del Control Center.", Order = 18, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public bool RadiografiaGrafico
        { get { return radGraf; } set { radGraf = value; } }

        [Display(Name = "Modo del gráfico", Description =
            "LIMPIO = niveles HTF principales, POI activo, 2–3 FVG 1M top, referencias fuera de pantalla y régimen. " +
            "DEBUG = todos los niveles candidatos con score y estado, FVG ocultos con su motivo, puertas y ranking de candidatos.",
            Order = 19, GroupName = "20. Radiografía + Order Flow (rc.12)")]
        public VelneFenLib.Market.ScGraficoModo GraficoModo
        { get { return grafModo; } set { grafModo = value; } }

        /// <summary>
        /// Changes the given options in place and returns the same instance. RadSetup ignores the
        /// return value and relies on the change made to its own portfolio field.
        /// </summary>
        SetupAnalysis.ProtectionOptions RadPortfolio(SetupAnalysis.ProtectionOptions p)
        {
            p.IncludeNz = mceOpera;
            p.IncludeAry = r3mOpera;
            p.IncludeCbwPlain = o5Opera;
            p.IncludeCbwAlt = e2Opera;
            p.IncludeAscItem = e3Opera;
            return p;
        }

        void RadSetup(double tick)
        {
            try
            {
                // The portfolio flags have to be set before ApplyOptions, which applies them to
                // the setup book using the tick size.
                RadPortfolio(portfolio);
                SetupAnalysis.ApplyOptions(auto.SetupBook, portfolio, tick);
                auto.InstrumentSpec = new ScoreSettings { TrendMode = radModo, StructureMode = gReg,
                    VolumeMode = poiGate, MomentumMode = gStr, SpreadMode = orderFlowGate, TimingMode = gNews,
                    GroupKey = radRouting.ToString() };
                auto.TradeMode = gVar.ToString();
                auto.TrailMultiplierLow = managementPct / 100.0;
                // An activation of 0 is passed as NaN, so no explicit activation threshold is set.
                auto.TrailSpeedLimit = gFrom > 0 ? gFrom : double.NaN;
                auto.AllowPartialAdd = dynSizing;
                // Clearing radio makes RadBar build a fresh analyzer on the next bar. The Setup 7+
                // detector is rebuilt with the current tick, or removed when the option is off.
                radio = null; Stage7Profile = s7Plus ? new SignalDetector { TickSize = tick } : null;
                // Clearing the dead flag gives the radiography another try after an earlier
                // failure; MarketModel stays null until RadBar succeeds.
                radDead = false;
                auto.MarketModel = null;
                // The activation part of the summary appears only when gFrom > 0, formatted with
                // the invariant culture.
                Print(StringResources.aNu() + auto.InstrumentSpec.Describe() + StringResources.acN() + auto.TradeMode
                    + (gVar == VelneFenLib.Market.ScGestionVar.G0 ? StringResources.B()
                    : StringResources.aM() + managementPct + StringResources.aNv() + (gFrom > 0
                        ? StringResources.aNw() + gFrom.ToString(StringResources.LL(), CultureInfo.InvariantCulture) + StringResources.Ll() : StringResources.B()) + StringResources.aN())
                    + StringResources.aNx() + (s7Plus ? StringResources.aWj() : StringResources.dQ())
                    + StringResources.aNy() + (dynSizing ? StringResources.abs() : StringResources.dQ())
                    + StringResources.aNz() + portfolio.Summarize() + StringResources.Re());
            }
            catch (Exception ex) { RadFail(ex); }
        }

        void RadFail(Exception ex)
        {
            radDead = true;
            // Dropping the analyzer and view and detaching MarketModel stops the trader and chart
            // from reading state left over from the failed bar.
            radio = null; radView = null;
            if (auto != null) auto.MarketModel = null;
            try { Print(StringResources.aNA() + ex.GetType().Name + StringResources.hE() + ex.Message + StringResources.aGk()); } catch { }
        }

        void RadBar(SignalState ev, SessionContext o, double delta, DateTime nowUtc)
        {
            // The path exits, with MarketModel detached, when it is dead, has no trader, or has
            // radiography Off and no Setup 7+ detector.
            if (radDead || auto == null || (radModo == VelneFenLib.Market.RadMode.Off && Stage7Profile == null))
            { if (auto != null) auto.MarketModel = null; return; }
            try
            {
                // The analyzer shares the MarketReporter only while the report path is live;
                // otherwise it is given null. Its minimum zone width is one tick.
                if (radio == null) radio = new OpeningRangeAnalyzer(
                    mieEnabled && !mieDead && MieEngine != null ? MieEngine : null) { MinZoneWidth = TickSize };
                bool newsGate = false; EconomicEvent zn; DateTime when;
                // The news flag is true only when a filter exists and FindActiveWindow returns a
                // nonzero value for the current UTC time.
                if (auto.NewsFilter != null) newsGate = auto.NewsFilter.FindActiveWindow(nowUtc, out zn, out when) != 0;
                // Delta is passed only in realtime, and historical bars get NaN instead. Unlike
                // MieBar, this snapshot fills only Minimum, Maximum and Median.
                radio.Process(ev.EntryDate, ev.ExitPrice, ev.StopPrice, ev.TargetPrice, ev.EntryPrice, ev.PositionSize,
                    new IndicatorSnapshot {
                        Minimum = o.IsActive ? o.Poc : double.NaN, Maximum = o.IsClosing ? o.Ask : double.NaN,
                        Median = o.Spread },
                    State == NinjaTrader.NinjaScript.State.Realtime ? delta : double.NaN, newsGate);
                // With radiography Off but Setup 7+ on, the analyzer still runs, but it is not
                // exposed to the trader.
                auto.MarketModel = radModo == VelneFenLib.Market.RadMode.Off ? null : radio;   // el registrador escribe radiography_*.csv
                auto.FlagBoost = newsGate;
                // Every Setup 7+ signal found on this bar is converted and queued in
                // PendingSignals. The log entry showing direction, price and level is written only
                // in realtime.
                if (Stage7Profile != null) foreach (TradeSignal r in Stage7Profile.ScanForSignals(radio))
                {
                    auto.PendingSignals.Add(AutoTrader.FromTradeSignal(r));
                    if (State == NinjaTrader.NinjaScript.State.Realtime)
                        Log(StringResources.aPG(), r.Summary + StringResources.a() + (r.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + r.Price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aWm() + r.Level.ToString(StringResources.Bq(), CultureInfo.InvariantCulture));
                }
                // During history the view is rebuilt only near the end of the secondary series.
                // For example, with a Count of 1000 it is rebuilt from bar 997 onward. The Length
                // check guards against the second series being absent.
                if (radGraf && (State == NinjaTrader.NinjaScript.State.Realtime
                    || (CurrentBars.Length > 1 && CurrentBars[1] >= BarsArray[1].Count - 3)))
                    radView = RadView.Build(radio, grafModo, LocalOfEt, auto, Stage7Profile);
                else if (!radGraf) radView = null;
            }
            catch (Exception ex) { RadFail(ex); }
        }

        void RadFlush(bool virt)
        {
            if (auto == null) return;
            // In virtual mode nothing is written, and write errors are swallowed.
            try { if (!virt) foreach (string f in auto.StepLog) AutoWrite(StringResources.aWN(), AutoTrader.RadHeader, f); } catch { }
            // The step log is cleared in every case, including virtual mode or a failed write, so
            // lines never carry over to the next flush.
            auto.StepLog.Clear();
        }

        void RadTradeClosed(TradePosition t, double finalR)
        {
            // A nonpositive risk per unit is rejected because every R value below divides by it.
            if (t == null || auto == null || t.RiskPerUnit <= 0) return;
            try
            {
                CultureInfo k = CultureInfo.InvariantCulture;
                // PX is the maximum favorable excursion in R. For example, MaxFavorable 40 with
                // RiskPerUnit 20 gives 2.0.
                double PX = t.MaxFavorable / t.RiskPerUnit;
                // The row has these columns: fill tag, opening tag, trade state, MFE R, MAE R,
                // final R, stop, giveback (PX − finalR) and capture ratio (finalR/PX). With PX 2
                // and finalR 1, giveback is 1 and capture is 0.5. A NaN input replaces the
                // dependent columns with the placeholder, and so does a PX of 0 or less for the
                // ratio. The last column is the newest journal entry, or PhaseText when the
                // journal is empty.
                AutoWrite(StringResources.aWn(), StringResources.aWO(),
                    string.Join(StringResources.Bp(), new string[] { t.FirstFillTag, t.OpeningTag, auto.GetTradeState(t.DefaultNote),
                        PX.ToString(StringResources.Bq(), k), (t.MaxAdverse / t.RiskPerUnit).ToString(StringResources.Bq(), k),
                        double.IsNaN(finalR) ? StringResources.B() : finalR.ToString(StringResources.Bq(), k),
                        double.IsNaN(auto.GetTradeStop(t.DefaultNote)) ? StringResources.B() : auto.GetTradeStop(t.DefaultNote).ToString(StringResources.Bq(), k),
                        double.IsNaN(finalR) ? StringResources.B() : (PX - finalR).ToString(StringResources.Bq(), k),
                        PX > 0 && !double.IsNaN(finalR) ? (finalR / PX).ToString(StringResources.Bq(), k) : StringResources.B(),
                        (t.Journal.Count > 0 ? t.Journal[t.Journal.Count - 1] : t.PhaseText).Replace(StringResources.Bp(), StringResources.BS()) }));
            }
            catch { }
        }

        /// <summary>Catálogo de parámetros en uso: valor actual, por defecto y si se ha
        /// modificado, en un CSV y en el log.</summary>
        void RadParamLog()
        {
            if (auto == null) return;
            try
            {
                CultureInfo k = CultureInfo.InvariantCulture;
                List<string[]> rows = new List<string[]>();
                // Each row holds the parameter, value, default, a changed or unchanged marker and
                // a note. The marker uses ordinal string equality, so the value must be formatted
                // exactly like its default string to count as unchanged.
                Action<string, string, string, string> add = (par, val, def, rt) =>
                    rows.Add(new string[] { par, val, def, val == def ? StringResources.CbI() : StringResources.BcI(), rt ?? StringResources.B() });
                bool sim = IsSimAccount(); double pv = PointValue();
                // The note appears only outside regular hours when the off-hours percentage is
                // below 100. It shows the reduced risk, for example 500 at 50 % gives 250.
                add(StringResources.aNE(), RiesgoUsd.ToString(StringResources.BR(), k), StringResources.aNF(),
                    !MarketSchedule.IsRegularHours(NowEt()) && RiesgoFueraNYPct < 100
                        ? StringResources.aNG() + (RiesgoUsd * RiesgoFueraNYPct / 100.0).ToString(StringResources.BR(), k) + StringResources.aNH()
                            + RiesgoFueraNYPct + StringResources.aNI() : StringResources.B());
                add(StringResources.aNJ(), PerdidaMaxDia.ToString(StringResources.BR(), k), StringResources.aNK(), null);
                add(StringResources.aNL(), MaxOperacionesDia.ToString(k), StringResources.aNM(), null);
                add(StringResources.aNN(), MaxPerdidasSeguidas.ToString(k), StringResources.aNO(), null);
                add(StringResources.aNP(), MaxContratos.ToString(k), StringResources.aNO(), null);
                // The note shows the trader's effective mode whenever it differs from the
                // configured ContratosModo.
                add(StringResources.aNQ(), ContratosModo.ToString(), MpContratosModo.NqOMnq.ToString(),
                    auto.ContractsMode != ContratosModo ? StringResources.aNR() + auto.ContractsMode + StringResources.aNS() : StringResources.B());
                add(StringResources.aNT(), auto.AllowScaling
                    ? StringResources.aNU() + auto.MaxContractsNq + StringResources.Bs() + auto.LongLabel + StringResources.aN() : StringResources.bI(), StringResources.aNV(), null);
                add(StringResources.aNW(), SimMinimo1Contrato ? StringResources.abs() : StringResources.dQ(),
                    StringResources.abs(), auto.AllowMinimumSize ? StringResources.aNX() : sim ? StringResources.B() : StringResources.aNY());
                add(StringResources.aNZ(), dynSizing ? StringResources.abs() : StringResources.dQ(), StringResources.dQ(), null);
                add(StringResources.aOa(), gVar.ToString(), StringResources.apM(), null);
                add(StringResources.aOb(), radRouting.ToString(), StringResources.awA(), null);
                add(StringResources.aOc(), radModo.ToString(), StringResources.awB(), null);
                add(StringResources.aOd(), gReg + StringResources.bi() + poiGate + StringResources.bi() + gStr + StringResources.bi() + orderFlowGate + StringResources.bi() + gNews,
                    StringResources.awC(), null);
                // The note depends on whether the account is Sim and, if it is not, on
                // PermitirCuentaReal.
                add(StringResources.aOe(), Account != null ? Account.Name : StringResources.Ce(), StringResources.B(),
                    sim ? StringResources.aCl() : StringResources.aOf() + (PermitirCuentaReal ? StringResources.aOg() : StringResources.awd()));
                add(StringResources.aOh(), auto.AutoOn ? StringResources.aDe() : StringResources.acG(), StringResources.acG(), StringResources.aOi());
                add(StringResources.aOj(), string.IsNullOrEmpty(auto.ManualBlockReason) ? StringResources.aID() : auto.ManualBlockReason,
                    StringResources.aID(), StringResources.aOk());
                add(StringResources.aOl(), pv.ToString(StringResources.Eo(), k), StringResources.aOm(), null);
                string NH = NowEt().ToString(StringResources.uk(), k);
                // Each row is prefixed with the same Eastern-time stamp. Separators are replaced
                // in every field so the columns stay aligned.
                foreach (string[] r in rows) AutoWrite(StringResources.aOn(), StringResources.aOo(),
                    NH + StringResources.Bp() + string.Join(StringResources.Bp(), r.Select(z => (z ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS())).ToArray()));
                // The printed summary adds the default only for rows marked as changed, and adds
                // the note only when it has text.
                Print(StringResources.aOp() + string.Join(StringResources.a(), rows.Select(r => r[0] + StringResources.azk() + r[1]
                    + (r[3] == StringResources.BcI() ? StringResources.Bci() + r[2] + StringResources.bV() + r[1] + StringResources.aps() : StringResources.B())
                    + (r[4].Length > 0 ? StringResources.aM() + r[4] + StringResources.aN() : StringResources.B())).ToArray()));
            }
            catch { }
        }

        void RadCcRows(ScanReportBuilder b)
        {
            try
            {
                b.AddSection(StringResources.awJ());
                // The configuration line gets level 0 when radiography is Off and 2 otherwise.
                b.AddLine(StringResources.awj(),
                    auto != null ? auto.InstrumentSpec.Describe() + StringResources.aWi() + auto.TradeMode + StringResources.aWK()
                        + (s7Plus ? StringResources.aTp() : StringResources.dQ())
                        + StringResources.awK() + (dynSizing ? StringResources.awL() : StringResources.awk())
                        : StringResources.It(), radModo == VelneFenLib.Market.RadMode.Off ? 0 : 2);
                // radView is read once into a local so that every following line comes from the
                // same view, even if RadBar replaces the field.
                RadView v = radView;
                // A failed radiography shows one line at level 3, and no view details are listed.
                if (radDead) { b.AddLine(StringResources.Uj(), StringResources.awl(), 3); return; }
                if (v == null) { b.AddLine(StringResources.Uj(), radModo == VelneFenLib.Market.RadMode.Off ? StringResources.acG() : StringResources.awM(), 0); return; }
                for (int i = 0; i < v.Block.Count; i++)
                {
                    string s = v.Block[i]; int sp = s.IndexOf(' ');
                    // Each block line is split at its first space into label and text; a line with
                    // no space, or one starting with a space, gets the TX label and keeps its full
                    // text. Only the first line is given a regime-based level (1, 3, 2 or 0).
                    b.AddLine(sp > 0 ? s.Substring(0, sp) : StringResources.TX(), sp > 0 ? s.Substring(sp + 1) : s,
                        i == 0 ? v.Regime == StringResources.awm() ? 1 : v.Regime == StringResources.awN() ? 3 : v.Regime == StringResources.awn() ? 2 : 0 : 0);
                }
                // At most six level lines are listed, skipping tags with the excluded prefix. The
                // first two characters of each text are dropped.
                foreach (RadView.LevelLine ln in v.Lines.Where(z => !z.Tag.StartsWith(StringResources.awP(), StringComparison.Ordinal)).Take(6))
                    b.AddLine(ln.Side > 0 ? StringResources.awo() : StringResources.awO(), ln.Text.Substring(2), 0);
            }
            catch { }
        }
    }
}

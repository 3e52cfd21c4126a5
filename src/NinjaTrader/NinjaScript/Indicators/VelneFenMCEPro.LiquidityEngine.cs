/*
 * Declares the account-limit and per-setup context settings, and runs a liquidity and context
 * engine that reads a second futures contract (called ES in the code) beside the chart's own
 * series. Mce2Configure picks the ES contract and, if needed, adds its 1-minute series while
 * recording esBarIndex and m2EsName. Mce2Setup then builds the engine and connects it to the
 * gate's callbacks. Tick, depth and per-bar handlers feed the engine, and Mce2Prepare copies exec,
 * depth and zone snapshots under m2Lock for drawing. Mce2CheckBeforeSend lets outside code ask
 * DecisionEngine for a verdict, and every caught failure goes through Mce2Fail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib.Auto;
using Indicators;
using Licensing;
using Resources;
using Trading2;

// TalsaTec · MCE
// NO INTRODUCE entradas ni salidas ni órdenes.
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        // ---------- Límites de la cuenta ----------
        [Display(Name = "Fuente de los límites (MCE)", Description = "SUITE = los valores de este grupo · GUARDIAN = las reglas de TalsaTec Guardian para esta cuenta (Control Center → GUARDIÁN).", Order = 0, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public VelneFenLib.Auto.ScRpcFuente RpcFuenteMce { get; set; }

        /// <summary>
        /// The Range attributes on this group limit the values the properties grid accepts: 0
        /// through 100,000,000 dollars for money fields, and separate caps for the contract counts
        /// and the safety margin.
        /// </summary>
        [Display(Name = "Capital de la cuenta ($) (MCE)", Description = "Saldo de la cuenta; NO es lo que se puede perder.", Order = 2, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 100000000)]
        public double RpcCapitalMce { get; set; }

        [Display(Name = "Pérdida máxima total de la cuenta ($) (MCE)", Order = 3, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 100000000)]
        public double RpcDdMaxMce { get; set; }

        [Display(Name = "Pérdida máxima total: cómo se mide (MCE)", Order = 4, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public VelneFenLib.Auto.ScRpcDdModo RpcDdModoMce { get; set; }

        [Display(Name = "Pérdida máxima total: cálculo del máximo (MCE)", Order = 5, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public VelneFenLib.Auto.ScRpcDdCalculo RpcDdCalculoMce { get; set; }

        [Display(Name = "Pérdida máxima diaria ($) (MCE)", Order = 6, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 100000000)]
        public double RpcPerdidaSesionMce { get; set; }

        [Range(0, 100000000)]
        [Display(Name = "Riesgo máximo por operación ($) (MCE)", Order = 7, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public double RpcRiesgoOperacionMce { get; set; }

        [Display(Name = "Riesgo conjunto máximo ($) (MCE)", Order = 8, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 100000000)]
        public double RpcRiesgoConjuntoMce { get; set; }

        [Display(Name = "Máximo de contratos NQ (cuenta) (MCE)", Order = 9, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 1000)]
        public int RpcMaxNqMce { get; set; }

        [Display(Name = "Máximo de contratos MNQ (cuenta) (MCE)", Order = 10, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        [Range(0, 10000)]
        public int RpcMaxMnqMce { get; set; }

        [Range(0, 100000)]
        [Display(Name = "Margen de seguridad ($) (MCE)", Order = 11, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public double RpcMargenMce { get; set; }

        [Display(Name = "Pérdida diaria: reinicio al día siguiente (MCE)", Order = 12, GroupName = "06c. Límites de la cuenta (MCE · compartidos con el Auto)")]
        public bool RpcReinicioSesionMce { get; set; }

        // ---------- Contexto por setup ----------
        [Range(0, 10)]
        [Display(Name = "Esperar confirmación (velas máx.) (MCE)", Description = "Igual que en el Auto: ESPERAR sigue la señal hasta que la capa pase a ENTRAR y una vela cierre más allá de la vela señal; si no, la marca descartada. 0 = sin espera.", Order = 1, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public int CtxEsperaVelasMce { get; set; }

        /// <summary>
        /// For a setup id that has an entry in the parsed matrix, Mce2RuleOf takes that entry's
        /// mode when CtxPlantillaMce is MATRIZ_V12. Otherwise it uses SignalEngine2.ToPolicy
        /// applied to Mce23CapaOf for that id.
        /// </summary>
        [Display(Name = "OS1 — One Shot E1 (1.ª vela) (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 10, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_OS1 { get; set; }

        [Display(Name = "P1 — Sweep del opening range (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 11, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P1 { get; set; }

        [Display(Name = "P2 — ORB + retest (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 12, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P2 { get; set; }

        [Display(Name = "P3 — Sweep de Londres (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 13, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P3 { get; set; }

        [Display(Name = "P4 — Opening drive + pullback (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 14, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P4 { get; set; }

        [Display(Name = "P5 — VWAP pullback (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 15, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P5 { get; set; }

        [Display(Name = "P6 — Rango intradía + breakout (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 16, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P6 { get; set; }

        [Display(Name = "P7 — Rango Asia + ruptura Europa (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 17, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P7 { get; set; }

        [Display(Name = "P8 — Sweep + MSS + VWAP (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 18, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_P8 { get; set; }

        [Display(Name = "S1 — Liquidity sweep + Fibonacci (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 19, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S1 { get; set; }

        [Display(Name = "S2 — Apertura 09:30 + acumulación (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 20, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S2 { get; set; }

        [Display(Name = "S3 — NQ Asia 19:00 (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 21, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S3 { get; set; }

        [Display(Name = "S4 — Apertura NY 15M + cierre fuerte (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 22, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S4 { get; set; }

        [Display(Name = "S5 — NY movimiento fuerte + zona (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 23, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S5 { get; set; }

        [Display(Name = "S6 — Rango de Asia + lado contrario (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 24, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S6 { get; set; }

        [Display(Name = "S7 — Order block + retest (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 25, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_S7 { get; set; }

        [Display(Name = "OSV E1 (vídeo) (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 26, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_OSV_E1 { get; set; }

        [Display(Name = "OSV E2 (vídeo) (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 27, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_OSV_E2 { get; set; }

        [Display(Name = "Decisión ENTRAR del MCE (MCE)", Description = "REGISTRO (por defecto) = solo la lectura del contexto · ES / CVD (solo si el precio acompaña) / ES_CVD = el MCE muestra ENTRAR / ESPERAR / DESCARTAR para este setup. Solo lectura: el MCE no emite órdenes.", Order = 28, GroupName = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)")]
        public VelneFenLib.Auto.ScCtxCapa CtxMce_MOTOR { get; set; }

        // ---------- Motor v2 ----------
        public DataFeedMonitor Mce2Engine
        {
            // Stays null until Mce2Setup has run with a non-null context, so callers must handle a
            // missing engine.
            get { return liquidityEngine; }
        }

        public SessionRow Mce2Last
        {
            // Returns null both when no engine exists and when the engine has not yet produced a
            // snapshot.
            get
            {
                if (liquidityEngine == null)
                    return null;
                return liquidityEngine.LastSnapshot;
            }
        }

        /// <summary>
        /// Every failure is counted and its message is kept in m2Err, but only the first three are
        /// printed. A handler that throws on every tick therefore cannot flood the output window:
        /// on the fifth failure m2Errors becomes 5 and m2Err is updated, but nothing is printed.
        /// </summary>
        private void Mce2Fail(string w, Exception ex)
        {
            m2Errors++;
            m2Err = string.Concat(w, StringResources.LP(), ex.Message);
            if (m2Errors <= 3)
                Print(string.Concat(StringResources.bkG(), w, StringResources.iv(), ex.Message, StringResources.bkg()));
        }

        /// <summary>
        /// Sets the defaults for the context template, the matrix text, the depth reading flag, the
        /// ES contract setting and the map-drawing switches and width.
        /// </summary>
        private void Mce2Defaults()
        {
            CtxPlantillaMce = VelneFenLib.Auto.ScCtx2Plantilla.ACTUAL;
            CtxMatrizMce = StringResources.BBK();
            // Mce2Setup later passes this 0.25 into ContextGate.TickSize, so changing the default
            // changes that option of the engine.
            Ctx2UmbralR5Mce = 0.25;
            Ctx2LeerProfundidadMce = true;
            Ctx2ContratoESMce = StringResources.B();
            ShowExecutedZones = true;
            ShowRestingLiquidity = true;
            ShowLiquidityRefs = true;
            ShowReasons = true;
            MapaAnchoPct = 12;
        }

        /// <summary>
        /// An explicit contract setting wins after trimming. Otherwise a name is built from the
        /// chart instrument's expiry, formatted with the invariant culture so the result does not
        /// depend on the machine's locale. A missing instrument or any exception falls back to a
        /// fixed name.
        /// </summary>
        private string Mce2EsContract()
        {
            if (!string.IsNullOrWhiteSpace(Ctx2ContratoESMce))
                return Ctx2ContratoESMce.Trim();
            try
            {
                // An Expiry equal to DateTime.MinValue means the instrument carries no expiry, so
                // no dated name can be built from it.
                if (Instrument == null || Instrument.Expiry == DateTime.MinValue)
                    return StringResources.Cf();
                return StringResources.BBA() + Instrument.Expiry.ToString(StringResources.aUs(), CultureInfo.InvariantCulture);
            }
            catch
            {
                return StringResources.Cf();
            }
        }

        /// <summary>
        /// bip is the caller's running count of BarsInProgress indexes. It grows only when this
        /// method really adds a series, so indexes the caller assigns afterwards stay aligned.
        /// Because AddDataSeries is used, this must run while NinjaTrader allows series to be
        /// added, which is during configuration.
        /// </summary>
        private void Mce2Configure(ref int bip)
        {
            try
            {
                // With context mode OFF no series is added and esBarIndex is not touched here, so
                // Mce2EsAt later reports the ES series as unavailable.
                if (CtxModoMce == VelneFenLib.Auto.ScCtxModo.OFF)
                    return;
                string contract = Mce2EsContract();
                // The name is stored before any check so that failure messages and the engine's
                // status text can show which contract was meant.
                m2EsName = contract;
                for (int i = 2; i < bipToMarket.Length && i < bip; i++)
                {
                    if (bipToMarket[i] == 1
                        && string.Equals((seriesName[1] ?? StringResources.B()).Trim(), contract, StringComparison.OrdinalIgnoreCase))
                    {
                        esBarIndex = i;
                        return;
                    }
                }
                bool exists;
                try
                {
                    // Any exception from the instrument lookup is treated the same as an unknown
                    // contract.
                    exists = NinjaTrader.Cbi.Instrument.GetInstrument(contract, false) != null;
                }
                catch
                {
                    exists = false;
                }
                // For an unknown contract a suffix is added to m2EsName for display, no series is
                // added and bip is left unchanged, so the engine runs without ES bars.
                if (!exists)
                {
                    m2EsName = contract + StringResources.BBi();
                    return;
                }
                AddDataSeries(contract, BarsPeriodType.Minute, 1);
                // Post-increment: if bip is 3 on entry, esBarIndex becomes 3 and the caller
                // continues with 4 for its next series.
                esBarIndex = bip++;
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.BBJ(), ex);
            }
        }

        /// <summary>
        /// Needs Mce2Configure to have run first, because m2EsName feeds SourceRegion and the
        /// status text. Options are assigned and applied before Tick and the source fields are set.
        /// Names are used as they stand: Ctx2UmbralR5Mce goes to TickSize and CtxUmbralDn5PctMce to
        /// MaxSpread.
        /// </summary>
        private void Mce2Setup(double tick)
        {
            try
            {
                // Without a context no engine is created. Every tick, depth and bar handler below
                // then returns early on its null check.
                if (context == null)
                    return;
                liquidityEngine = new DataFeedMonitor(context);
                liquidityEngine.Options = new ContextGate { TickSize = Ctx2UmbralR5Mce, MaxSpread = CtxUmbralDn5PctMce };
                liquidityEngine.ApplyOptions();
                liquidityEngine.Tick = tick;
                liquidityEngine.SourceName = StringResources.UR();
                // The engine's enabled flag follows the depth-reading setting; OnMarketDepth also
                // checks that setting before forwarding anything.
                liquidityEngine.IsEnabled = Ctx2LeerProfundidadMce;
                liquidityEngine.SourceCode = Instrument != null ? Instrument.FullName : StringResources.Ce();
                liquidityEngine.SourceRegion = m2EsName;
                liquidityEngine.InstanceId = StringResources.bkH();
                liquidityEngine.PrimarySample.StatusText = m2EsName + StringResources.aZt();
                // The matrix text is parsed only here, with any parse error kept in m2MatrixErr.
                // Later edits to CtxMatrizMce therefore take effect only when Mce2Setup runs
                // again.
                m2Matrix = PolicyPresets.ParsePolicies(CtxMatrizMce, out m2MatrixErr);
                if (gate != null)
                {
                    // Results are cached only in realtime and only when an instrument is known.
                    // Waiting records are stored with their wait-candle text; all others are
                    // stored with the rule's description. Exceptions are swallowed so that a
                    // caching failure never propagates into the gate.
                    gate.ResultCallback = record =>
                    {
                        try
                        {
                            if (State == State.Realtime && Instrument != null)
                            {
                                ResultCache.Store(Instrument.MasterInstrument.Name, StringResources.NZ(), record,
                                    record.Waiting
                                        ? StringResources.BBR() + record.WaitCandle + StringResources.blR()
                                        : Mce2RuleOf(record.SetupId).Describe());
                            }
                        }
                        catch
                        {
                        }
                    };
                    // The gate resolves each setup's rule through the same Mce2RuleOf that
                    // Mce2CheckBeforeSend uses, so both paths judge a setup by the same policy.
                    gate.RuleProvider = Mce2RuleOf;
                    // Reuses the engine's last snapshot when its CutoffNy equals the requested
                    // time. Otherwise a report is built for that time, and null is returned when
                    // no engine exists.
                    gate.ContextProvider = te =>
                    {
                        if (liquidityEngine == null)
                            return null;
                        return liquidityEngine.LastSnapshot != null && liquidityEngine.LastSnapshot.CutoffNy == te
                            ? liquidityEngine.LastSnapshot
                            : liquidityEngine.BuildReport(te, DateTime.UtcNow);
                    };
                }
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.azB(), ex);
            }
        }

        /// <summary>
        /// Returns null when the template is not MATRIZ_V12, the matrix is missing, the id is empty
        /// or the id is not in the matrix, so callers can fall back to another source. A matched
        /// policy mode is mapped to the layer of the same name, for example EXIGIR_ES_FLUJO_NQ to
        /// EXIGIR_ES_FLUJO_NQ. Any mode outside the three listed maps to SIN_ES.
        /// </summary>
        private VelneFenLib.Auto.ScCtxCapa? Mce2MatrixCapa(string id)
        {
            if (CtxPlantillaMce != VelneFenLib.Auto.ScCtx2Plantilla.MATRIZ_V12 || m2Matrix == null || string.IsNullOrEmpty(id))
                return null;
            EntryPolicy rule;
            if (!m2Matrix.TryGetValue(id, out rule))
                return null;
            return rule.Mode == VelneFenLib.Auto.ScCtx2Pol.EXIGIR_ES ? VelneFenLib.Auto.ScCtxCapa.EXIGIR_ES
                : rule.Mode == VelneFenLib.Auto.ScCtx2Pol.EXIGIR_ES_FLUJO_NQ ? VelneFenLib.Auto.ScCtxCapa.EXIGIR_ES_FLUJO_NQ
                : rule.Mode == VelneFenLib.Auto.ScCtx2Pol.EXIGIR_ES_AMBOS_FLUJOS ? VelneFenLib.Auto.ScCtxCapa.EXIGIR_ES_AMBOS_FLUJOS
                : VelneFenLib.Auto.ScCtxCapa.SIN_ES;
        }

        /// <summary>
        /// Builds a new EntryPolicy on every call, named with the requested id. A null id is
        /// replaced by a fixed key before the matrix lookup. When the matrix does not apply, only
        /// Name and Mode are set, and every other field keeps its default.
        /// </summary>
        private EntryPolicy Mce2RuleOf(string id)
        {
            EntryPolicy matrixRule;
            if (CtxPlantillaMce == VelneFenLib.Auto.ScCtx2Plantilla.MATRIZ_V12 && m2Matrix != null
                && m2Matrix.TryGetValue(id ?? StringResources.B(), out matrixRule))
            {
                // Fields are copied one by one so that callers that change the returned policy do
                // not change the matrix entry. Any field added to EntryPolicy must also be copied
                // here, or its matrix value is lost for matrix-driven setups.
                EntryPolicy copy = new EntryPolicy();
                copy.Name = id;
                copy.Mode = matrixRule.Mode;
                copy.RearmCount = matrixRule.RearmCount;
                copy.RearmMode = matrixRule.RearmMode;
                copy.RequireZoneContact = matrixRule.RequireZoneContact;
                copy.RequireDepth = matrixRule.RequireDepth;
                copy.MinRatio = matrixRule.MinRatio;
                return copy;
            }
            EntryPolicy rule = new EntryPolicy();
            rule.Name = id;
            rule.Mode = SignalEngine2.ToPolicy(Mce23CapaOf(id));
            return rule;
        }

        /// <summary>
        /// Public entry point to the same rule resolution used by the gate and by
        /// Mce2CheckBeforeSend.
        /// </summary>
        public EntryPolicy Mce2RuleFor(string id)
        {
            return Mce2RuleOf(id);
        }

        /// <summary>
        /// Only Last (trade) events reach the engine as carrier data; bid and ask updates from the
        /// ES feed are ignored. The local receipt time is passed in UTC alongside the event's own
        /// timestamp.
        /// </summary>
        private void Mce2EsTick(MarketDataEventArgs e)
        {
            if (liquidityEngine == null || e.MarketDataType != MarketDataType.Last)
                return;
            try
            {
                liquidityEngine.OnCarrierReceived(e.Time, e.Price, e.Volume, e.Bid, e.Ask, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.BBT(), ex);
            }
        }

        /// <summary>
        /// Every market-data type from the chart instrument is forwarded, with no Last-only filter.
        /// In realtime the follow-up Mce2Prepare is not forced, so its 500 ms throttle limits how
        /// often snapshots are taken.
        /// </summary>
        private void Mce2NqTick(MarketDataEventArgs e)
        {
            if (liquidityEngine == null)
                return;
            try
            {
                liquidityEngine.OnTickReceived(e.Time, e.Price, e.Volume, e.Bid, e.Ask, DateTime.UtcNow);
                if (State == State.Realtime)
                    Mce2Prepare(false);
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.BBt(), ex);
            }
        }

        /// <summary>
        /// Only depth events for the primary series (BarsInProgress 0) are recorded, and only when
        /// depth reading is on. Bid maps to side 1, Ask to -1 and any other type to 0. Any
        /// operation other than Add or Update is recorded as Remove, and exceptions are swallowed
        /// so that one bad depth event does not interrupt the stream.
        /// </summary>
        protected override void OnMarketDepth(MarketDepthEventArgs e)
        {
            if (liquidityEngine == null || !Ctx2LeerProfundidadMce || BarsInProgress != 0 || e == null)
                return;
            try
            {
                int side = e.MarketDataType == MarketDataType.Bid ? 1 : e.MarketDataType == MarketDataType.Ask ? -1 : 0;
                VelneFenLib.Auto.ScDepthOp op = e.Operation == Operation.Add ? VelneFenLib.Auto.ScDepthOp.Add
                    : e.Operation == Operation.Update ? VelneFenLib.Auto.ScDepthOp.Update
                    : VelneFenLib.Auto.ScDepthOp.Remove;
                liquidityEngine.RecordDepth(side, op, e.Position, e.Price, e.Volume, e.Time);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the ES bar whose timestamp equals tl exactly and returns its OHLCV. On failure
        /// every output is NaN and why holds the reason. Only a window of three bars on each side
        /// of the ES series' current bar is searched, which keeps the lookup cheap on every NQ bar.
        /// </summary>
        private bool Mce2EsAt(DateTime tl, out double o, out double h, out double l, out double c, out double v, out string why)
        {
            o = h = l = c = v = double.NaN;
            why = StringResources.B();
            // Covers the cases where the ES series was never added or its index is out of range.
            if (esBarIndex < 0 || BarsArray == null || esBarIndex >= BarsArray.Length)
            {
                why = StringResources.BBu() + m2EsName + StringResources.aN();
                return false;
            }
            NinjaTrader.Data.Bars bars = BarsArray[esBarIndex];
            int count = bars.Count;
            if (count <= 0)
            {
                why = StringResources.BBV();
                return false;
            }
            // CurrentBars can be -1 before the series has a bar, so it is clamped to 0. With
            // current 100 and count 102, last is min(101, 103) = 101 and first is 97.
            int current = Math.Max(0, CurrentBars[esBarIndex]);
            int last = Math.Min(count - 1, current + 3);
            int first = Math.Max(0, current - 3);
            // Scans from newest to oldest. Bar times ascend, so the first bar older than tl ends
            // the search early.
            for (int i = last; i >= first; i--)
            {
                DateTime time = bars.GetTime(i);
                if (time == tl)
                {
                    o = bars.GetOpen(i);
                    h = bars.GetHigh(i);
                    l = bars.GetLow(i);
                    c = bars.GetClose(i);
                    v = Convert.ToDouble(bars.GetVolume(i));
                    return true;
                }
                if (time < tl)
                    break;
            }
            // Reached when no bar in the window has exactly the time tl; the reason includes tl
            // for diagnosis.
            why = StringResources.BBv() + tl.ToString(StringResources.IF(), CultureInfo.InvariantCulture);
            return false;
        }

        /// <summary>
        /// Runs once per NQ bar with its times and the four values from the slope window. Whether
        /// or not the ES bar is found, StartCycle receives the found flag, the NaN values and the
        /// reason. The engine therefore always starts a cycle and can tell a missing ES bar apart
        /// from real data.
        /// </summary>
        private void Mce2OnNq(DateTime te, DateTime tl, SlopeWindow tz)
        {
            if (liquidityEngine == null)
                return;
            try
            {
                liquidityEngine.IsLive = State == State.Realtime;
                double o, h, l, c, v;
                string why;
                bool found = Mce2EsAt(tl, out o, out h, out l, out c, out v, out why);
                liquidityEngine.StartCycle(te, tl, found, o, h, l, c, v, why);
                liquidityEngine.ProcessSnapshot(te, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary);
                liquidityEngine.BuildReport(te, DateTime.UtcNow);
                // Snapshots for drawing are forced in realtime, and in history only once series 1
                // is within its last three loaded bars. With 500 loaded bars that means from bar
                // 497 on, so earlier historical bars skip the copying work.
                if (State == State.Realtime
                    || (CurrentBars != null && CurrentBars.Length > 1 && CurrentBars[1] >= BarsArray[1].Count - 3))
                    Mce2Prepare(true);
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.aXS(), ex);
            }
        }

        /// <summary>
        /// Copies the current exec profile, the resting depth and the engine's zone list for
        /// rendering. Without force it does nothing if under 500 ms have passed since the last run,
        /// and m2PrepUtc is only updated when the copy actually happens.
        /// </summary>
        private void Mce2Prepare(bool force)
        {
            if (liquidityEngine == null)
                return;
            DateTime now = DateTime.UtcNow;
            if (!force && (now - m2PrepUtc).TotalMilliseconds < 500d)
                return;
            m2PrepUtc = now;
            // Uses the time of the last recorded tick when there is one, otherwise the local
            // clock.
            DateTime at = liquidityEngine.TickGauge.LastTime != DateTime.MinValue ? liquidityEngine.TickGauge.LastTime : DateTime.Now;
            ProfileSnapshot exec = liquidityEngine.TickGauge.Snapshot(at);
            List<DepthEvent> depth = liquidityEngine.ProfileState.Snapshot(DateTime.Now, liquidityEngine.Options.PriceLevel, liquidityEngine.Options.StaleLimit);
            // The zones are copied into a new list so the renderer never holds the engine's own
            // list.
            List<ZoneSignal> zones = liquidityEngine.LastSnapshot != null
                ? new List<ZoneSignal>(liquidityEngine.LastSnapshot.Levels)
                : new List<ZoneSignal>();
            // All three references are swapped under m2Lock together, so a reader that takes the
            // same lock sees a matching set.
            lock (m2Lock)
            {
                m2Exec = exec;
                m2Depth = depth;
                m2Zones = zones;
            }
            try
            {
                // Exceptions from the refresh request are swallowed, because the snapshots above
                // have already been stored.
                ForceRefresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when there is no engine, no snapshot yet, or any exception, the last after
        /// logging through Mce2Fail. Otherwise the report is rebuilt at the last snapshot's cutoff
        /// with the current UTC time, so the decision uses fresh engine state. The direction,
        /// entry, stop and target are passed through unchanged.
        /// </summary>
        public DecisionRecord Mce2CheckBeforeSend(string setupId, int dir, double entry, double stop, double target)
        {
            try
            {
                if (liquidityEngine == null || liquidityEngine.LastSnapshot == null)
                    return null;
                SessionRow row = liquidityEngine.BuildReport(liquidityEngine.LastSnapshot.CutoffNy, DateTime.UtcNow);
                // A null setup id is replaced by a fixed key. The decision id joins a prefix with
                // the current UTC tick count, so it changes from call to call.
                return DecisionEngine.Decide(Mce2RuleOf(setupId ?? StringResources.asZ()), row, dir,
                    StringResources.bkh() + DateTime.UtcNow.Ticks, entry, stop, target);
            }
            catch (Exception ex)
            {
                Mce2Fail(StringResources.bkI(), ex);
                return null;
            }
        }
    }
}

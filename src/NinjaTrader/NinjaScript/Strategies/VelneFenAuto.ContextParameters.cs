/*
 * Declares the property-grid settings that choose, setup by setup, which ES/CVD context layer
 * judges an entry, plus the per-setup analysis confirmation lists, and holds the helpers that
 * prepare the ES context engine. Each ScCtxCapa property is keyed by a setup code in its name, and
 * the confirmation strings are comma-separated lists of those same codes. Ctx2Defaults seeds the
 * engine settings. Ctx2EsContract resolves which ES contract to use, and Ctx2Configure then adds a
 * one-minute series for it or reuses an existing one, advancing the caller's BarsInProgress
 * counter only when it adds a series. Ctx2Fail is the shared error sink for these helpers: it
 * counts failures, keeps the latest one, and prints the first three.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using VelneFenLib.Auto;
using VelneFenLib.Panels;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
        /// <summary>
        /// Every ScCtxCapa property from here on selects the context layer for one setup, and the
        /// suffix after "Ctx_" is that setup's code. Display.Order runs consecutively from 15 to 47
        /// across both groups, so within each group the items appear in that order. XmlSerializer
        /// writes a public property under its name by default, so renaming one changes the key it
        /// is saved under.
        /// </summary>
        [Display(Name = "P1 — Sweep del opening range", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 15, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P1 { get; set; }

        [Display(Name = "P2 — ORB + retest", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 16, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P2 { get; set; }

        [Display(Name = "P3 — Sweep de Londres", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 17, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P3 { get; set; }

        [Display(Name = "P4 — Opening drive + pullback", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 18, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P4 { get; set; }

        [Display(Name = "P5 — VWAP pullback (señal base)", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 19, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P5 { get; set; }

        [Display(Name = "P6 — Rango intradía + breakout", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 20, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P6 { get; set; }

        [Display(Name = "P7 — Rango Asia + ruptura Europa", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 21, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P7 { get; set; }

        [Display(Name = "P8 — Sweep + MSS + VWAP", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 22, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P8 { get; set; }

        [Display(Name = "S1 — Liquidity sweep + Fibonacci", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 23, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S1 { get; set; }

        [Display(Name = "S2 — Apertura 09:30 + acumulación", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 24, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S2 { get; set; }

        [Display(Name = "S3 — NQ Asia 19:00", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 25, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S3 { get; set; }

        [Display(Name = "S4 — Apertura NY 15M + cierre fuerte", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 26, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S4 { get; set; }

        [Display(Name = "S5 — NY movimiento fuerte + zona", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 27, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S5 { get; set; }

        [Display(Name = "S6 — Rango de Asia + lado contrario", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 28, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S6 { get; set; }

        [Display(Name = "S7 — Order block + retest", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 29, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S7 { get; set; }

        /// <summary>
        /// The "S7P" suffix is the same code that the confirmation lists below accept for this
        /// variant, as AnaEstEn's description shows.
        /// </summary>
        [Display(Name = "S7+ — Order block (versión plus)", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 30, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S7P { get; set; }

        [Display(Name = "S11 — Acumulación → ruptura", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 31, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S11 { get; set; }

        [Display(Name = "S12 — Ruptura high/low 5M", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 32, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S12 { get; set; }

        /// <summary>
        /// The V2 setups get their own properties, so each can use a different layer from its first
        /// version.
        /// </summary>
        [Display(Name = "S11 V2 — con retest", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 33, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S11V2 { get; set; }

        [Display(Name = "S12 V2 — opening range + retest", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 34, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_S12V2 { get; set; }

        /// <summary>
        /// This is the first property placed in group 22c, the technical-analysis entries. Its
        /// Order continues the count from group 22 rather than restarting it.
        /// </summary>
        [Display(Name = "Ruptura estructural 3M", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 35, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_RE3M { get; set; }

        [Display(Name = "Rompimiento del tren", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 36, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_RTREN { get; set; }

        [Display(Name = "Reacción en VWAP", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 37, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_RVWAP { get; set; }

        [Display(Name = "Reacción en POC", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 38, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_RPOC { get; set; }

        [Display(Name = "Reacción en zona caliente", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 39, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_RZONA { get; set; }

        [Display(Name = "Reversión", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 40, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_REV { get; set; }

        /// <summary>
        /// This property returns to group 22 even though it comes after the 22c items. The grid
        /// groups entries by GroupName, so it is listed with the setups, after S12 V2 by its Order
        /// of 41.
        /// </summary>
        [Display(Name = "IZE PRO", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 41, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_IZE { get; set; }

        [Display(Name = "O5 — Opening 5 rebreak", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 42, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_O5 { get; set; }

        [Display(Name = "NQ-LR1", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 43, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_LR1 { get; set; }

        [Display(Name = "OSV E1 (vídeo)", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 44, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_OSV_E1 { get; set; }

        [Display(Name = "OSV E2 (vídeo)", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 45, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_OSV_E2 { get; set; }

        /// <summary>
        /// One property covers all P5 variants together, matching the single "P5V" code used in the
        /// confirmation lists.
        /// </summary>
        [Display(Name = "P5 variantes (filtro / salidas / VWAP-EMA9)", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 46, GroupName = "22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_P5V { get; set; }

        /// <summary>
        /// This is the catch-all entry in group 22c for signals that have no property of their own,
        /// going by its display name.
        /// </summary>
        [Display(Name = "Motor / otras señales", Description = "REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).", Order = 47, GroupName = "22c. Contexto ES/CVD del análisis técnico (solo si se usa como entrada)")]
        public ScCtxCapa Ctx_MOTOR { get; set; }

        /// <summary>
        /// This flag opens group 03c with Order 1. Its description says that when it is off, a
        /// failed confirmation is only logged, and when it is on, the signal is discarded.
        /// </summary>
        [Display(Name = "Confirmaciones: EXIGIR", Description = "APAGADO (por defecto) = solo se REGISTRA qué señales no habrían confirmado: el setup entra igual. ENCENDIDO = la señal que no cumple TODAS las confirmaciones de su setup se DESCARTA. Las listas vacías no revisan ningún setup. NO VALIDADO: probar primero en Sim.", Order = 1, GroupName = "03c. Confirmaciones de análisis por setup")]
        public bool AnaExigir { get; set; }

        /// <summary>
        /// The value is a free-text list of setup codes split by commas. According to the
        /// description, an empty list checks no setup, and a setup and its second retest share one
        /// code, such as "P1" or "S4".
        /// </summary>
        [Display(Name = "Estructura 3M a favor — en (setups)", Description = "La estructura de 3 minutos (HH+HL alcista / LH+LL bajista) tiene que ir en la dirección de la señal. Lista de códigos separados por comas: OS1, OSV_E1, OSV_E2, P1, P4, P5, P5V, S4, S7, S7P, O5, LR1, IZE… (P1 y su 2.º retest comparten «P1»; S4 y su 2.º retest, «S4»). Vacío = ningún setup.", Order = 2, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaEstEn { get; set; }

        /// <summary>
        /// The tren check uses the channel slope, or its current breakout when there is one,
        /// according to the description. It takes the same code format as AnaEstEn.
        /// </summary>
        [Display(Name = "Tren a favor — en (setups)", Description = "El tren (canal de tendencia del MCE) tiene que ir a favor: su pendiente, o su ruptura vigente si la hay. Mismos códigos que arriba.", Order = 3, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaTrenEn { get; set; }

        /// <summary>
        /// Side rule: longs need the price above VWAP and shorts need it below.
        /// </summary>
        [Display(Name = "VWAP a favor — en (setups)", Description = "Largos con el precio por encima del VWAP; cortos por debajo. Mismos códigos.", Order = 4, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaVwapEn { get; set; }

        /// <summary>
        /// Same side rule as the VWAP list, measured against the POC.
        /// </summary>
        [Display(Name = "POC a favor — en (setups)", Description = "Largos con el precio por encima del POC; cortos por debajo. Mismos códigos.", Order = 5, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaPocEn { get; set; }

        /// <summary>
        /// The check rejects a signal when the MCE reports MUY EXTENDIDO in the signal's own
        /// direction.
        /// </summary>
        [Display(Name = "No MUY EXTENDIDO — en (setups)", Description = "No entrar si el MCE marca MUY EXTENDIDO en la dirección de la señal (entrada tardía, no perseguir). Mismos códigos.", Order = 6, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaExtEn { get; set; }

        /// <summary>
        /// Only an MCE direction opposite to the signal rejects it; no clear direction passes.
        /// </summary>
        [Display(Name = "MCE no en contra — en (setups)", Description = "La dirección del MCE no puede ser la contraria (alcista para cortos, bajista para largos). Sin dirección clara también vale. Mismos códigos.", Order = 7, GroupName = "03c. Confirmaciones de análisis por setup")]
        public string AnaMceEn { get; set; }

        /// <summary>Adapter ES/CVD (solo lectura).</summary>
        public global::Indicators.DataFeedMonitor Ctx2Engine { get { return ContextV2; } }

        /// <summary>
        /// This shared error handler for the context-engine helpers records each exception without
        /// rethrowing it, so the calling step simply ends early.
        /// </summary>
        private void Ctx2Fail(string where, Exception ex)
        {
            // The counter grows on every failure with no reset here, so it measures the total
            // number of errors, not just the ones printed.
            ctx2Errors++;
            // Only the latest error is kept, as "where: ExceptionType · message", and each new
            // failure overwrites the previous text.
            ctx2Err = where + ": " + ex.GetType().Name + " · " + ex.Message;
            // Printing is capped at the first three failures. Errors from the fourth on are still
            // counted and stored, but they no longer reach the output window, which keeps a
            // repeating error from flooding the log.
            if (ctx2Errors <= 3) Print("[CTX2][ERR] " + where + " · " + ex.Message + global::Resources.StringResources.aZf());
        }

        // ---- defaults ----
        private void Ctx2Defaults()
        {
            // This sets the starting values of the context-engine settings in one place, beginning
            // with the MATRIZ_V12 template and an empty custom matrix.
            CtxPlantilla = ScCtx2Plantilla.MATRIZ_V12;
            CtxMatriz = "";
            // The migration text starts empty.
            Ctx2Migracion = "";
            // The R5 threshold and window, the ATR length, the flow window and the pairing wait
            // are plain numeric seeds. The engine that reads them defines their meaning.
            Ctx2UmbralR5 = 0.25;
            Ctx2VentanaR5 = 5;
            Ctx2Atr = 14;
            Ctx2VentanaFlujo = 5;
            Ctx2EsperaParSeg = 5;
            // By default the session is anchored to the 09:30 RTH option of ScCtx2Session.
            Ctx2Sesion = ScCtx2Session.RTH_0930;
            // Depth reading is on by default, and both depth minimums start at zero.
            Ctx2LeerProfundidad = true;
            Ctx2ProfMinTam = 0;
            Ctx2ProfMinSeg = 0;
            // These four values are the default level-map settings: ticks, minutes, percentage and
            // minimum levels.
            Ctx2MapaTicks = 4;
            Ctx2MapaMin = 15;
            Ctx2MapaPct = 90.0;
            Ctx2MapaMinNiveles = 20;
            Ctx2Exclusion = true;
            // An empty ES contract makes Ctx2EsContract derive the contract from the chart
            // instrument's expiry instead of using a fixed name.
            Ctx2ContratoES = "";
        }

        // Contrato ES: el configurado o, si está vacío, el del vencimiento del instrumento.
        private string Ctx2EsContract()
        {
            // A configured contract always wins and is returned trimmed. A value made only of
            // spaces counts as empty and falls through to the derived name.
            if (!string.IsNullOrWhiteSpace(Ctx2ContratoES)) return Ctx2ContratoES.Trim();
            // If the contract cannot be built, the result is "", and Ctx2Configure then looks that
            // string up like any other name.
            try
            {
                // With no instrument, or an Expiry still at DateTime.MinValue (no expiry set), no
                // contract can be built, so the method returns "".
                if (Instrument == null || Instrument.Expiry == DateTime.MinValue) return "";
                // The expiry is formatted as two-digit month then two-digit year with a dash
                // between them, so month 06 of year ..27 gives "ES 06-27". InvariantCulture keeps the
                // digits independent of the machine's locale.
                return "ES " + Instrument.Expiry.ToString("MM-yy", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        // "ES" de "ES 06-27".
        private static string Ctx2Root(string full)
        {
            // Null or empty input gives "" rather than throwing.
            if (string.IsNullOrEmpty(full)) return "";
            // The root is whatever comes before the first space. For example, "ES 06-27" has its
            // space at index 2, so the result is "ES".
            int sp = full.IndexOf(' ');
            // If there is no space (sp = -1), or the string starts with a space (sp = 0), the
            // whole string is used instead. It is then trimmed and upper-cased, so " es" becomes
            // "ES".
            return (sp > 0 ? full.Substring(0, sp) : full).Trim().ToUpperInvariant();
        }

        // Añade la serie ES. Si ya existe se reutiliza sin cambiar el
        // contador de BIPs. Si el instrumento no existe en la plataforma,
        // no se añade serie y el nombre queda marcado.
        private void Ctx2Configure(ref int bip)
        {
            // Every step is guarded. Any exception is passed to Ctx2Fail, so configuration carries
            // on without an ES series instead of aborting.
            try
            {
                // When the context mode is OFF, the method returns before touching ctx2EsName,
                // ctx2EsBip or bip, so no extra series is ever loaded.
                if (CtxModo == ScCtxModo.OFF) return;   // sin contexto: no añadir serie
                string esName = Ctx2EsContract();
                // The name is stored before any checks, so it is available for display even when
                // the contract later turns out to be missing.
                ctx2EsName = esName;
                // Before adding anything, the loop scans the series already added. It starts at 1
                // to skip the primary series and is bounded by both bipToMarket's length and the
                // current bip. A series tagged as market 1 whose stored name matches esName is
                // reused: ctx2EsBip points at it and bip stays unchanged.
                for (int i = 1; i < bipToMarket.Length && i < bip; i++)
                    if (bipToMarket[i] == 1)
                        if (string.Equals((seriesName[1] ?? "").Trim(), esName, StringComparison.OrdinalIgnoreCase))
                        { ctx2EsBip = i; return; }

                // The lookup passes false to GetInstrument, and any exception from it is treated
                // the same as "not found".
                bool exists;
                try { exists = NinjaTrader.Cbi.Instrument.GetInstrument(esName, false) != null; }
                catch { exists = false; }
                // A missing contract adds no series and leaves bip unchanged, so the series
                // indexes that follow stay aligned.
                if (!exists)
                {
                    // The stored name gets resource text appended, marking it as unavailable.
                    // ctx2EsBip is not assigned here.
                    ctx2EsName = esName + global::Resources.StringResources.BBi();
                    return;
                }

                // NinjaTrader numbers added series in the order they are added. The incoming bip
                // must therefore equal the number of series already registered, or ctx2EsBip will
                // point at the wrong series.
                AddDataSeries(esName, BarsPeriodType.Minute, 1);
                // The new series takes the current index, and the counter then moves on for the
                // caller's next series. For example, bip = 3 on entry gives ctx2EsBip = 3 and bip
                // = 4 on return. If AddDataSeries throws, this line never runs and bip keeps its
                // value.
                ctx2EsBip = bip++;
            }
            catch (Exception e) { Ctx2Fail("Ctx2Configure", e); }
        }

	}
}

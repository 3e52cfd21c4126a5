/*
 * Turns the state of three optional features into entries on a per-bar trade log, and declares the
 * user settings for those features and for account-wide risk limits. The OSV feed gives a status
 * alert plus, on its own session day, a zone, range lines and, for each trade, an entry marker
 * with stop and target lines. The P5 VWAP feed adds one status alert. The ES/CVD context gives a
 * status alert and, while its last signal is recent, a detail panel. Everything reads fields
 * shared across the partial class, and the properties below are the settings these feature paths
 * read.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using VelneFenLib.Auto;
using App.Trading.Zones;
using Res=Resources.StringResources;namespace NinjaTrader.NinjaScript.Strategies{public partial class VelneFenAuto:Strategy{
/// <summary>
/// Fills the alerts, trades and notes lists of the given log for the bar at barTime. Each block
/// checks its own feed, so a missing or disabled feature only skips its own entries. Any exception
/// ends the method early and its message goes to log.Messages. Entries added before the failure
/// stay in the log.
/// </summary>
void Cand23Visual(TradeLog log,DateTime barTime){
try{
if(OsvFeed!=null){
// The status alert is added whenever the feed exists, even on days with no levels. Its category
// joins the E1 and E2 enabled flags and the feed's last signal.
log.Alerts.Add(new SetupRecord{Code=Res.UO(),Category=Res.BaU()+(IsOsvE1Enabled()?Res.aTp():Res.aVm())+Res.BAM()+(IsOsvE2Enabled()?Res.aTp():Res.aVm())+Res.a()+OsvFeed.LastSignal,Text=Res.amt()});
// Levels are drawn only when the feed's day is the bar's date and the opening high is known. A NaN
// opening high means nothing is drawn yet for this day.
if(OsvFeed.CurrentDay==barTime.Date&&!double.IsNaN(OsvFeed.OpeningHigh)){
// The session start and close are offsets added to midnight of the bar's date. A SessionStart of
// 9h30m puts the zone's start at 09:30 on that date. Every level below expires at this close.
DateTime start=barTime.Date.Add(OsvFeed.SessionStart),close=barTime.Date.Add(OsvFeed.SessionClose);
// The zone gets weight 0, below the lines (1) and the entry markers (2).
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Zone,Symbol=Res.UO(),Title=Res.amU(),CreatedAt=start,ExpiresAt=close,LowerBound=OsvFeed.OpeningHigh,UpperBound=OsvFeed.OpeningLow,Note=Res.Bau()+FormatPrice(OsvFeed.OpeningLow)+Res.dr()+FormatPrice(OsvFeed.OpeningHigh),Weight=0});
// The two range lines need a known RangeHigh and a RangeStatus that does not contain the given
// text. The ordinal search is case-sensitive and ignores culture. RangeLow is drawn under the same
// check, with no NaN test of its own.
if(!double.IsNaN(OsvFeed.RangeHigh)&&OsvFeed.RangeStatus.IndexOf(Res.BaV(),StringComparison.Ordinal)<0){
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Line,Symbol=Res.UO(),Title=Res.amU(),CreatedAt=start,ExpiresAt=close,LowerBound=OsvFeed.RangeHigh,Note=Res.Bav()+FormatPrice(OsvFeed.RangeHigh),IsActive=true,Weight=1});
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Line,Symbol=Res.UO(),Title=Res.amU(),CreatedAt=start,ExpiresAt=close,LowerBound=OsvFeed.RangeLow,Note=Res.BaW()+FormatPrice(OsvFeed.RangeLow),IsActive=true,Weight=1});
}
// Each trade adds three entries: an entry marker, a stop line and a target line. The two lines run
// from the trade's entry time to the session close.
foreach(Trading2.OsvPosition trade in OsvFeed.Trades){
// A positive Direction picks the first label. Zero and negative values both get the second.
string nm=trade.Direction>0?Res.bD():Res.bc();
// The marker begins and ends at the entry time, so it marks one instant. Its Sequence holds the
// trade's direction.
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Marker,Symbol=Res.UO(),Title=nm,CreatedAt=trade.EntryTime,ExpiresAt=trade.EntryTime,LowerBound=trade.EntryPrice,Note=trade.Variant+Res.Bs()+(trade.Direction>0?Res.bD():Res.bc()),Sequence=trade.Direction,Weight=2});
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Line,Symbol=Res.UO(),Title=Res.Pw(),CreatedAt=trade.EntryTime,ExpiresAt=close,LowerBound=trade.StopPrice,Note=trade.Variant+Res.Baw()+FormatPrice(trade.StopPrice),Weight=1});
// The reward ratio is formatted with the invariant culture, so its decimal separator does not
// depend on the machine's regional settings.
log.Trades.Add(new TrackedLevel{Visibility=MpVisKind.Line,Symbol=Res.UO(),Title=Res.amx(),CreatedAt=trade.EntryTime,ExpiresAt=close,LowerBound=trade.TargetPrice,Note=trade.Variant+Res.Bs()+trade.RewardRatio.ToString(Res.BR(),System.Globalization.CultureInfo.InvariantCulture)+Res.BaX()+FormatPrice(trade.TargetPrice),IsActive=true,Weight=1});
}
}
}
// The P5 alert is skipped when the feed is null or P5Modo is OFF. P5Opera only changes the suffix
// of the text.
if(P5VwapFeed!=null&&P5Modo!=MpP5Modo.OFF){
log.Alerts.Add(new SetupRecord{Code=Res.aPK(),Category=Res.Bax()+P5Modo+(P5Opera?Res.BAP():Res.BAo())+Res.a()+P5VwapFeed.LastStatus,Text=Res.amt()});
}
// ctxLast is read once, so every test and value below in this call uses the same object.
var cx=ctxLast;
// The context block needs a non-null ctx and CtxModo other than OFF. Its contents come from cx and
// ctxNow instead.
if(ctx!=null&&CtxModo!=ScCtxModo.OFF){
// With no last signal, the category shows ctxNow's flag and CVD state, or fallback text when
// ctxNow is null too. Otherwise it shows setup, direction, state and a suffix that depends on
// whether the mode is FILTER. Rank is the signal's direction, or 0 without one. The text is picked
// by comparing the state string to known values in order. == on strings compares content, so the
// first match wins. Only the first state value shows a direction label.
log.Alerts.Add(new SetupRecord{Code=Res.BaY(),Category=Res.Bay()+(cx==null?(ctxNow!=null?Res.BBA()+ctxNow.StateFlag+Res.BAS()+ctxNow.CvdState:Res.JA()):cx.Setup+Res.Bs()+(cx.Direction>0?Res.bD():Res.bc())+Res.LP()+cx.State+(CtxModo==ScCtxModo.FILTER?Res.Baz():Res.BaZ())),Rank=cx!=null?cx.Direction:0,Text=cx==null?Res.amt():(cx.State==Res.BBa()?(cx.Direction>0?Res.bD():Res.bc()):(cx.State==Res.BBB()?Res.QF():(cx.State==Res.BBb()||cx.State==Res.bP()?Res.alJ():Res.amT())))});
// The panel appears only while the signal is at most 30 minutes older than the bar. A signal at
// 10:00 shows on a 10:30 bar but not on a 10:31 bar. A signal time later than the bar gives a
// negative age, so the panel is shown.
if(cx!=null&&(barTime-cx.SignalTime).TotalMinutes<=30){
// RowCount is set to the signal's direction, and ColumnCount is fixed at 2.
var bob=new DetailBag{Caption=Res.BaY(),Footer=Res.amX(),RowCount=cx.Direction,ColumnCount=2};
// A short wrapper so each row is one call. Rows are handed to the bag in the order of the calls
// below.
Action<string,string>add=(k,v)=>{bob.AddDetail(k,v);};
// The signal time is formatted with the invariant culture, so the text is the same whatever the
// machine's locale.
add(Res.BBC(),cx.Setup+Res.a()+(cx.Direction>0?Res.bD():Res.bc())+Res.a()+cx.SignalTime.ToString(Res.IF(),System.Globalization.CultureInfo.InvariantCulture)+Res.aqk()+cx.CvdSource);
// An empty StateFlag is replaced by fallback text, not shown as a blank.
add(Res.BBc(),(cx.StateFlag.Length>0?Res.BBA()+cx.StateFlag:Res.BBD())+Res.BAS()+cx.CvdAnchor);
// Shows References when it has text, and falls back to StateFlag otherwise.
add(Res.Cf(),cx.References.Length>0?cx.References:cx.StateFlag);
add(Res.tY(),cx.CvdState+(cx.CvdReason.Length>0?Res.a()+cx.CvdReason:Res.B()));
// The divergence row is added only when there is divergence text. The number of rows therefore
// varies by signal.
if(cx.Divergence.Length>0){add(Res.BBd(),cx.Divergence+Res.BBE()+cx.KnownDivergence+Res.aN());}
add(Res.BBe(),cx.DetailText()+(cx.State==Res.BBa()?Res.BBf():cx.State==Res.BBB()?Res.BBF():Res.B()));
// In FILTER mode this row lists CtxActivos(), or fallback text when it returns an empty string.
// Other modes show fixed text.
add(Res.aTJ(),CtxModo==ScCtxModo.FILTER?Res.BBg()+(CtxActivos().Length>0?CtxActivos():Res.azA()):Res.BBG());
// A null lastCtxDecTxt would throw here. The catch below would record it, and the panel would not
// be added.
if(lastCtxDecTxt.Length>0){add(Res.UG(),lastCtxDecTxt);}
log.Notes.Add(bob);
}
}

}catch(Exception ex){log.Messages.Add(Res.BBH()+ex.Message);}
}
        /// <summary>
        /// Browsable(false) keeps this out of the property grid. It stays a public read-write
        /// property, so saved templates can still carry it.
        /// </summary>
        [Display(Name="OSV: familia (retirado en 3.0.0.24)",Description="Compatibilidad con plantillas antiguas: VIDEO ya no apaga la cartera.",Order=1,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        [Browsable(false)]
        public MpOsvFamilia OsvFamilia{get;set;}
        /// <summary>
        /// Hidden from the grid like OsvFamilia, for the same reason.
        /// </summary>
        [Browsable(false)]
        [Display(Name="OSV: ejecutor (retirado en 3.0.0.24)",Description="Compatibilidad con plantillas antiguas: VIDEO + E1/E2 enciende ese OSV.",Order=2,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public MpOsvEjecutor OsvEjecutor{get;set;}
        /// <summary>
        /// Hidden from the grid. Its description says the setup is only detected and recorded,
        /// whatever this value is.
        /// </summary>
        [Display(Name="OSV E1 — SOLO REGISTRO (usar OS1)",Description="3.0.0.31: SOLO REGISTRO. Genera exactamente las mismas operaciones que el OS1 (100 % de coincidencia en el laboratorio): se detecta y se registra, pero no opera aunque esta casilla esté marcada. Antes: Cierre fuera de la 1.ª vela de 1 minuto · entrada a la vela siguiente · stop en la vela de disparo · objetivo 3R. Convive con el resto de setups (una posición a la vez, el selector elige). Atención: OS1 genera las mismas operaciones; si los dos están activos, el selector toma solo una.",Order=101,GroupName="03. Setups")]
        [Browsable(false)]
        public bool OsvE1Opera{get;set;}
        /// <summary>
        /// Hidden from the grid. Per its description, E2 is recorded but never trades.
        /// </summary>
        [Browsable(false)]
        [Display(Name="OSV E2 — SOLO REGISTRO",Description="3.0.0.31: SOLO REGISTRO por su contribución negativa a la cartera en el laboratorio: se detecta y se registra, pero no opera aunque esta casilla esté marcada. Antes: Cierre fuera de las 5 primeras velas · stop en la vela de disparo · objetivo 2R. Convive con el resto de setups.",Order=102,GroupName="03. Setups")]
        public bool OsvE2Opera{get;set;}
        /// <summary>
        /// Per its description, the chosen template overrides the separate setup switches when the
        /// strategy is enabled.
        /// </summary>
        [Display(Name="Plantilla de setups",Description="PERSONALIZADA (por defecto) = se usan los interruptores de cada setup · CUATRO_SETUPS = configuración «cuatro setups»: OSV E1, P1-2R, P4-S y S7 operan; OS1, S4-2R, O5, OSV E2, P5, LR1 e IZE solo registran; sesión América; sin escalado; sin el contrato mínimo forzado de Sim. Se aplica al habilitar la estrategia.",Order=0,GroupName="03. Setups")]
        public MpSetupPlantilla PlantillaSetups{get;set;}
        /// <summary>
        /// Controls whether E1 signals are recorded.
        /// </summary>
        [Display(Name="OSV: registrar E1",Order=3,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public bool OsvRegistroE1{get;set;}
        /// <summary>
        /// Controls whether E2 signals are recorded.
        /// </summary>
        [Display(Name="OSV: registrar E2",Order=4,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public bool OsvRegistroE2{get;set;}
        /// <summary>
        /// Controls whether the E3_BASE variant is recorded. It is record-only.
        /// </summary>
        [Display(Name="OSV: registrar E3_BASE (solo registro)",Order=5,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public bool OsvRegistroE3{get;set;}
        /// <summary>
        /// Kept as text, not as a time type. Its parsing happens outside this file.
        /// </summary>
        [Display(Name="OSV: última hora de entrada E1/E2 (NY)",Description="[DECISIÓN TÉCNICA] El vídeo no fija una hora máxima. 16:00 = igual que OS1. El horario de la estrategia y sus cierres siguen aplicando y se registran como SALIDA EXTERNA.",Order=6,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public string OsvUltimaHoraE1E2{get;set;}
        /// <summary>
        /// Also a time of day kept as text, here the end of the E3_BASE window.
        /// </summary>
        [Display(Name="OSV: fin de ventana E3_BASE (NY)",Order=7,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public string OsvE3Hasta{get;set;}
        /// <summary>
        /// OFF also removes the P5 status alert that Cand23Visual writes.
        /// </summary>
        [Display(Name="P5: modo",Description="Siempre la señal y el stop estructural del P5 original. OFF (por defecto) · ORIGINAL = gestión común · SOLO_FILTRO = filtro de entrada (EMA 9 de 5M a favor + no abrir EXTENDIDO fuera de ±2,7σ) con la gestión común · SOLO_SALIDAS = sin filtro, salidas al cierre 5M al otro lado de la EMA 9 o fuera de la banda 2,7σ (sin objetivo, BE, lock ni trailing) · VWAP_EMA9 = filtro + salidas. El mínimo común de stop solo lo aleja.",Order=10,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public MpP5Modo P5Modo{get;set;}
        /// <summary>
        /// Picks which suffix the P5 status alert shows, as well as whether P5 signals reach the
        /// shared selector.
        /// </summary>
        [Display(Name="P5: opera",Description="SÍ (por defecto) = la señal del modo elegido entra al MISMO selector que el resto (una posición, riesgo, ruta NQ→MNQ). NO = solo se registra y se ve.",Order=11,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public bool P5Opera{get;set;}
        /// <summary>
        /// The Range attribute limits the band width to 0.5–5 standard deviations of the VWAP.
        /// </summary>
        [Range(0.5,5)]
        [Display(Name="P5 VWAP_EMA9: banda VWAP (σ)",Description="2,7 según el clip. Banda 1σ solo informativa. Mismo VWAP y anclaje que usa P5 (el del cerebro).",Order=12,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public double P5BandaK{get;set;}
        /// <summary>
        /// OFF removes the whole context block from Cand23Visual. FILTER changes the alert suffix
        /// and the "active" detail row.
        /// </summary>
        [Display(Name="Contexto ES/CVD: modo",Description="FILTER (por defecto) = aplica la decisión ENTRAR / ESPERAR / DESCARTAR de cada setup (grupo 22) en cualquier cuenta · DISPLAY_AND_RECORD = solo muestra y registra (Auto\\cand23\\contexto_*.csv), sin bloquear ni retrasar órdenes · OFF.",Order=20,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public ScCtxModo CtxModo{get;set;}
        /// <summary>
        /// This rule applies to every per-setup setting in group 22 that is left on GENERICA.
        /// </summary>
        [Display(Name="Contexto: regla genérica",Description="La regla que usan todos los setups con «GENERICA» en el grupo 22: ES_CVD (por defecto) = estructura del ES con su VWAP + flujo Bid/Ask si el precio lo acompaña · ES = solo el ES · CVD = solo el flujo · REGISTRO = no decide.",Order=24,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public ScCtxCapa CtxGenerica{get;set;}
        /// <summary>
        /// Limits context decisions to one side. In the other direction, signals pass without
        /// context.
        /// </summary>
        [Display(Name="Contexto: dirección en la que decide",Description="AMBAS (por defecto) · SOLO_LARGOS · SOLO_CORTOS: en la otra dirección la señal pasa sin contexto, como en la versión original.",Order=25,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public ScCtxDir CtxDireccion{get;set;}
        /// <summary>
        /// Hidden from the grid. Group 22 now does this job per setup.
        /// </summary>
        [Display(Name="Contexto: filtrar en (sustituido por el grupo 22)",Order=21,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        [Browsable(false)]
        public string CtxFiltrarEn{get;set;}
        /// <summary>
        /// Bounded to 1–50 percent. With 10, a 10 % buyer or seller share over the last five bars
        /// counts as dominance.
        /// </summary>
        [Range(1,50)]
        [Display(Name="Contexto: umbral DN5 (%)",Description="[CANDIDATO] ±10 % = predominio comprador / vendedor en las 5 últimas velas. Se versiona antes del ensayo; no se ajusta viendo pérdidas.",Order=22,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public double CtxUmbralDn5Pct{get;set;}
        /// <summary>
        /// Bounded to 1–120 seconds. Older real-time data counts as not evaluable, so a stale state
        /// is not reused.
        /// </summary>
        [Range(1,120)]
        [Display(Name="Contexto: antigüedad máx. del feed (s)",Description="[CANDIDATO] tiempo real: sin ticks recientes → NO EVALUABLE (nunca se deja un verde antiguo).",Order=23,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public int CtxMaxFeedSeg{get;set;}
        /// <summary>
        /// Per its description, YES caps the MNQ route at the contract maximum and leaves the stop
        /// unchanged.
        /// </summary>
        [Display(Name="Aplicar «Máximo de contratos» también a los MNQ",Description="Revisión del 15-oct: en Contratos = NqOMnq la ruta es 1 NQ o 3 MNQ y «Máximo de contratos» NO se aplicaba (por eso entraban 3 MNQ con máximo 2). SÍ = la ruta usa como mucho «Máximo de contratos» MNQ (el stop no cambia). NO (por defecto) = como hasta ahora.",Order=30,GroupName="21. OSV · P5 VWAP-EMA9 · contexto ES/CVD")]
        public bool MaxContratosEnMnq{get;set;}
        /// <summary>
        /// The master switch for the limits in group 06c. Per its description, they are shared by
        /// all instances on the same account, and the strictest value wins.
        /// </summary>
        [Display(Name="Límites de la cuenta: activos",Description="Tus límites, COMUNES a todos los setups y a todas las instancias (Auto y MCE Pro) de ESTA cuenta; otra cuenta tiene los suyos. Los contratos salen del stop del setup y del presupuesto disponible; si no cabe ni el contrato mínimo, NO entra (el stop nunca se acerca). Si dos instancias de la misma cuenta tienen valores distintos, se aplica el más estricto y se avisa.",Order=1,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public bool RpcActivo{get;set;}
        /// <summary>
        /// Chooses where the limits come from. Without the external guard installed, this group's
        /// values are used.
        /// </summary>
        [Display(Name="Fuente de los límites",Description="SUITE (por defecto) = los valores de este grupo · GUARDIAN = las reglas de TalsaTec Guardian para esta cuenta (se configuran en el Control Center → GUARDIÁN). Con GUARDIAN y el Guardian vigilando la cuenta, es el Guardian quien cancela y cierra; la Suite solo dimensiona y frena entradas nuevas. Sin Guardian instalado se usan los valores de este grupo.",Order=0,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public ScRpcFuente RpcFuente{get;set;}
        /// <summary>
        /// The balance used as the base for the fixed total loss. It is not itself an amount that
        /// may be lost.
        /// </summary>
        [Display(Name="Capital de la cuenta ($)",Description="Saldo de la cuenta (500, 1.000, 2.000, 50.000… o cualquier importe). NO es lo que se puede perder: eso lo fijan la pérdida máxima total y la diaria. Es la base de la pérdida total FIJA.",Order=2,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,100000000)]
        public double RpcCapital{get;set;}
        /// <summary>
        /// 0 turns the total limit off. Otherwise, reaching it minus RpcMargen blocks trading until
        /// it is manually unlocked.
        /// </summary>
        [Display(Name="Pérdida máxima total de la cuenta ($)",Description="Lo máximo que aceptas perder en la cuenta. Al llegar (menos el margen de seguridad) la Suite cancela entradas, cierra todas las posiciones de la cuenta y bloquea hasta desbloqueo manual. 0 = sin límite.",Order=3,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,100000000)]
        public double RpcDdMax{get;set;}
        /// <summary>
        /// Chooses the base for the total loss: fixed capital, the running peak, or the peak capped
        /// at capital.
        /// </summary>
        [Display(Name="Pérdida máxima total: cómo se mide",Description="FIJO (por defecto) = desde el capital de referencia · MOVIL = desde el máximo que alcance la cuenta · MOVIL_HASTA_CAPITAL = desde el máximo, hasta quedarse en el capital.",Order=4,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public ScRpcDdModo RpcDdModo{get;set;}
        /// <summary>
        /// Read only in the moving modes. It chooses whether the peak includes open P/L or only
        /// session-close balances.
        /// </summary>
        [Display(Name="Pérdida máxima total: cálculo del máximo",Description="Solo con MOVIL. INTRADIA = el máximo incluye el P/L abierto en cada momento (más estricto) · AL_CIERRE = el máximo solo se actualiza con el saldo al cierre de cada sesión. En los dos casos el suelo se compara con la equity actual.",Order=5,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public ScRpcDdCalculo RpcDdCalculo{get;set;}
        /// <summary>
        /// Counts realised, floating and closing costs for the whole account from the 18:00 NY
        /// session open. 0 means no limit.
        /// </summary>
        [Display(Name="Pérdida máxima diaria ($)",Description="Realizado + flotante + costes de cierre de la CUENTA entera desde la apertura de la sesión CME (18:00 NY). Al llegar (menos el margen de seguridad): el guardián cancela las órdenes de entrada, CIERRA todas las posiciones de la cuenta (también lo manual) y bloquea nuevas entradas hasta el reinicio. 0 = sin límite.",Order=6,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,100000000)]
        public double RpcPerdidaSesion{get;set;}
        /// <summary>
        /// The loss at the stop for one new entry, including commissions and slippage, must fit
        /// within this amount.
        /// </summary>
        [Range(0,100000000)]
        [Display(Name="Riesgo máximo por operación ($)",Description="Pérdida al stop de UNA entrada nueva, con comisiones y deslizamiento.",Order=7,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public double RpcRiesgoOperacion{get;set;}
        /// <summary>
        /// Sums the open stops and pending entries of all instances. 0 means no limit.
        /// </summary>
        [Display(Name="Riesgo conjunto máximo ($)",Description="Suma de lo que se perdería si saltan todos los stops de las posiciones abiertas MÁS las órdenes de entrada pendientes de todas las instancias de la cuenta. 0 = sin límite.",Order=8,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,100000000)]
        public double RpcRiesgoConjunto{get;set;}
        /// <summary>
        /// An account-wide total across instances. 0 blocks NQ entirely rather than lifting the
        /// limit.
        /// </summary>
        [Display(Name="Máximo de contratos NQ (cuenta)",Description="Suma de todas las instancias. 0 = no se permite NQ.",Order=9,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,1000)]
        public int RpcMaxNq{get;set;}
        /// <summary>
        /// Same rule for MNQ: 0 forbids it, and the limit is bounded to 0–10000.
        /// </summary>
        [Display(Name="Máximo de contratos MNQ (cuenta)",Description="Suma de todas las instancias. 0 = no se permite MNQ.",Order=10,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,10000)]
        public int RpcMaxMnq{get;set;}
        /// <summary>
        /// A round-trip commission per NQ contract, used in risk sizing.
        /// </summary>
        [Range(0,100)]
        [Display(Name="Comisión ida y vuelta NQ ($)",Order=11,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public double RpcCosteNq{get;set;}
        /// <summary>
        /// The MNQ round-trip commission, bounded to 0–100 dollars.
        /// </summary>
        [Display(Name="Comisión ida y vuelta MNQ ($)",Order=12,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,100)]
        public double RpcCosteMnq{get;set;}
        /// <summary>
        /// Counted on both the entry and stop sides. With 2 ticks, 4 ticks are added to each
        /// contract's risk.
        /// </summary>
        [Display(Name="Deslizamiento por lado (ticks)",Description="Se suma al riesgo de cada contrato al calcular cuántos caben (entrada + salida en el stop) y a los costes de cierre de lo abierto.",Order=13,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        [Range(0,10)]
        public int RpcDeslizTicks{get;set;}
        /// <summary>
        /// The daily and total limits trigger this many dollars early. With a 1000 limit and 100
        /// margin, action comes at 900.
        /// </summary>
        [Range(0,100000)]
        [Display(Name="Margen de seguridad ($)",Description="La pérdida diaria y la pérdida total se ACTÚAN este importe antes. El importe exacto de la pérdida no puede garantizarse (deslizamiento, saltos de precio, varias posiciones).",Order=14,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public double RpcMargen{get;set;}
        /// <summary>
        /// Governs only the daily block. The total-loss block always needs a manual reset.
        /// </summary>
        [Display(Name="Pérdida diaria: reinicio al día siguiente",Description="SÍ = el bloqueo por pérdida diaria se levanta solo al abrir la siguiente sesión CME (18:00 NY). NO = se levanta a mano. El bloqueo por pérdida TOTAL siempre se levanta a mano.",Order=15,GroupName="06c. Límites de la cuenta · riesgo por operación, pérdida diaria y pérdida total")]
        public bool RpcReinicioSesion{get;set;}
        /// <summary>
        /// 0 turns WAIT into ENTER. Otherwise a held signal is re-checked each bar, for up to this
        /// many bars.
        /// </summary>
        [Display(Name="Esperar confirmación (velas máx.)",Description="ESPERAR retiene la señal y la reevalúa en cada vela: entra solo si la capa pasa a ENTRAR y una vela cierra más allá de la vela de la señal (entrada = ese cierre, MISMO stop). Se descarta si la capa pasa a DESCARTAR, si se toca el stop, si la entrada llega tarde o al cumplirse estas velas. 0 = sin espera (ESPERAR cuenta como ENTRAR).",Order=1,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        [Range(0,10)]
        public int CtxEsperaVelas{get;set;}
        /// <summary>
        /// With 1 R of 10 points and 1.5, a close more than 15 points past the held entry discards
        /// the signal.
        /// </summary>
        [Display(Name="Entrada tardía (R)",Description="Durante la espera, si el cierre ya está a más de este múltiplo del riesgo a favor de la entrada original, se descarta (no se persigue el precio).",Order=2,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        [Range(0.25,5)]
        public double CtxEntradaTardiaR{get;set;}
        /// <summary>
        /// Decides whether a signal with unevaluable ES or CVD still enters, marked as no data, or
        /// is dropped.
        /// </summary>
        [Display(Name="Sin datos de contexto",Description="ENTRAR (por defecto) = si ES o CVD no se pueden evaluar, la señal sigue como en la versión original y se marca SIN DATOS · DESCARTAR = no entra sin datos.",Order=3,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxSinDatos CtxSinDatos{get;set;}
        /// <summary>
        /// Each setup chooses its own context layer. GENERICA falls back to CtxGenerica, and
        /// decisions apply only when CtxModo is FILTER.
        /// </summary>
        [Display(Name="OS1 — One Shot E1 (1.ª vela, 3R)",Description="REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).",Order=10,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_OS1{get;set;}
        /// <summary>
        /// Same choice of layer for OS2.
        /// </summary>
        [Display(Name="OS2 — One Shot E2 (stop 1.ª vela, 2R)",Description="REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).",Order=11,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_OS2{get;set;}
        /// <summary>
        /// Same choice of layer for OS3.
        /// </summary>
        [Display(Name="OS3 — One Shot E3A",Description="REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).",Order=12,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_OS3{get;set;}
        /// <summary>
        /// Same choice of layer for the first-bar opening setup.
        /// </summary>
        [Display(Name="Apertura — 1.ª vela (MCE)",Description="REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).",Order=13,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_AP1{get;set;}
        /// <summary>
        /// Same choice of layer for the five-bar opening setup.
        /// </summary>
        [Display(Name="Apertura — 5 velas (MCE)",Description="REGISTRO = solo se muestra y se registra · ES = decide la estructura del ES con su VWAP · CVD = decide el flujo Bid/Ask SOLO si el precio lo acompaña · ES_CVD = las dos capas. GENERICA (por defecto) = la «regla genérica» del grupo 21. Decide con «Contexto: modo» = FILTER (también en cuenta real).",Order=14,GroupName="22. Contexto ES/CVD por setup · ENTRAR / ESPERAR / DESCARTAR / NO EVALUABLE")]
        public ScCtxCapa Ctx_AP5{get;set;}
}}

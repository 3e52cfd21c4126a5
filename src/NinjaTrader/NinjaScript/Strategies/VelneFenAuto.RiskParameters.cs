/*
 * Declares the strategy's user-editable settings as public auto-properties, with no logic and no
 * default values. Each Display attribute gives the label and help text, and its GroupName prefix
 * (04 to 16) plus Order place the setting in the NinjaTrader property grid. Range attributes
 * declare the allowed bounds, and Browsable(false) hides a setting from the grid while it stays a
 * public property. Apart from what the labels and descriptions say, nothing in these declarations
 * shows how a value is applied.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using VelneFenLib.Auto;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>
        /// This is free text, and no attribute here constrains its format, so a malformed time is
        /// not rejected at this level. The other NY-time strings in the opening group work the same
        /// way.
        /// </summary>
        [Display(Name = "Personalizado: cerrar todo a (hora NY)", Order = 8, GroupName = "04. Sesiones y horario")]
        public string CerrarA { get; set; }

        /// <summary>
        /// Its description says weekends and holidays are always closed whatever this flag holds.
        /// So the flag only decides whether the daily 17:00 NY maintenance break is also a closing
        /// point.
        /// </summary>
        [Display(Name = "Cerrar antes del mantenimiento diario (17:00 NY)", Description = "Fin de semana y festivos se cierran SIEMPRE.", Order = 9, GroupName = "04. Sesiones y horario")]
        public bool CerrarAntesMantenimiento { get; set; }

        /// <summary>
        /// The range includes 0, which leaves no window at all. With 15, the label means no new
        /// entry opens in the last 15 minutes before the session closes.
        /// </summary>
        [Range(0, 120)]
        [Display(Name = "No abrir X min antes del cierre de sesión", Order = 10, GroupName = "04. Sesiones y horario")]
        public int NoAbrirAntesCierreMin { get; set; }

        /// <summary>
        /// The lower bound is 1, not 0, so this close-out lead time can never be switched off from
        /// the grid. Used with the setting above: a value of 15 there and 5 here stops new entries
        /// 15 minutes before the close and flattens 5 minutes before it.
        /// </summary>
        [Range(1, 60)]
        [Display(Name = "Cerrar X min antes del cierre de sesión", Order = 11, GroupName = "04. Sesiones y horario")]
        public int CerrarAntesCierreMin { get; set; }

        /// <summary>
        /// This is a percentage with a floor of 10 and a ceiling of 100. Outside NY it can scale
        /// risk down but can never raise it above the normal level or set it to zero.
        /// </summary>
        [Range(10, 100)]
        [Display(Name = "Riesgo fuera de la sesión de NY (%)", Order = 12, GroupName = "04. Sesiones y horario")]
        public int RiesgoFueraNYPct { get; set; }

        // ---------------- Anclaje VWAP -----------------
        [Display(Name = "Anclaje VWAP", Description = "Automatico: 09:30 durante NY y 18:00 fuera. RTH_0930: solo NY. ETH_1800: sesión completa.", Order = 13, GroupName = "04. Sesiones y horario")]
        public MpAnclajeVwap AnclajeVwap { get; set; }

        /// <summary>
        /// This cap and the three after it share the 0–100 range, where 0 means no limit, so 1 is
        /// the tightest real cap. The daily, per-session, long and short caps are separate settings
        /// that can each be set on its own.
        /// </summary>
        [Display(Name = "Máximo de operaciones al día (0 = sin límite)", Order = 1, GroupName = "05. Operaciones")]
        [Range(0, 100)]
        public int MaxOperacionesDia { get; set; }

        [Range(0, 100)]
        [Display(Name = "Máximo por sesión (0 = sin límite)", Order = 2, GroupName = "05. Operaciones")]
        public int MaxOperacionesSesion { get; set; }

        [Range(0, 100)]
        [Display(Name = "Máximo de largos al día (0 = sin límite)", Order = 3, GroupName = "05. Operaciones")]
        public int MaxLargosDia { get; set; }

        [Range(0, 100)]
        [Display(Name = "Máximo de cortos al día (0 = sin límite)", Order = 4, GroupName = "05. Operaciones")]
        public int MaxCortosDia { get; set; }

        /// <summary>
        /// The setting is hidden by Browsable(false) but still carries a 1–5 range. Its description
        /// notes that NinjaTrader merges concurrent trades into one position, so extra trades can
        /// only add in the same direction.
        /// </summary>
        [Display(Name = "Operaciones simultáneas", Description = "NinjaTrader las suma en una sola posición: solo se añade en la MISMA dirección.", Order = 5, GroupName = "05. Operaciones")]
        [Range(1, 5)]
        [Browsable(false)]
        public int MaxSimultaneas { get; set; }

        /// <summary>
        /// When false, its description says that once a trade closes no other opens in that same
        /// session.
        /// </summary>
        [Display(Name = "Permitir nueva entrada después de cerrar", Description = "No = tras cerrar una operación no abre otra en esa sesión.", Order = 6, GroupName = "05. Operaciones")]
        public bool NuevaEntradaTrasCerrar { get; set; }

        /// <summary>
        /// 0 means no limit. With 3, the label means the third loss in a row stops trading for the
        /// rest of the day.
        /// </summary>
        [Range(0, 10)]
        [Display(Name = "Pérdidas seguidas para parar el día (0 = sin límite)", Order = 7, GroupName = "05. Operaciones")]
        public int MaxPerdidasSeguidas { get; set; }

        /// <summary>
        /// This is a block window in minutes after a manual close, from 0 to 240, and 0 leaves no
        /// block.
        /// </summary>
        [Range(0, 240)]
        [Display(Name = "Bloqueo de reapertura tras cierre manual (min)", Order = 8, GroupName = "05. Operaciones")]
        public int BloqueoReaperturaMin { get; set; }

        // ---------------- Escalado controlado (tramos) -----------------
        [Display(Name = "Escalado controlado (tramos)", Description = "Añade un tramo a la MISMA operación solo con una NUEVA confirmación a favor, con la operación en beneficio, a mejor precio que el tramo anterior y sin superar el riesgo permitido. Nunca añade por pérdida. Mismo stop para todo.", Order = 12, GroupName = "05. Operaciones")]
        public bool Escalado { get; set; }

        /// <summary>
        /// Only 2 or 3 tranches are allowed, so once the first add is made, at most one more can
        /// follow. The scaling flag above this group states the conditions for each add: a new
        /// confirmation, the trade in profit, a better price and the same stop.
        /// </summary>
        [Range(2, 3)]
        [Display(Name = "Máximo de tramos por operación", Order = 13, GroupName = "05. Operaciones")]
        public int MaxTramos { get; set; }

        /// <summary>
        /// Per its description, PromediacionControlada also allows an add on a favorable retest,
        /// but only at least 0.5R from the stop. Example: with the stop 40 ticks from entry, 0.5R
        /// is 20 ticks, so the add price must sit at least 20 ticks away from the stop.
        /// </summary>
        [Display(Name = "Escalado: modo", Description = "SoloEnBeneficio (por defecto): solo añade con la operación en beneficio y a mejor precio. PromediacionControlada: también en un retest a favor con NUEVA confirmación, mismo stop, a ≥ 0,5R del stop y con el riesgo TOTAL dentro del límite. Nunca martingala.", Order = 14, GroupName = "05. Operaciones")]
        public MpScaleMode ModoEscalado { get; set; }

        /// <summary>
        /// When off, the entry becomes a limit order at the close price that may never fill. The
        /// number of bars it stays alive is then set by VelasOrdenValida.
        /// </summary>
        [Display(Name = "Entrada a mercado", Description = "Activado (por defecto): entra a MERCADO en la apertura de la vela siguiente a la confirmación. Desactivado: orden limitada al precio de cierre (puede no llenarse).", Order = 10, GroupName = "05. Operaciones")]
        public bool EntradaMercado { get; set; }

        /// <summary>
        /// Its description limits this to Sim and Playback accounts. Example: if the structural
        /// stop costs 800 $ per contract against a 500 $ risk, it enters 1 contract with the same
        /// stop instead of blocking.
        /// </summary>
        [Display(Name = "Modo prueba Sim: riesgo excesivo → 1 contrato", Description = "Solo en cuentas Sim/Playback: si el stop estructural supera el riesgo configurado, entra con 1 contrato (mismo stop) en vez de bloquear. En cuenta real nunca.", Order = 11, GroupName = "05. Operaciones")]
        public bool SimMinimo1Contrato { get; set; }

        /// <summary>
        /// The range is 1–10 bars. With 3, an entry order still unfilled after 3 bars is cancelled,
        /// with the late-entry message shown in the description.
        /// </summary>
        [Display(Name = "Velas que vive la orden de entrada", Description = "Si no se llena, se cancela: ENTRADA TARDE — ESPERAR RETROCESO", Order = 9, GroupName = "05. Operaciones")]
        [Range(1, 10)]
        public int VelasOrdenValida { get; set; }

        /// <summary>
        /// Worked through the NqOMnq rule in the description with a 500 $ risk. A 20-point stop
        /// gives 20×20 = 400 ≤ 500, so 1 NQ. A 40-point stop gives 800 &gt; 500 but 40×6 = 240 ≤
        /// 500, so 3 MNQ. A 90-point stop gives 90×6 = 540 &gt; 500, so BLOCKED_RISK.
        /// </summary>
        [Display(Name = "Contratos", Description = "NqOMnq (beta.13): 1 NQ si stop × 20 $ ≤ riesgo; si no, 3 MNQ con el MISMO entry y stop si stop × 6 $ ≤ riesgo; si no, BLOCKED_RISK. PorRiesgo: contratos según riesgo y stop. Fijos: siempre los mismos.", Order = 1, GroupName = "06. Riesgo y gestión")]
        public MpContratosModo ContratosModo { get; set; }

        /// <summary>
        /// This applies in the Fijos mode; the label on the mode setting says Fijos always trades
        /// the same size.
        /// </summary>
        [Display(Name = "Contratos fijos", Order = 2, GroupName = "06. Riesgo y gestión")]
        [Range(1, 50)]
        public int ContratosFijos { get; set; }

        /// <summary>
        /// Both bounds are integer literals on a double property. Per the Contratos description,
        /// the PorRiesgo mode sizes contracts from this amount together with the stop distance.
        /// </summary>
        [Range(10, 100000)]
        [Display(Name = "Riesgo por operación ($)", Order = 3, GroupName = "06. Riesgo y gestión")]
        public double RiesgoUsd { get; set; }

        /// <summary>
        /// Per its description, this caps PorRiesgo and Fijos only. NqOMnq keeps its 1 NQ or 3 MNQ
        /// sizes unless the MNQ option in group 21 is switched on.
        /// </summary>
        [Display(Name = "Máximo de contratos", Description = "PorRiesgo / Fijos: tope de contratos por operación. En Contratos = NqOMnq NO se aplica (1 NQ o 3 MNQ) salvo que actives «Aplicar «Máximo de contratos» también a los MNQ» (grupo 21).", Order = 4, GroupName = "06. Riesgo y gestión")]
        [Range(1, 50)]
        public int MaxContratos { get; set; }

        /// <summary>
        /// Labelled mandatory, and the minimum of 10 means it cannot be set to zero to switch the
        /// daily loss limit off.
        /// </summary>
        [Display(Name = "Pérdida máxima del día ($) — obligatoria", Order = 5, GroupName = "06. Riesgo y gestión")]
        [Range(10, 1000000)]
        public double PerdidaMaxDia { get; set; }

        [Display(Name = "Stop", Description = "Estructural (recomendado): donde la idea deja de ser válida. Ticks: fijo.", Order = 6, GroupName = "06. Riesgo y gestión")]
        public MpStopModo StopModo { get; set; }

        /// <summary>
        /// The fixed stop distance, used when StopModo is set to ticks, within 4–2000 ticks.
        /// </summary>
        [Range(4, 2000)]
        [Display(Name = "Stop fijo (ticks)", Order = 7, GroupName = "06. Riesgo y gestión")]
        public int StopTicks { get; set; }

        /// <summary>
        /// With Ninguno there is no fixed target; the position runs under break-even and trailing
        /// protection, per the description.
        /// </summary>
        [Display(Name = "Objetivo", Description = "Ninguno: se deja correr con beneficio protegido y trailing. Ticks o R: objetivo fijo.", Order = 8, GroupName = "06. Riesgo y gestión")]
        public MpObjetivoModo ObjetivoModo { get; set; }

        [Range(4, 4000)]
        [Display(Name = "Objetivo (ticks)", Order = 9, GroupName = "06. Riesgo y gestión")]
        public int ObjetivoTicks { get; set; }

        /// <summary>
        /// R is defined in the label as multiples of the risk. Example: with a 40-tick stop,
        /// ObjetivoR 2 puts the target 80 ticks from entry.
        /// </summary>
        [Display(Name = "Objetivo (R = veces el riesgo)", Order = 10, GroupName = "06. Riesgo y gestión")]
        [Range(0.5, 20.0)]
        public double ObjetivoR { get; set; }

        [Display(Name = "Break-even (beneficio protegido)", Order = 11, GroupName = "06. Riesgo y gestión")]
        public bool BreakEven { get; set; }

        /// <summary>
        /// This flag picks which threshold below starts break-even: BeTicks when true, BeR when
        /// false.
        /// </summary>
        [Display(Name = "Break-even: activación en ticks (si no, en R)", Order = 12, GroupName = "06. Riesgo y gestión")]
        public bool BreakEvenEnTicks { get; set; }

        /// <summary>
        /// Example: with a 40-tick stop, 1.0 starts break-even once the trade is 40 ticks in
        /// profit.
        /// </summary>
        [Display(Name = "Break-even a partir de (R)", Order = 13, GroupName = "06. Riesgo y gestión")]
        [Range(0.3, 5.0)]
        public double BeR { get; set; }

        [Display(Name = "Break-even a partir de (ticks)", Order = 14, GroupName = "06. Riesgo y gestión")]
        [Range(1, 2000)]
        public int BeTicks { get; set; }

        /// <summary>
        /// The range includes 0, so the protected stop can sit exactly at entry. With 2, the label
        /// places it 2 ticks beyond entry.
        /// </summary>
        [Range(0, 100)]
        [Display(Name = "Break-even: ticks por encima de la entrada", Order = 15, GroupName = "06. Riesgo y gestión")]
        public int BeOffsetTicks { get; set; }

        [Display(Name = "Trailing", Order = 16, GroupName = "06. Riesgo y gestión")]
        public bool Trailing { get; set; }

        /// <summary>
        /// R here is the same multiple of risk, so 1.5 with a 40-tick stop starts trailing at 60
        /// ticks of profit.
        /// </summary>
        [Display(Name = "Trailing a partir de (R)", Order = 17, GroupName = "06. Riesgo y gestión")]
        [Range(0.5, 10.0)]
        public double TrailInicioR { get; set; }

        /// <summary>
        /// Its description places this stage between break-even and trailing.
        /// </summary>
        [Display(Name = "Profit lock", Description = "FASE 3: al llegar a X R el stop asegura +Y R de beneficio (entre el break-even y el trailing).", Order = 20, GroupName = "06. Riesgo y gestión")]
        public bool ProfitLock { get; set; }

        [Display(Name = "Profit lock a partir de (R)", Order = 21, GroupName = "06. Riesgo y gestión")]
        [Range(0.5, 10.0)]
        public double ProfitLockR { get; set; }

        /// <summary>
        /// Example: ProfitLockR 2 with this set to 1 and a 40-tick stop. At 80 ticks of profit the
        /// stop moves to lock in 40 ticks.
        /// </summary>
        [Range(0.1, 5.0)]
        [Display(Name = "Profit lock: R que asegura", Order = 22, GroupName = "06. Riesgo y gestión")]
        public double ProfitLockAsegura { get; set; }

        /// <summary>
        /// In Hibrido mode the looser of the two stops wins. Example: ATR(3m) of 10 points with
        /// TrailAtr 2 sits 20 points from the best price; if the 1m structural stop is 15 points
        /// away, the 20-point one is kept.
        /// </summary>
        [Display(Name = "Trailing: modo", Description = "Estructural: detrás del último mínimo/máximo de 1m. ATR: a X × ATR(3m) del mejor precio. Hibrido (recomendado): el más holgado de los dos, para DEJAR CORRER sin regalar el beneficio.", Order = 23, GroupName = "06. Riesgo y gestión")]
        public MpTrailModo TrailModo { get; set; }

        [Display(Name = "Trailing ATR: múltiplo de ATR(3m)", Order = 24, GroupName = "06. Riesgo y gestión")]
        [Range(0.5, 10.0)]
        public double TrailAtr { get; set; }

        [Display(Name = "Cierre parcial", Order = 18, GroupName = "06. Riesgo y gestión")]
        public bool Parcial { get; set; }
        /// <summary>
        /// This is the partial-close trigger in R, from 0.5 to 10. Example: 1 with a 40-tick stop
        /// closes part of the position at 40 ticks of profit.
        /// </summary>
        [Display(Name = "Cierre parcial a (R)", Order = 19, GroupName = "06. Riesgo y gestión")]
        [Range(0.5, 10.0)]
        public double ParcialR { get; set; }

        [Display(Name = "Filtro de volatilidad (obsoleto)", Description = "Sin efecto desde beta.13: lo decide «Modo volatilidad» (grupo 03).", Order = 1, GroupName = "07. Volatilidad")]
        public bool FiltroVolatilidad { get; set; }
        /// <summary>
        /// The floor of 1.5 keeps the trigger above normal volatility for that time of day. With
        /// 3.0, only a move three times the usual size counts.
        /// </summary>
        [Display(Name = "Multiplicador (× lo normal a esa hora)", Order = 2, GroupName = "07. Volatilidad")]
        [Range(1.5, 20.0)]
        public double MultiplicadorVolatilidad { get; set; }
        /// <summary>
        /// This is how long entries stay blocked once the volatility trigger fires, from 1 to 120
        /// minutes.
        /// </summary>
        [Display(Name = "Minutos de bloqueo", Order = 3, GroupName = "07. Volatilidad")]
        [Range(1, 120)]
        public int BloqueoVolatilidadMin { get; set; }

        [Display(Name = "Filtro de noticias", Description = "Completo: todo el calendario. SoloGrandes: FOMC, CPI y NFP. Desactivado: no mira noticias (aviso en rojo).", Order = 1, GroupName = "08. Noticias")]
        public MpNewsModo FiltroNoticias { get; set; }
        /// <summary>
        /// -1 takes the window from the news calendar instead of a fixed count. The range includes
        /// 0.
        /// </summary>
        [Display(Name = "Minutos sin entrar ANTES (-1 = calendario)", Order = 2, GroupName = "08. Noticias")]
        [Range(-1, 240)]
        public int MinutosAntesNoticia { get; set; }
        /// <summary>
        /// Same -1 meaning as the setting above. The ceiling is 480 minutes, twice the 240 allowed
        /// before the news.
        /// </summary>
        [Display(Name = "Minutos sin entrar DESPUÉS (-1 = calendario)", Order = 3, GroupName = "08. Noticias")]
        [Range(-1, 480)]
        public int MinutosDespuesNoticia { get; set; }
        [Display(Name = "Tras la noticia, esperar nueva estructura 3m", Order = 4, GroupName = "08. Noticias")]
        public bool NuevaEstructuraTrasNoticia { get; set; }

        /// <summary>
        /// The opening range is built from 2 to 30 bars.
        /// </summary>
        [Display(Name = "Velas del rango de apertura", Order = 1, GroupName = "09. Apertura")]
        [Range(2, 30)]
        public int AperturaVelas { get; set; }

        /// <summary>
        /// This is a free-text NY time that ends the opening search, with no format check in its
        /// attributes.
        /// </summary>
        [Display(Name = "Buscar hasta (hora NY)", Order = 3, GroupName = "09. Apertura")]
        public string AperturaHasta { get; set; }

        [Display(Name = "Entrar también por continuación (sin retest)", Order = 4, GroupName = "09. Apertura")]
        public bool AperturaContinuacion { get; set; }

        [Display(Name = "Stop del setup", Order = 5, GroupName = "09. Apertura")]
        public MpOpenStop AperturaStop { get; set; }

        /// <summary>
        /// This is the longest wait, from 5 to 120 minutes, for price to come back to the zone.
        /// </summary>
        [Display(Name = "Minutos máximos hasta el retorno a la zona", Order = 6, GroupName = "09. Apertura")]
        [Range(5, 120)]
        public int AperturaRetestMin { get; set; }

        [Display(Name = "Hora de la 1ª vela en NY (hora NY)", Order = 7, GroupName = "09. Apertura")]
        public string AperturaHora { get; set; }
        [Display(Name = "Buscar también en la apertura de Europa", Order = 8, GroupName = "09. Apertura")]
        public bool AperturaEuropa { get; set; }
        [Display(Name = "Hora apertura Europa (hora NY)", Order = 9, GroupName = "09. Apertura")]
        public string AperturaEuropaHora { get; set; }
        [Display(Name = "Buscar también en la apertura de Asia", Order = 10, GroupName = "09. Apertura")]
        public bool AperturaAsia { get; set; }
        [Display(Name = "Hora apertura Asia (hora NY)", Order = 11, GroupName = "09. Apertura")]
        public string AperturaAsiaHora { get; set; }
        /// <summary>
        /// This is the search window for the Europe and Asia openings only, from 15 to 240 minutes.
        /// </summary>
        [Display(Name = "Minutos de búsqueda en Europa/Asia", Order = 12, GroupName = "09. Apertura")]
        [Range(15, 240)]
        public int AperturaOtrasMin { get; set; }

        /// <summary>
        /// An empty string means the contract is chosen automatically, per the label; the RTY and
        /// YM settings below follow the same rule.
        /// </summary>
        [Display(Name = "Contrato ES (vacío = automático)", Order = 1, GroupName = "10. Mercados")]
        public string ContratoES { get; set; }
        [Display(Name = "Contrato RTY (vacío = automático)", Order = 2, GroupName = "10. Mercados")]
        public string ContratoRTY { get; set; }
        [Display(Name = "Contrato YM (vacío = automático)", Order = 3, GroupName = "10. Mercados")]
        public string ContratoYM { get; set; }

        [Display(Name = "Mostrar panel", Order = 1, GroupName = "11. Panel")]
        public bool MostrarPanel { get; set; }
        [Display(Name = "Marca $ en operaciones cerradas", Description = "Una pequeña marca $ en cada operación automática cerrada. Clic sobre ella: ficha completa (setup, entrada/salida, horas, contratos, tramos, stop inicial, break-even, profit lock, trailing, resultado y motivo de salida).", Order = 9, GroupName = "11. Panel")]
        public bool MarcasDolar { get; set; }
        /// <summary>
        /// The panel width in pixels, from 240 to 600, which together with PanelEscala sizes the
        /// panel.
        /// </summary>
        [Display(Name = "Ancho del panel (px)", Order = 2, GroupName = "11. Panel")]
        [Range(240, 600)]
        public int PanelAncho { get; set; }
        /// <summary>
        /// Text size as a percentage, from 60 to 200, so 100 is normal size.
        /// </summary>
        [Range(60, 200)]
        [Display(Name = "Tamaño del texto (%)", Order = 3, GroupName = "11. Panel")]
        public int PanelEscala { get; set; }
        // Mover las velas a la izquierda para que el panel no las tape.
        [Display(Name = "Reservar el margen derecho para el panel", Description = "Mueve las velas a la izquierda para que el panel no las tape.", Order = 4, GroupName = "11. Panel")]
        public bool ReservarMargenDerecho { get; set; }
        // MUESTRA LOS DETALLES
        [Display(Name = "Detalles en el panel (todos los setups)", Order = 5, GroupName = "11. Panel")]
        public bool DetallesPanel { get; set; }

        /// <summary>
        /// Per its description, forward testing only simulates the candidate trades, sends no
        /// orders and writes its log to disk.
        /// </summary>
        [Display(Name = "Forward test (8 candidatos + SETUP 11/12 · virtual)", Description = "Fase 1: el Auto detecta en tiempo real los 8 candidatos del laboratorio con las reglas congeladas y SIMULA cada operación (NQ o 3 MNQ, stop estructural, gestión actual). No envía órdenes. Todo queda en Documentos\\NinjaTrader 8\\TalsaTec\\Auto\\forward.", Order = 1, GroupName = "12. Forward test")]
        public bool ForwardTest { get; set; }

        /// <summary>
        /// Hidden. The description's thresholds of 25 and 83 points match a 500 $ risk at the 20 $
        /// and 6 $ per point used in the Contratos rule: 25×20 = 500 and 83×6 = 498.
        /// </summary>
        [Display(Name = "Forward test: órdenes reales en Sim101", Description = "Además de lo virtual, envía a la cuenta Sim, en Asia, Europa y América, las operaciones de los candidatos elegidos en «quién ejecuta»: 1 NQ si el stop ≤ 25 pts, si no 3 MNQ si ≤ 83 pts, si no nada. Solo con cuenta Sim, gráfico NQ y AUTO OFF.", Order = 2, GroupName = "12. Forward test")]
        [Browsable(false)]
        public bool ForwardOrdenesSim { get; set; }

        /// <summary>
        /// When empty, its description says the MNQ uses the same expiry as the NQ on the chart.
        /// </summary>
        [Display(Name = "Contrato MNQ (vacío = automático)", Description = "Por ejemplo MNQ 12-26. Vacío: el mismo vencimiento que el NQ del gráfico.", Order = 3, GroupName = "12. Forward test")]
        public string ContratoMNQ { get; set; }

        /// <summary>
        /// Hidden. This limit governs only the real Sim orders of the forward test; virtual logging
        /// goes on whatever it is set to.
        /// </summary>
        [Display(Name = "Forward test: pérdida máxima del día en Sim ($)", Description = "Límite obligatorio para las órdenes reales del forward test en Sim101 (no afecta a lo virtual, que sigue registrando todo). Se recupera al reactivar.", Order = 4, GroupName = "12. Forward test")]
        [Browsable(false)]
        [Range(100, 100000)]
        public double FtPerdidaMaxDiaSim { get; set; }

        /// <summary>
        /// Hidden. This is a one-time test in which the first main trade that fits 1 NQ goes out as
        /// 3 MNQ with the same entry and stop.
        /// </summary>
        [Display(Name = "Forward test: prueba controlada NQ → 3 MNQ (1 vez)", Description = "La PRIMERA operación principal que quepa en 1 NQ se envía como 3 MNQ con el mismo entry y el mismo stop, para comprobar el cambio automático en Sim101. Después vuelve a lo normal.", Order = 5, GroupName = "12. Forward test")]
        [Browsable(false)]
        public bool FtPruebaMnq { get; set; }

        /// <summary>
        /// Hidden. This setting chooses whether all eight candidates, or only the three main ones,
        /// send Sim orders.
        /// </summary>
        [Browsable(false)]
        [Display(Name = "Forward test: quién ejecuta en Sim101", Description = "LosOchoCandidatos: toda señal válida del F1 envía orden a Sim101 en cualquier sesión (1 NQ, si no 3 MNQ, si no bloqueada). SoloTresPrincipales: solo PATRÓN 1, SETUP 3 y SETUP 4 (retest); los demás solo virtuales.", Order = 6, GroupName = "12. Forward test")]
        public MpFtAlcance FtSimAlcance { get; set; }

        /// <summary>
        /// Its GroupName puts it in the panel group 11, at Order 6, even though it is declared
        /// among the forward-test settings.
        /// </summary>
        [Display(Name = "Registrar también las señales del histórico", Description = "Escribe en el CSV de setups las señales de los días cargados (útil para analizar).", Order = 6, GroupName = "11. Panel")]
        public bool RegistrarHistorico { get; set; }

        /// <summary>
        /// Hidden. Per its description, REGISTRO and OFF never send orders, and only OPERA feeds
        /// the signals into the shared selector.
        /// </summary>
        [Display(Name = "IZE_PRO: modo", Description = "NO VALIDADO. REGISTRO (por defecto desde 3.0.0-rc.1) = solo registra, NUNCA órdenes (ver más abajo). OPERA = módulo 6: cada señal T1SW entra al MISMO selector del Auto (una posición, misma vela, riesgo 500 $, NQ→3 MNQ, límites, noticias, horario y gestión común) con su stop estructural y target SWING15, y además se registra. OFF = no hace nada. REGISTRO = solo escribe en Documentos\\NinjaTrader 8\\TalsaTec\\Auto\\ize los candidatos y decisiones de la regla del laboratorio T1SW ORIGINAL (C2 + solo TOUCH_1 + target SWING15 con room ≥ 1,5R, sin re-target) con su OriginType OB/BASE. NUNCA envía órdenes ni toca el selector, el riesgo o la gestión del Auto.", Order = 1, GroupName = "13. IZE_PRO (NO VALIDADO)")]
        [Browsable(false)]
        public MpIzeRegModo IzeModo { get; set; }

        // =====================================================================
        // O5-REBREAK — Opening 5 Rebreak (módulo 7)
        // =====================================================================

        [Display(Name = "O5-REBREAK — Opening 5 Rebreak (módulo 7)", Description = "OR 09:30–09:35 NY congelado · ruptura por CIERRE ≥ 2 ticks fuera con cuerpo ≥ 50 % · retest del borde sin cerrar dentro · vela de confirmación · entrada vela siguiente · stop = extremo del retest ∓ 2 ticks · target estructural con R:R ≥ 1,5 (si no: NO TRADE — INSUFFICIENT ROOM) · cierre 1M dentro del OR con posición = salida a mercado y RESET · sin límite de intentos ni hora límite (respeta los límites globales).", Order = 1, GroupName = "14. O5-REBREAK")]
        [Browsable(false)]
        public bool O5Rebreak { get; set; }

        /// <summary>
        /// This adds to the global no-open window. Example: with 10 and a 17:00 NY end, O5-REBREAK
        /// opens nothing after 16:50.
        /// </summary>
        [Range(0, 240)]
        [Display(Name = "O5: no abrir en los últimos N min de la sesión", Description = "Además del «no abrir antes del final» global: O5-REBREAK no abre en los últimos N minutos de la sesión americana (fin 17:00 NY o el fin real de la plantilla).", Order = 2, GroupName = "14. O5-REBREAK")]
        public int O5NoAbrirUltimosMin { get; set; }

        // =====================================================================
        // SELECTOR — tolerancias editables
        // =====================================================================
        [Range(0.0, 5.0)]
        [Display(Name = "Selector: tolerancia R:R (prácticamente iguales)", Description = "Diferencia de R:R alcanzable por debajo de la cual dos candidatos de la misma dirección se consideran iguales y decide el siguiente criterio (también para el espacio limpio, en R).", Order = 1, GroupName = "15. Selector")]
        public double SelTolRR { get; set; }

        /// <summary>
        /// Example: with 5, potential profits of 1000 $ and 1040 $ differ by about 4 % and count as
        /// equal, so the next criterion decides. SelTolRR above works the same way on R:R values:
        /// with 0.2, 2.0 and 2.15 are treated as equal.
        /// </summary>
        [Range(0.0, 100.0)]
        [Display(Name = "Selector: tolerancia beneficio potencial (%)", Description = "Diferencia de beneficio potencial $ (tras el enrutado NQ/MNQ) por debajo de la cual se consideran iguales.", Order = 2, GroupName = "15. Selector")]
        public double SelTolPotPct { get; set; }

        // =====================================================================
        // CAPA VISUAL POR MÓDULO
        // =====================================================================
        // Estados, niveles, zonas, fichas y resumen del selector.
        // Solo lectura: no envía, modifica ni cancela NADA.

        [Display(Name = "Capa visual de la cartera", Description = "Dibuja en el gráfico estados, niveles, zonas, fichas y el resumen del selector. Solo lectura: nunca toca órdenes.", Order = 1, GroupName = "16. Gráfico · capas")]
        public bool VisMostrar { get; set; }

        /// <summary>
        /// These per-module toggles sit under the chart-layer switch above, whose description says
        /// the layer only draws and never touches orders.
        /// </summary>
        [Display(Name = "Estados por módulo (arriba a la izquierda)", Order = 2, GroupName = "16. Gráfico · capas")]
        public bool VisEstados { get; set; }

        [Display(Name = "OS1", Order = 3, GroupName = "16. Gráfico · capas")]
        public bool VisOS1 { get; set; }

        [Display(Name = "S7 · Order Block", Order = 4, GroupName = "16. Gráfico · capas")]
        public bool VisS7 { get; set; }

        [Display(Name = "P1-2R", Order = 5, GroupName = "16. Gráfico · capas")]
        public bool VisP12R { get; set; }

        [Display(Name = "S4-2R", Order = 6, GroupName = "16. Gráfico · capas")]
        public bool VisS42R { get; set; }

        [Display(Name = "P4 (drive / pullback)", Order = 7, GroupName = "16. Gráfico · capas")]
        public bool VisP4 { get; set; }

        [Display(Name = "IZE", Order = 8, GroupName = "16. Gráfico · capas")]
        public bool VisIZE { get; set; }

        [Display(Name = "O5-REBREAK (caja OR e intentos)", Order = 9, GroupName = "16. Gráfico · capas")]
        public bool VisO5 { get; set; }

        /// <summary>
        /// The three FVG toggles cover the 1M, 5M and 15M timeframes separately, so each can be
        /// shown on its own.
        /// </summary>
        [Display(Name = "FVG 1M", Order = 10, GroupName = "16. Gráfico · capas")]
        public bool VisFvg1 { get; set; }

        [Display(Name = "FVG 5M", Order = 11, GroupName = "16. Gráfico · capas")]
        public bool VisFvg5 { get; set; }

        [Display(Name = "FVG 15M", Order = 12, GroupName = "16. Gráfico · capas")]
        public bool VisFvg15 { get; set; }

        [Display(Name = "Zonas institucionales A/B/C", Order = 13, GroupName = "16. Gráfico · capas")]
        public bool VisZonas { get; set; }

        [Display(Name = "ANÁLISIS — NO OPERA (resto de detectores)", Order = 14, GroupName = "16. Gráfico · capas")]
        public bool VisAnalisis { get; set; }

        [Display(Name = "Fichas de oportunidad", Order = 15, GroupName = "16. Gráfico · capas")]
        public bool VisFichas { get; set; }

        [Display(Name = "Resumen del selector (varias candidatas)", Order = 16, GroupName = "16. Gráfico · capas")]
        public bool VisSelector { get; set; }

        [Display(Name = "Etiquetas de texto", Order = 17, GroupName = "16. Gráfico · capas")]
        public bool VisEtiquetas { get; set; }

        /// <summary>
        /// This caps how many FVGs are drawn per timeframe, from 0 to 30.
        /// </summary>
        [Range(0, 30)]
        [Display(Name = "Máximo de FVG por temporalidad", Order = 18, GroupName = "16. Gráfico · capas")]
        public int VisMaxFvg { get; set; }

        /// <summary>
        /// This caps how many institutional zones are drawn, with the same 0–30 range as the FVG
        /// cap.
        /// </summary>
        [Range(0, 30)]
        [Display(Name = "Máximo de zonas institucionales", Order = 19, GroupName = "16. Gráfico · capas")]
        public int VisMaxZonas { get; set; }
    }
}

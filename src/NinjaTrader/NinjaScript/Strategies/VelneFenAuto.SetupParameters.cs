/*
 * Exposes the strategy's user settings as public auto-properties whose DataAnnotations attributes
 * drive the NinjaTrader property grid: Display sets the label, tooltip, group and position, Range
 * declares the accepted bounds, and Browsable(false) hides a property from the grid. The
 * ScModoSetup properties are per-setup mode selectors. Each keeps the chosen mode in a backing
 * field, and its setter derives a second flag or mode property from it, so code that reads that
 * derived value follows the selector. Both sides are public and settable. A later direct
 * assignment to a derived flag overrides what the selector set, while the selector's getter keeps
 * returning its stored mode.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.Auto;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		#region Parámetros expuestos

		/// <summary>
		/// Minimum score on a 0–100 scale, bounded by the Range attribute. It is hidden from the
		/// grid, so a user cannot change it there.
		/// </summary>
		[Display(Name = "Selector: puntuación mínima (0–100)", Description = "SELECTOR DINÁMICO: todas las señales confirmadas compiten por puntuación (estructura 3m, contexto 15m, VWAP, POC, presión, intermercado, extensión, riesgo, recorrido). Solo se ejecuta la mejor si llega a este mínimo. Sin prioridad fija: si nada es claro, espera.", Order = 5, GroupName = "02. Automatización")]
		[Range(0, 100)]
		[Browsable(false)]
		public int ScoreMinimo { get; set; }

		/// <summary>
		/// Visible toggle. It shares Order 6 with FiltroEstructura3m below, so Order alone does not
		/// decide which of the two is listed first in the group.
		/// </summary>
		[Display(Name = "Sim: operar solo con NQ si faltan ES/RTY/YM", Description = "SOLO EN CUENTA SIMULADA. Si los mercados de contexto no llegan o llegan con retraso (datos DELAYED de la prueba gratuita), opera solo con el gráfico principal: el intermercado no suma puntos. En cuenta real SIEMPRE se exigen los 4 mercados.", Order = 6, GroupName = "02. Automatización")]
		public bool SimSinIntermercado { get; set; }

		/// <summary>
		/// Visible toggle with no Description, so the grid shows only its name as help.
		/// </summary>
		[Display(Name = "Filtro: no operar contra la estructura 3m", Order = 6, GroupName = "02. Automatización")]
		public bool FiltroEstructura3m { get; set; }

		/// <summary>
		/// The mode selectors below depend on this switch: per their descriptions, a setup in REAL
		/// mode sends orders on a real account only when this is also enabled.
		/// </summary>
		[Display(Name = "Permitir cuenta REAL", Description = "Desactivado = solo cuentas Sim/Playback. Además la licencia debe incluir la función 'live'.", Order = 7, GroupName = "02. Automatización")]
		public bool PermitirCuentaReal { get; set; }

		/// <summary>
		/// Hidden toggle. Like the other Browsable(false) setup switches in this region, it does
		/// not appear in the grid.
		/// </summary>
		[Display(Name = "APERTURA — 1ª vela de 1 minuto", Description = "Ruptura del máximo/mínimo de la primera vela. Stop al otro lado de la 1ª vela.", Order = 1, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupApertura { get; set; }

		/// <summary>
		/// Entry modality for the first-candle breakout. The same MpModalidadRuptura type is used
		/// by Setup2Modalidad and ModalidadRuptura.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "APERTURA 1ª vela: modalidad", Description = "Confirmacion = entra en la ruptura confirmada (documento maestro). Retest = espera el retorno a la zona y el rechazo.", Order = 2, GroupName = "03. Setups")]
		public MpModalidadRuptura Setup1Modalidad { get; set; }

		/// <summary>
		/// Number of candles after the first one in which a breakout counts. Range allows 1 to 60,
		/// and 1 means only the very next candle, as the description says.
		/// </summary>
		[Range(1, 60)]
		[Display(Name = "APERTURA 1ª vela: velas para la ruptura", Description = "Velas después de la primera en las que la ruptura cuenta (1 = solo la siguiente).", Order = 3, GroupName = "03. Setups")]
		[Browsable(false)]
		public int Setup1VelasRuptura { get; set; }

		[Browsable(false)]
		[Display(Name = "APERTURA — rango de las 5 primeras velas", Order = 4, GroupName = "03. Setups")]
		public bool SetupApertura5 { get; set; }

		[Display(Name = "APERTURA 5 velas: modalidad", Description = "Retest (preferente) o Confirmacion (ruptura directa).", Order = 5, GroupName = "03. Setups")]
		[Browsable(false)]
		public MpModalidadRuptura Setup2Modalidad { get; set; }

		/// <summary>
		/// Hidden switch. Per its description, when enabled the opening setup also has to pass the
		/// confluence checks before it executes.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "Apertura: exigir confluencia para ejecutar", Description = "DESACTIVADO por defecto: la APERTURA confirmada entra sola. Activado: además exige VWAP, POC, estructura y presión a favor (filtro de ejecución).", Order = 6, GroupName = "03. Setups")]
		public bool ConfluenciaAperturaBloquea { get; set; }

		[Browsable(false)]
		[Display(Name = "PATRÓN 1 — Sweep del Opening Range + reversión", Order = 21, GroupName = "03. Setups")]
		public bool Patron1 { get; set; }

		[Browsable(false)]
		[Display(Name = "PATRÓN 2 — Opening Range Breakout + retest", Order = 22, GroupName = "03. Setups")]
		public bool Patron2 { get; set; }

		[Display(Name = "PATRÓN 3 — Sweep de Londres + reversión NY", Order = 23, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool Patron3 { get; set; }

		/// <summary>
		/// Hidden flag that is also written by the ModoP4S setter. Any mode other than OFF sets it
		/// to true.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "P4-S — PATRÓN 4 SOLO SHORT (Opening Drive + primer pullback)", Description = "1.5.0-beta.1: módulo 5 de la cartera = Patrón 4 SOLO SHORT. El P4 LONG se sigue detectando y se muestra como «P4 LONG — ANÁLISIS / NO OPERA» (nunca ejecuta).", Order = 24, GroupName = "03. Setups")]
		public bool Patron4 { get; set; }

		[Display(Name = "PATRÓN 5 — VWAP pullback + continuación", Order = 25, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool Patron5 { get; set; }

		[Browsable(false)]
		[Display(Name = "PATRÓN 6 — Rango intradía + breakout + retest", Order = 26, GroupName = "03. Setups")]
		public bool Patron6 { get; set; }

		[Browsable(false)]
		[Display(Name = "PATRÓN 7 — Rango Asia + ruptura Europa + retest", Order = 27, GroupName = "03. Setups")]
		public bool Patron7 { get; set; }

		[Browsable(false)]
		[Display(Name = "PATRÓN 8 — Sweep de liquidez + MSS + VWAP", Order = 28, GroupName = "03. Setups")]
		public bool Patron8 { get; set; }

		/// <summary>
		/// Visible cut-off time, kept as free text rather than a time type. Nothing here checks its
		/// format, so whatever parses it decides how a malformed value is handled.
		/// </summary>
		[Display(Name = "Patrones 1, 2 y 4: buscar hasta (hora NY)", Order = 29, GroupName = "03. Setups")]
		public string PatronesNyHasta { get; set; }

		[Browsable(false)]
		[Display(Name = "SETUP 1 — Liquidity sweep + Fibonacci + reversión", Description = "Sweep del máximo/mínimo de Asia o Europa → recuperación → desplazamiento → retroceso Fibonacci (38,2–78,6) → reacción + MSS → entrada.", Order = 30, GroupName = "03. Setups")]
		public bool Setup10 { get; set; }

		/// <summary>
		/// Hidden free-text cut-off for SETUP 1, written as a New York hour like PatronesNyHasta.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "SETUP 1: buscar hasta (hora NY)", Order = 31, GroupName = "03. Setups")]
		public string Setup10Hasta { get; set; }

		[Display(Name = "SETUP 2 — Apertura 09:30 + acumulación + ruptura + fuerza + volumen", Description = "Acumulación estrecha desde las 09:30 → ruptura con cierre → fuerza + volumen → entrada (si ya está extendida, espera el retest). Stop al otro lado de la acumulación. Hasta las 11:00.", Order = 40, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupV2 { get; set; }

		[Display(Name = "SETUP 3 — NQ Asia: referencia 19:00", Description = "Nivel = apertura de la vela de las 19:00 NY · movimiento ≥ 0,30 ATR · retest (tolerancia 0,25 ATR) · reacción · confirmación = cierre más allá de la vela de reacción. Stop = extremo del retest ∓ 2 ticks.", Order = 41, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupV3 { get; set; }

		/// <summary>
		/// Execution choice for SETUP 3's original entry. It shares Order 41 with SetupV3 and, like
		/// it, is hidden.
		/// </summary>
		[Display(Name = "SETUP 3: ejecución (entrada original)", Description = "REV2: Ninguna por defecto. La entrada original del SETUP 3 no ejecuta hasta que su definición esté en el documento maestro. Se ejecuta su SEGUNDO RETEST.", Order = 41, GroupName = "03. Setups")]
		[Browsable(false)]
		public MpEjecucion SetupV3Ejecucion { get; set; }

		/// <summary>
		/// Hidden flag driven by the ModoP1R2 setter. It is true for every mode except OFF.
		/// </summary>
		[Display(Name = "SEGUNDO RETEST · PATRÓN 1", Description = "REV2 · VariantId SEGUNDO_RETEST: alejamiento ≥ max(1,5 ATR; 0,5 × riesgo) en ≤ 60 velas → retest (0,25 ATR) → reacción ≤ 5 → confirmación ≤ 5 · stop = extremo del retest ∓ 2 ticks.", Order = 90, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool Ret2Patron1 { get; set; }

		[Browsable(false)]
		[Display(Name = "SEGUNDO RETEST · SETUP 3", Description = "REV2 · VariantId SEGUNDO_RETEST (misma lógica).", Order = 91, GroupName = "03. Setups")]
		public bool Ret2Setup3 { get; set; }

		/// <summary>
		/// Hidden flag driven by the ModoS4R2 setter in the same way.
		/// </summary>
		[Display(Name = "SEGUNDO RETEST · SETUP 4", Description = "REV2 · VariantId SEGUNDO_RETEST (misma lógica).", Order = 92, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool Ret2Setup4 { get; set; }

		/// <summary>
		/// Hidden detection flag for the first-candle One Shot. ModoOS1 overwrites it each time
		/// that mode is assigned.
		/// </summary>
		[Display(Name = "ONE SHOT E1 (SOURCE · 3R)", Description = "Cierre fuera de la 1ª vela M1 · entrada vela siguiente · stop = extremo de la vela trigger · objetivo 3R · cierre 16:00 NY · sin BE/lock/trailing/F25 · sin mínimo de stop.", Order = 93, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool OneShotE1 { get; set; }

		/// <summary>
		/// Mode selector for OS1. Its getter returns the stored mode, not OneShotE1, so the two
		/// disagree if OneShotE1 is later assigned directly.
		/// </summary>
		[Display(Name = "OS1 — One Shot 1.ª vela (3R)", Description = "Único One Shot de 1.ª vela. · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 1, GroupName = "03. Setups")]
		public ScModoSetup ModoOS1
		{
			get { return os1Setup; }
			// The setter first stores the mode and then derives the flag, so both always reflect
			// the same assignment.
			set
			{
				os1Setup = value;
				// Any value other than OFF turns detection on. For example, REGISTRO stores
				// REGISTRO and sets OneShotE1 to true, so the difference between REGISTRO, SIM and
				// REAL lives only in the stored mode.
				OneShotE1 = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Mode selector for SETUP 7. It follows the same pattern as ModoOS1 but drives SetupV7.
		/// Long and short execution are chosen separately through SetupV7Ejecucion.
		/// </summary>
		[Display(Name = "S7 — Order Block + retest + reacción", Description = "Largos / cortos: «SETUP 7: ejecución». · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 2, GroupName = "03. Setups")]
		public ScModoSetup ModoS7
		{
			get { return s7Setup; }
			set
			{
				s7Setup = value;
				// OFF turns SetupV7 off. REGISTRO, SIM and REAL all turn it on.
				SetupV7 = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Mode selector for Patrón 1's second retest. Its derived flag is Ret2Patron1.
		/// </summary>
		[Display(Name = "P1-2R — Patrón 1 · segundo retest", Description = "OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 3, GroupName = "03. Setups")]
		public ScModoSetup ModoP1R2
		{
			get { return p1r2Setup; }
			set
			{
				p1r2Setup = value;
				Ret2Patron1 = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Mode selector for Setup 4's second retest. Its derived flag is Ret2Setup4, and the
		/// confirmation timeframe comes from SetupV4Tf.
		/// </summary>
		[Display(Name = "S4-2R — Setup 4 · segundo retest", Description = "Vela de confirmación: «SETUP 4: vela de confirmación». · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 4, GroupName = "03. Setups")]
		public ScModoSetup ModoS4R2
		{
			get { return s4r2Setup; }
			set
			{
				s4r2Setup = value;
				Ret2Setup4 = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Mode selector for the short-only Patrón 4. Its derived flag is the hidden Patron4.
		/// </summary>
		[Display(Name = "P4-S — Patrón 4 solo SHORT", Description = "El P4 LONG se detecta y se muestra como análisis, no opera. · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 5, GroupName = "03. Setups")]
		public ScModoSetup ModoP4S
		{
			get { return p4sSetup; }
			set
			{
				p4sSetup = value;
				Patron4 = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Mode selector for the opening-5 rebreak. Its derived flag is O5Rebreak, following the
		/// same OFF/non-OFF rule.
		/// </summary>
		[Display(Name = "O5-REBREAK — Opening 5 rebreak", Description = "Parámetros en «14. O5-REBREAK». · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REAL.", Order = 6, GroupName = "03. Setups")]
		public ScModoSetup ModoO5
		{
			get { return o5Setup; }
			set
			{
				o5Setup = value;
				O5Rebreak = value != ScModoSetup.OFF;
			}
		}

		/// <summary>
		/// Unlike the boolean selectors above, this one maps onto the three-valued MpIzeRegModo and
		/// keeps REGISTRO apart from the operating modes.
		/// </summary>
		[Display(Name = "IZE_PRO — zona institucional T1SW (NO VALIDADO)", Description = "NO VALIDADO: por defecto REGISTRO. · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REGISTRO.", Order = 7, GroupName = "03. Setups")]
		public ScModoSetup ModoIze
		{
			get { return izeSetup; }
			set
			{
				izeSetup = value;
				// OFF becomes Off and REGISTRO becomes Registro. Every other value, SIM and REAL
				// included, falls to the final else and becomes Opera. For example, SIM stores SIM
				// in izeSetup but sets IzeModo to Opera, so only the stored mode still tells SIM
				// from REAL.
				if (value == ScModoSetup.OFF)
					IzeModo = MpIzeRegModo.Off;
				else if (value == ScModoSetup.REGISTRO)
					IzeModo = MpIzeRegModo.Registro;
				else
					IzeModo = MpIzeRegModo.Opera;
			}
		}

		/// <summary>
		/// Mode selector for NQ-LR1. It uses the same three-way mapping as ModoIze, but onto
		/// MpLr1Modo.
		/// </summary>
		[Display(Name = "NQ-LR1 — Liquidity Reclaim (NO VALIDADO)", Description = "NO VALIDADO: por defecto REGISTRO. · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REGISTRO.", Order = 8, GroupName = "03. Setups")]
		public ScModoSetup ModoLr1
		{
			get { return lr1Setup; }
			set
			{
				lr1Setup = value;
				// OFF becomes Off and REGISTRO becomes Registro. SIM, REAL or any other value
				// becomes Opera.
				if (value == ScModoSetup.OFF)
					Lr1Modo = MpLr1Modo.Off;
				else if (value == ScModoSetup.REGISTRO)
					Lr1Modo = MpLr1Modo.Registro;
				else
					Lr1Modo = MpLr1Modo.Opera;
			}
		}

		/// <summary>
		/// Mode selector for OSV E1. Its derived flag follows the opposite rule to ModoOS1's: it
		/// turns on only for an operating mode, not for any non-OFF mode.
		/// </summary>
		[Display(Name = "OSV E1 — duplica al OS1", Description = "Laboratorio: 100 % las mismas operaciones que el OS1. Si los dos operan, la exclusión OS1/OSV E1 deja solo una operación al día por cuenta (no se duplica). · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REGISTRO.", Order = 9, GroupName = "03. Setups")]
		public ScModoSetup ModoOsvE1
		{
			get { return osvE1Setup; }
			set
			{
				osvE1Setup = value;
				// Only SIM or REAL makes OsvE1Opera true. OFF and REGISTRO both leave it false, so
				// the flag alone cannot tell those two apart. For example, REGISTRO stores
				// REGISTRO and sets OsvE1Opera to false.
				OsvE1Opera = value == ScModoSetup.SIM || value == ScModoSetup.REAL;
			}
		}

		/// <summary>
		/// Mode selector for OSV E2, with the same SIM-or-REAL rule as ModoOsvE1.
		/// </summary>
		[Display(Name = "OSV E2 — cierre fuera de las 5 primeras velas", Description = "Laboratorio: restó a la cartera en las dos muestras. · OFF = apagado (no detecta) · REGISTRO = detecta, dibuja y registra pero NUNCA envía órdenes · SIM = opera solo en cuentas Sim / Playback (en una cuenta real se queda en registro) · REAL = opera también en cuenta real; para eso además tiene que estar activado «Permitir cuenta real». Todos pasan por el mismo selector (una posición), límites, noticias y gestión. Por defecto: REGISTRO.", Order = 10, GroupName = "03. Setups")]
		public ScModoSetup ModoOsvE2
		{
			get { return osvE2Setup; }
			set
			{
				osvE2Setup = value;
				// True only for SIM or REAL. OFF and REGISTRO both give false.
				OsvE2Opera = value == ScModoSetup.SIM || value == ScModoSetup.REAL;
			}
		}

		/// <summary>
		/// Hidden switch for One Shot E2. No selector in this region writes it.
		/// </summary>
		[Display(Name = "ONE SHOT E2 (FIRST CANDLE STOP · 2R)", Description = "Cierre fuera del rango de 5 velas · entrada vela siguiente · stop EXACTO en el extremo opuesto de la 1ª vela (sin buffer) · objetivo 2R · cierre 16:00 NY.", Order = 94, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool OneShotE2 { get; set; }

		/// <summary>
		/// Hidden switch for One Shot E3A. Nothing in this region writes it either.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "ONE SHOT E3A (3R)", Description = "Zona 1ª vela → salida → alejamiento → test → nueva salida · stop = extremo de la vela de entrada · objetivo 3R · ventana 09:30–11:30 · cierre 16:00 NY.", Order = 95, GroupName = "03. Setups")]
		public bool OneShotE3A { get; set; }

		/// <summary>
		/// Free-text, comma-separated list of EventId codes that get F25 management. Per its
		/// description an empty value selects none, and nothing here validates the codes.
		/// </summary>
		[Display(Name = "Gestión F25 en (setups)", Description = "REV2: vacío = ninguno (cada estrategia conserva su gestión). Lista separada por comas con el código del EventId (A1, A5, P1…P8, S1…S7, EST, TREN, VWAP, POC, ZONA, REV). F25 = BE 1R +2 ticks · lock +0,5R a 1,5R · SIN trailing desde 2R · 25 % del MFE desde 3R. Nunca se aplica a One Shot.", Order = 96, GroupName = "03. Setups")]
		public string GestionF25En { get; set; }

		/// <summary>
		/// Volatility mode selector. Per its description, Off disables both the volatility and the
		/// news blocking, NewsOnly blocks only around news, and StrategyFilter adds the statistical
		/// filter.
		/// </summary>
		[Display(Name = "Modo volatilidad", Description = "REV2: NewsOnly (baseline) = solo bloquean las noticias/calendario (pre-noticia, noticia y espera de nueva estructura) · Off = ningún bloqueo por volatilidad ni por noticias · StrategyFilter = además el filtro estadístico VOLATILITY_FILTER_V1 (vela > 3× el rango normal de esa hora o ATR > 3×, bloqueo 15 min). El ratio se registra SIEMPRE.", Order = 99, GroupName = "03. Setups")]
		public MpVolMode ModoVolatilidad { get; set; }

		/// <summary>
		/// Comma-separated EventId codes. Per its description this list only matters when
		/// ModoVolatilidad is StrategyFilter, and an empty value applies the filter to all
		/// strategies.
		/// </summary>
		[Display(Name = "Filtro de volatilidad en (setups)", Description = "Solo con Modo volatilidad = StrategyFilter: vacío = todas las estrategias; si no, lista de códigos del EventId (A1, A5, P1…P8, S1…S7, OS1, OS2, OS3, EST, TREN, VWAP, POC, ZONA, REV).", Order = 100, GroupName = "03. Setups")]
		public string FiltroVolatilidadEn { get; set; }

		/// <summary>
		/// Per its description, when enabled the trade count and the consecutive-loss limits are
		/// counted per session, while the daily maximum loss stays global. Its Order of 98 places
		/// it before Order 97 and 99 neighbours, not where it appears in the source.
		/// </summary>
		[Display(Name = "Límites por sesión (operaciones y pérdidas seguidas)", Description = "REV2: activado = el máximo de operaciones y las pérdidas seguidas cuentan POR SESIÓN (Asia / Europa / América) y solo cierran esa sesión. La pérdida máxima del día sigue siendo global (kill-switch). Desactivado = como beta.12 (cuentan para todo el día desde las 18:00 NY).", Order = 98, GroupName = "03. Setups")]
		public bool LimitesPorSesion { get; set; }

		/// <summary>
		/// Hidden switch that decides whether the minimum score blocks entries or is only recorded.
		/// </summary>
		[Display(Name = "Selector como filtro (Score mínimo)", Description = "REV2: desactivado = el Score se registra (y si es < 60) pero NO bloquea. Activado = variante con Score mínimo como filtro.", Order = 97, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SelectorComoFiltro { get; set; }

		[Browsable(false)]
		[Display(Name = "SETUP 4 — Apertura NY: máx/mín 15M + cierre fuerte", Description = "Niveles: máximo y mínimo de las últimas 8 velas de 15m antes de las 09:30. Entrada con cierre fuerte de 3m/5m fuera del nivel (ruptura) o barrido y cierre de vuelta (rechazo). Hasta las 11:00.", Order = 42, GroupName = "03. Setups")]
		public bool SetupV4 { get; set; }

		/// <summary>
		/// Timeframe for Setup 4's confirmation candle, in minutes. Range bounds it to 3 through 5,
		/// and it stays visible while SetupV4 itself is hidden.
		/// </summary>
		[Display(Name = "SETUP 4: vela de confirmación (3 o 5 minutos)", Order = 43, GroupName = "03. Setups")]
		[Range(3, 5)]
		public int SetupV4Tf { get; set; }

		[Display(Name = "SETUP 5 — NY: movimiento fuerte + zona + reversión", Description = "Movimiento fuerte (≥3 ATR 5m) → zona en su extremo → reacción → movimiento contrario (MSS) → señal. Se DETECTA siempre; la ejecución se elige abajo.", Order = 44, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupV5 { get; set; }

		/// <summary>
		/// Execution choice for SETUP 5, using the same MpEjecucion type as SETUP 3 and SETUP 7.
		/// </summary>
		[Display(Name = "SETUP 5: ejecución", Description = "Ambas por defecto (beta.13). Confirmación = cierre 5M más allá de la vela de rechazo · stop = extremo del rechazo ∓ 2 ticks.", Order = 45, GroupName = "03. Setups")]
		[Browsable(false)]
		public MpEjecucion SetupV5Ejecucion { get; set; }

		[Browsable(false)]
		[Display(Name = "SETUP 6 — Rango de Asia + ruptura + lado contrario", Description = "Rango 18:00–03:00 NY. Tras las 03:00: rompe un extremo → vuelve dentro con vela de reversión 5m → objetivo el lado contrario. Exige R:R ≥ 1:3.", Order = 46, GroupName = "03. Setups")]
		public bool SetupV6 { get; set; }

		/// <summary>
		/// Hidden flag driven by the ModoS7 setter. Assigning it directly bypasses the stored S7
		/// mode.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "SETUP 7 — Order Block + retest + reacción", Description = "Order Block = última vela contraria antes de un desplazamiento ≥2 ATR 5m que rompe estructura → retest → reacción y cierre fuera → señal. Stop al otro lado de la zona.", Order = 47, GroupName = "03. Setups")]
		public bool SetupV7 { get; set; }

		/// <summary>
		/// Visible execution choice for SETUP 7, which sets the long and short sides independently
		/// of ModoS7.
		/// </summary>
		[Display(Name = "SETUP 7: ejecución", Description = "Ambas por defecto (beta.13): LONG y SHORT ejecutables.", Order = 48, GroupName = "03. Setups")]
		public MpEjecucion SetupV7Ejecucion { get; set; }

		[Display(Name = "MCE: exigir además las 6 casillas", Description = "Desactivado: basta el ▲ ENTRAR / ▼ ENTRAR del MCE (sin perseguir y con stop estructural).", Order = 31, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool MotorExigirCasillas { get; set; }

		[Display(Name = "Reacción en VWAP", Order = 11, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupVwap { get; set; }

		[Browsable(false)]
		[Display(Name = "Reacción en POC", Order = 12, GroupName = "03. Setups")]
		public bool SetupPoc { get; set; }

		[Browsable(false)]
		[Display(Name = "Reacción en zona caliente", Order = 13, GroupName = "03. Setups")]
		public bool SetupZona { get; set; }

		[Display(Name = "Rompimiento del tren", Order = 14, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupRupturaTren { get; set; }

		[Display(Name = "Ruptura estructural 3m (HH/HL · LH/LL)", Order = 15, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupRupturaEstructural { get; set; }

		/// <summary>
		/// Shared modality for the generic breakout setups, separate from the per-setup
		/// Setup1Modalidad and Setup2Modalidad.
		/// </summary>
		[Browsable(false)]
		[Display(Name = "Modalidad de las rupturas", Description = "Retest: espera el retorno al nivel roto y el rechazo (recomendado). Confirmacion: entra en la ruptura confirmada si no está extendida.", Order = 16, GroupName = "03. Setups")]
		public MpModalidadRuptura ModalidadRuptura { get; set; }

		[Display(Name = "Reversión / contratendencia", Order = 17, GroupName = "03. Setups")]
		[Browsable(false)]
		public bool SetupReversion { get; set; }

		/// <summary>
		/// Percentage of normal risk used for counter-trend entries. Range allows 10 to 100, so a
		/// reversal entry never takes more than the normal risk.
		/// </summary>
		[Display(Name = "Riesgo de la reversión (%)", Description = "Porcentaje del riesgo normal para las entradas de contratendencia.", Order = 18, GroupName = "03. Setups")]
		[Range(10, 100)]
		[Browsable(false)]
		public int RiesgoReversionPct { get; set; }

		[Browsable(false)]
		[Display(Name = "Motor general (ENTRAR del MCE)", Order = 30, GroupName = "03. Setups")]
		public bool SetupMotor { get; set; }

		/// <summary>
		/// Trading-hours mode. The next six properties only come into play for the mode named in
		/// their labels: PorSesiones for the three session toggles and the close flag,
		/// Personalizado for the two hour strings.
		/// </summary>
		[Display(Name = "Horario de operativa", Description = "SesionNY: 09:31–15:30 NY y cierra 15:55. PorSesiones: elige Asia / Europa / América. Globex: todas. Personalizado: tus horas.", Order = 1, GroupName = "04. Sesiones y horario")]
		public MpHorario Horario { get; set; }

		/// <summary>
		/// Asia session toggle, used with PorSesiones. Its label gives a range that crosses
		/// midnight.
		/// </summary>
		[Display(Name = "PorSesiones: Asia (18:00–03:00 NY)", Order = 2, GroupName = "04. Sesiones y horario")]
		public bool SesionAsia { get; set; }

		[Display(Name = "PorSesiones: Europa (03:00–09:30 NY)", Order = 3, GroupName = "04. Sesiones y horario")]
		public bool SesionEuropa { get; set; }

		[Display(Name = "PorSesiones: América (09:30–17:00 NY)", Order = 4, GroupName = "04. Sesiones y horario")]
		public bool SesionAmerica { get; set; }

		/// <summary>
		/// With PorSesiones, closes the position when the allowed session ends.
		/// </summary>
		[Display(Name = "PorSesiones: cerrar al terminar la sesión permitida", Order = 5, GroupName = "04. Sesiones y horario")]
		public bool CerrarAlTerminarSesion { get; set; }

		/// <summary>
		/// Free-text start hour in New York time. Per its description the custom window may cross
		/// midnight, so a start later than the end is a valid setting.
		/// </summary>
		[Display(Name = "Personalizado: operar desde (hora NY)", Description = "Puede cruzar medianoche (p. ej. 20:00 → 04:00).", Order = 6, GroupName = "04. Sesiones y horario")]
		public string OperarDesde { get; set; }

		/// <summary>
		/// Free-text hour after which no new trades open. Like OperarDesde, it is stored unparsed.
		/// </summary>
		[Display(Name = "Personalizado: no abrir después de (hora NY)", Order = 7, GroupName = "04. Sesiones y horario")]
		public string OperarHasta { get; set; }

		#endregion
	}
}

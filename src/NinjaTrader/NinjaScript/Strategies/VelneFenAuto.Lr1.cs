/*
 * Builds, runs and reports the LR1 liquidity-reclaim module of VelneFenAuto. Lr1Defaults seeds the
 * user properties, and Lr1Setup copies them through Lr1Params into a DetectorSettings object on a
 * new SweepEngine held in Lr1Engine2. Each bar, Lr1Bar feeds that engine and adds a returned setup
 * to the shared pending-signal list only while the engine is not halted, and Lr1Setup halts it in
 * every mode but OPERA. Lr1After and Lr1Closed drain the engine's trade log and exit fills into
 * the LR1 CSV, the common auto CSV and the NinjaTrader log. RadRender draws a RadView of level
 * lines, off-screen pins and a text block, and the panel methods summarise engine state; every
 * per-bar and report method returns early until Lr1Setup has created the engine.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Windows.Media;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.Auto;
using App.Guard;
using App.Protection;
using App.Trading.Zones;
using Trading3;
using Resources;
using DetectorSettings = App.Guard.DetectorSettings;
#endregion

// Codigo de NinjaTrader 8 (C#)
// NQ-LR1 (Liquidity Reclaim): parametros, motor, panel, dibujo en el grafico
// y registro CSV de la estrategia VelneFenAuto.
//
// Modo REGISTRO (por defecto): la maquina LR1 analiza, dibuja y registra,
// pero su señal NUNCA entra al selector. Solo en OPERA la señal entra al
// selector comun de la cartera.

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		#region NQ-LR1 — parametros
		/// <summary>
		/// Hidden from the property grid, yet it drives two things: OFF switches the detector off
		/// in Lr1Params, and any mode other than OPERA builds the engine halted in Lr1Setup.
		/// </summary>
		[Display(Name = "NQ-LR1: modo", Description = "REGISTRO (por defecto, 3.0.0-rc.1) = la máquina LR1 analiza, dibuja y registra (TalsaTec\\Suite\\Auto\\lr1), pero su señal NUNCA entra al selector: no opera. OPERA (NO VALIDADO) = el 8.º módulo de la cartera: su señal entra al MISMO selector (sin prioridad), riesgo 500 $ 1 NQ → 3 MNQ → BLOCKED_RISK, una posición, límites D3/D7, gestión stop + target estructural. OFF = no hace nada.", Order = 1, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		[Browsable(false)]
		public MpLr1Modo Lr1Modo { get; set; }

		[Display(Name = "LR1: niveles clase A", Description = "PDH/PDL (día Globex completo 18:00–17:00), ONH/ONL (18:00–09:30), swing 15M relevante (2+2 no tomado, últimos N días), equal highs/lows 15M.", Order = 2, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public bool Lr1ClaseA { get; set; }

		[Display(Name = "LR1: niveles clase B", Description = "RTH anterior (09:30–16:00), máx/mín de las sesiones Asia y Europa, OR High/Low (09:30–09:35), swing 5M relevante.", Order = 3, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public bool Lr1ClaseB { get; set; }

		[Display(Name = "LR1: niveles clase C (sin definir en v1.0)", Description = "Liquidez intradía 1M/5M: APAGADA (D10). En v1.0 no genera niveles aunque se active.", Order = 4, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public bool Lr1ClaseC { get; set; }

		/// <summary>
		/// Copied by Lr1Params into DetectorSettings.MinPullbacks and raised to at least 1.
		/// </summary>
		[Range(1, 50)]
		[Display(Name = "LR1: MinSweepTicks", Description = "Profundidad mínima del barrido (ticks más allá del nivel).", Order = 5, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MinSweepTicks { get; set; }

		[Range(0d, 5d)]
		[Display(Name = "LR1: MaxSweepATR", Description = "Profundidad máxima del barrido (× ATR14 M1 de la vela anterior). Más profundo = el nivel se rompe (STRUCTURE_FAILED).", Order = 6, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1MaxSweepAtr { get; set; }

		[Range(0, 20)]
		[Display(Name = "LR1: MaxReclaimBars", Description = "Velas M1 desde el sweep para cerrar de vuelta más allá del nivel (0 = solo la misma vela).", Order = 7, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MaxReclaimVelas { get; set; }

		[Range(0d, 10d)]
		[Display(Name = "LR1: MinDisplacementATR", Description = "Desplazamiento neto mínimo desde el nivel recuperado (× ATR).", Order = 8, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1MinDisplacementAtr { get; set; }

		[Range(0d, 1d)]
		[Display(Name = "LR1: MinImpulseBodyRatio", Description = "Al menos una vela de impulso a favor con Cuerpo/Rango ≥ este valor.", Order = 9, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1MinCuerpoImpulso { get; set; }

		[Range(1, 30)]
		[Display(Name = "LR1: MaxDisplacementBars", Description = "Velas desde el reclaim para el displacement + MSS/BOS 1M.", Order = 10, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MaxDisplacementVelas { get; set; }

		[Range(0d, 100d)]
		[Display(Name = "LR1: PullbackMinPct", Description = "Corrección mínima del displacement (pierna extremo del sweep → extremo del displacement) para aceptar la reacción.", Order = 11, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1PullbackMinPct { get; set; }

		[Range(0d, 100d)]
		[Display(Name = "LR1: PullbackMaxPct", Description = "Corrección máxima del displacement para aceptar la reacción (más profunda = DEEP_RETRACE).", Order = 12, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1PullbackMaxPct { get; set; }

		/// <summary>
		/// The range goes up to 200, above the 100 cap of the other two pullback percentages; the
		/// value is passed on unclamped as MaxThreshold.
		/// </summary>
		[Range(0d, 200d)]
		[Display(Name = "LR1: InvalidateRetracePct", Description = "Corrección que invalida siempre (vuelve casi al extremo del sweep) → DEEP_RETRACE.", Order = 13, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1InvalidaRetrocesoPct { get; set; }

		[Range(0, 40)]
		[Display(Name = "LR1: StopBufferTicks", Description = "Stop = extremo del primer pullback / de la reacción ∓ N ticks (nunca bajo todo el sweep).", Order = 14, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1StopBufferTicks { get; set; }

		[Range(0d, 20d)]
		[Display(Name = "LR1: MinRR", Description = "R:R disponible mínimo hasta el target estructural para EJECUTAR.", Order = 15, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1MinRR { get; set; }

		[Range(0d, 20d)]
		[Display(Name = "LR1: R:R de observación", Description = "Entre este valor y MinRR la señal se REGISTRA como observación (no se ejecuta). Por debajo: RR_INSUFFICIENT.", Order = 16, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1ObservacionMinRR { get; set; }

		[Range(1, 500)]
		[Display(Name = "LR1: RelativeVolumeLookback", Description = "Velas M1 de la media para VolumeRatio (dato / scoring, no filtro).", Order = 17, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1VolRelVelas { get; set; }

		[Range(0d, 10d)]
		[Display(Name = "LR1: RelativeVolumeReference", Description = "Referencia de DisplacementVolumeRatio (se registra si la supera; no es filtro).", Order = 18, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1VolRelReferencia { get; set; }

		[Range(0, 100)]
		[Display(Name = "LR1: equal highs/lows — tolerancia (ticks)", Description = "Dos swings 15M no tomados a ≤ max(N ticks; k × ATR15).", Order = 19, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1EqualTicks { get; set; }

		[Range(0d, 2d)]
		[Display(Name = "LR1: equal highs/lows — tolerancia (× ATR15)", Order = 20, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public double Lr1EqualAtr15 { get; set; }

		[Range(0, 100)]
		[Display(Name = "LR1: equal highs/lows — separación mínima (velas 15M)", Order = 21, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1EqualSepVelas15 { get; set; }

		[Range(1, 10)]
		[Display(Name = "LR1: swing 15M relevante — días", Order = 22, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1Swing15Dias { get; set; }

		[Range(1, 10)]
		[Display(Name = "LR1: swing 5M relevante — días", Order = 23, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1Swing5Dias { get; set; }

		/// <summary>
		/// Kept as text and turned into a time of day by ParseTime inside Lr1Params.
		/// </summary>
		[Display(Name = "LR1: sesión América — inicio (NY)", Description = "D10: inicialmente SOLO la sesión América. Se arman niveles y se barren desde esta hora.", Order = 24, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public string Lr1SesionInicio { get; set; }

		[Display(Name = "LR1: sesión América — fin (NY)", Description = "Al llegar: lo que esté en marcha → SESSION_BLOCKED.", Order = 25, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public string Lr1SesionFin { get; set; }

		[Range(0, 240)]
		[Display(Name = "LR1: sin nuevas entradas en los últimos N min", Order = 26, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1NoAbrirUltimosMin { get; set; }

		[Range(1, 1000)]
		[Display(Name = "LR1: espera máxima del primer pullback (velas)", Description = "Tras el FVG del displacement; si no vuelve → STRUCTURE_FAILED.", Order = 27, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MaxEsperaPullbackVelas { get; set; }

		[Range(1, 500)]
		[Display(Name = "LR1: duración máxima del pullback sin reacción (velas)", Order = 28, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MaxVelasPullback { get; set; }

		[Range(1, 100)]
		[Display(Name = "LR1: velas máximas para la confirmación", Description = "Tras la vela de reacción: romper su High (LONG) / Low (SHORT).", Order = 29, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MaxVelasConfirmacion { get; set; }

		/// <summary>
		/// Reaches the engine as DetectorSettings.IsLocked.
		/// </summary>
		[Display(Name = "LR1: confirmación por CIERRE", Description = "OFF (spec) = basta con que la vela rompa el High/Low de la reacción · ON = tiene que CERRAR más allá.", Order = 30, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public bool Lr1ConfirmarPorCierre { get; set; }

		[Range(1, 100)]
		[Display(Name = "LR1: tamaño mínimo del FVG (ticks)", Order = 31, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public int Lr1MinFvgTicks { get; set; }

		[Display(Name = "LR1: gestión común en SOMBRA (solo registro)", Description = "Registra en el CSV de LR1 cómo habría terminado la operación con la gestión común (BE / lock / trailing). No cambia la operación real.", Order = 32, GroupName = "19. NQ-LR1 · Liquidity Reclaim (v1.0 · valores iniciales SIM)")]
		public bool Lr1SombraGestionComun { get; set; }

		[Display(Name = "NQ-LR1 (niveles, sweep, reclaim, MSS, FVG, pullback, ficha)", Order = 30, GroupName = "16. Gráfico · capas")]
		public bool VisLR1 { get; set; }

		/// <summary>
		/// Derived flag: true only in OPERA mode, so hiding it keeps it from being edited in the
		/// grid.
		/// </summary>
		[Browsable(false)]
		public bool Lr1Activo
		{
			get { return Lr1Modo == MpLr1Modo.OPERA; }
			set { } // sin efecto: el valor deriva de Lr1Modo
		}
		#endregion

		#region NQ-LR1 — motor
		/// <summary>
		/// Read-only view of the engine built by Lr1Setup; it is null before setup runs.
		/// </summary>
		public SweepEngine Lr1Engine { get { return Lr1Engine2; } }

		/// <summary>
		/// Starting values for every LR1 property and for the two LR1 chart settings. Because the
		/// mode starts as REGISTRO, an engine built from these defaults is halted.
		/// </summary>
		private void Lr1Defaults()
		{
			Lr1Modo                = MpLr1Modo.REGISTRO;
			Lr1ClaseA               = true;
			Lr1ClaseB               = true;
			Lr1ClaseC               = false;
			Lr1MinSweepTicks        = 2;
			Lr1MaxSweepAtr          = 0.5;
			Lr1MaxReclaimVelas      = 3;
			Lr1MinDisplacementAtr   = 0.5;
			Lr1MinCuerpoImpulso     = 0.6;
			Lr1MaxDisplacementVelas = 5;
			// With these defaults, a correction of 25 % to 75 % of the displacement is accepted,
			// and 80 % invalidates.
			Lr1PullbackMinPct       = 25;
			Lr1PullbackMaxPct       = 75;
			Lr1InvalidaRetrocesoPct = 80;
			Lr1StopBufferTicks      = 2;
			// Execution needs R:R 2.0 and observation 1.5, so a setup at 1.8 falls in the
			// observation band.
			Lr1MinRR                = 2.0;
			Lr1ObservacionMinRR     = 1.5;
			Lr1VolRelVelas          = 20;
			Lr1VolRelReferencia     = 1.25;
			Lr1EqualTicks           = 2;
			Lr1EqualAtr15           = 0.1;
			Lr1EqualSepVelas15      = 3;
			Lr1Swing15Dias          = 3;
			Lr1Swing5Dias           = 1;
			Lr1SesionInicio         = StringResources.Lr1DefaultSessionStart();
			Lr1SesionFin            = StringResources.Lr1DefaultSessionEnd();
			Lr1NoAbrirUltimosMin    = 30;
			Lr1MaxEsperaPullbackVelas    = 60;
			Lr1MaxVelasPullback     = 20;
			Lr1MaxVelasConfirmacion = 5;
			Lr1ConfirmarPorCierre   = false;
			Lr1MinFvgTicks          = 1;
			Lr1SombraGestionComun   = true;
			VisLR1                  = true;
			Lr1VisMaxNiveles        = 6;
			ColLr1Nivel             = Brushes.DodgerBlue;
		}

		/// <summary>
		/// Maps each LR1 property onto the DetectorSettings field on its assignment, whatever the
		/// field's name suggests, clamping most of them so that negative or zero input cannot reach
		/// the engine.
		/// </summary>
		private DetectorSettings Lr1Params()
		{
			DetectorSettings p = new DetectorSettings();
			p.UseDisplacement = Lr1Modo != MpLr1Modo.OFF; // en REGISTRO sigue corriendo
			p.UseStructure = Lr1ClaseA; p.UseMomentum = Lr1ClaseB; p.UseRiskCheck = Lr1ClaseC;
			// Clamps keep counts at least 1 and ratios non-negative; for example, a
			// Lr1MaxReclaimVelas of -2 becomes 0.
			p.MinPullbacks = Math.Max(1, Lr1MinSweepTicks);
			p.PullbackRatio = Math.Max(0, Lr1MaxSweepAtr);
			p.MaxPullbackBars = Math.Max(0, Lr1MaxReclaimVelas);
			p.MinRetraceRatio = Math.Max(0, Lr1MinDisplacementAtr);
			// Clamped into [0, 1]: 1.3 becomes 1 and -0.2 becomes 0.
			p.MaxRetraceRatio = Math.Max(0, Math.Min(1, Lr1MinCuerpoImpulso));
			p.MinBarsBetween = Math.Max(1, Lr1MaxDisplacementVelas);
			// The three pullback percentages are passed through unclamped; only their Range
			// attributes bound them.
			p.LowerThreshold = Lr1PullbackMinPct;
			p.UpperThreshold = Lr1PullbackMaxPct;
			p.MaxThreshold = Lr1InvalidaRetrocesoPct;
			p.MinRiskReward = Math.Max(0, Lr1StopBufferTicks);
			p.RiskRewardMin = Lr1MinRR;
			p.RiskRewardTarget = Lr1ObservacionMinRR;
			p.LookbackBars = Math.Max(1, Lr1VolRelVelas);
			p.StopBufferRatio = Lr1VolRelReferencia;
			p.ConfirmBars = Math.Max(0, Lr1EqualTicks);
			p.TolerancePct = Math.Max(0, Lr1EqualAtr15);
			p.SwingWindow = Math.Max(0, Lr1EqualSepVelas15);
			p.SwingStrength = Math.Max(1, Lr1Swing15Dias);
			p.MinSwingSize = Math.Max(1, Lr1Swing5Dias);
			// 09:30 and 16:00 are the fallback times handed to ParseTime for the start and end
			// strings.
			p.SessionOpen = ParseTime(Lr1SesionInicio, new TimeSpan(9, 30, 0));
			p.SessionClose = ParseTime(Lr1SesionFin, new TimeSpan(16, 0, 0));
			p.NewsBlackoutMinutes = Math.Max(0, Lr1NoAbrirUltimosMin);
			p.MaxHoldMinutes = Math.Max(1, Lr1MaxEsperaPullbackVelas);
			p.MaxTrades = Math.Max(1, Lr1MaxVelasPullback);
			p.MaxDailyLosses = Math.Max(1, Lr1MaxVelasConfirmacion);
			p.IsLocked = Lr1ConfirmarPorCierre;
			p.MaxOpenPositions = Math.Max(1, Lr1MinFvgTicks);
			p.EnableLogging = Lr1SombraGestionComun;
			return p;
		}

		/// <summary>
		/// Builds a fresh engine each time it is called, which replaces any previous Lr1Engine2
		/// together with its state. It also wires the callbacks the engine uses for level samples,
		/// live levels, trade records and chart visuals.
		/// </summary>
		private void Lr1Setup(double tick)
		{
			LevelResolver resolver = new LevelResolver();
			resolver.tick = tick;
			resolver.strategy = this;
			// IsHalted is fixed here from the mode, so a later change of Lr1Modo takes effect only
			// after Lr1Setup runs again. Risk, point values and contract limits come from
			// RiesgoUsd and the auto object at this moment.
			Lr1Engine2 = new SweepEngine { TickSize = resolver.tick,
			                               Config = Lr1Params(),
			                               IsHalted = Lr1Modo != MpLr1Modo.OPERA,
			                               RiskCapPoints = RiesgoUsd,
			                               PointValue = auto.PointValue,
			                               ScaleFactor = auto.AlternatePointValue,
			                               ScaleContracts = auto.MaxContractsNq,
			                               AllowScaling = auto.AllowScaling };
			Lr1Engine2.SampleCallback = new SweepEngine.SampleHandler(resolver.Resolve);
			// The lambda reads levels from brain each time the engine calls it, so it sees current
			// values rather than a snapshot taken at setup.
			Lr1Engine2.LevelSource = () => ChartValueReader.ReadLevels(brain);
			Lr1Engine2.TradeRecorder = auto.TradePrototype;
			// The visual callback is attached only when a visual layer already exists when setup
			// runs.
			if (VisualLayer != null)
				VisualLayer.ReportCallback = (f, te) => PullbackVisualizer.AddPullbackVisuals(f, te, Lr1Engine2, VisLR1, Lr1VisMaxNiveles, VisualLayer);
			// Prints the mode, the settings description and the shadow-management flag once per
			// setup.
			Print(StringResources.Lr1SetupPrefix() + Lr1ModoTexto() + StringResources.Separator() + Lr1Engine2.Config.DescribeSettings()
				+ StringResources.Lr1SetupShadowLabel() + (Lr1SombraGestionComun ? StringResources.Lr1ShadowOn() : StringResources.Empty())
				+ StringResources.Lr1SetupSuffix());
		}

		/// <summary>
		/// Per-bar entry point for LR1; tl is not used in the body.
		/// </summary>
		private void Lr1Bar(SessionContext o, DateTime tl)
		{
			// Skips bars before setup, bars without a session context, and bars whose fourth bar
			// index is not yet positive.
			if (Lr1Engine2 == null || o == null || o.CurrentBar.Quaternary <= 0) return;
			// Refreshed on every bar, so a change of auto.AllowScaling after setup still reaches
			// the engine.
			Lr1Engine2.AllowScaling = auto.AllowScaling;
			Trading3.TradeSetup setup = Lr1Engine2.ProcessBar(o.CurrentTime, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary, o.CurrentBar.Quaternary, o.CurrentBar.Quinary, o, levels);
			// solo en OPERA la señal entra al selector
			if (setup != null && !Lr1Engine2.IsHalted) auto.PendingSignals.Add(setup);
		}

		/// <summary>
		/// Runs after the bar's commands are known. It syncs the engine with order state, then
		/// routes each logged event to the CSVs and the log; with virt set, nothing is written.
		/// </summary>
		private void Lr1After(SessionContext o, List<TradeCommand> cmds, bool virt)
		{
			if (Lr1Engine2 == null) return;
			// Sync runs first so that the trade log read below reflects the commands of this bar.
			Lr1Engine2.SyncOrderState(o.CurrentTime, auto, cmds);
			if (Lr1Engine2.tradeLog.Count == 0) return;
			foreach (AlertInfo ev in Lr1Engine2.tradeLog)
			{
				// The loop still walks the log when virt is true, but it writes nothing.
				if (virt) continue;
				Lr1Write(ev.Detail);
				// Every event reaches the LR1 CSV, but events without a source setup, or with
				// either of the two silent titles, stop here and never reach the common CSV or the
				// log.
				if (ev.Source == null || ev.Title == StringResources.Lr1SilentTitleA() || ev.Title == StringResources.Lr1SilentTitleB()) continue;
				App.Guard.TradeSetup s = ev.Source;
				// Writes one row to the common auto CSV in the shared execution-row layout; NaN
				// and empty strings fill the columns LR1 does not supply, and the order key falls
				// back to the setup title when it is empty.
				AutoWrite(StringResources.AutoCsvKind(), StringResources.AutoCsvEvent(),
					AutoTrader.BuildExecutionRow(ev.Time, StringResources.Lr1RowSource(), StringResources.Lr1ModelName(), s.Direction, 0, ev.Title, s.ExecutionNote,
						s.OrderKey.Length > 0 ? s.OrderKey : s.Title, s.SignalClose, s.StopPrice, s.ExternalForecast, s.RiskRatio, double.NaN, s.ExpectedRatio,
						s.RiskCode, s.RiskTier, s.Order != null || s.InRiskBand, s.WasExecuted,
						ev.Symbol.Length > 0 ? ev.Symbol + StringResources.Separator() + ev.Message : ev.Message,
						s.WasOverridden, s.ExecutionTag, StringResources.Empty(), StringResources.Empty(), double.NaN, double.NaN, double.NaN,
						StringResources.Empty(), double.NaN, double.NaN));
				// Only live events go to the NinjaTrader log, prefixed long or short by the sign
				// of Direction.
				if (State == State.Realtime)
					Log(StringResources.Lr1LogTag(), (s.Direction > 0 ? StringResources.Lr1LongPrefix() : StringResources.Lr1ShortPrefix()) + ev.Title
						+ StringResources.Separator() + s.Level.Label + (ev.Message.Length > 0 ? StringResources.Separator() + ev.Message : StringResources.Empty()));
			}
		}

		/// <summary>
		/// Called when a position closes; it turns the exit into an LR1 CSV row only for positions
		/// whose StatusNote carries the LR1 model name.
		/// </summary>
		private void Lr1Closed(TradePosition t, DateTime te, double exitPx, string exitReason, double finalR, double pnl, int q, double pv)
		{
			if (Lr1Engine2 == null || t == null || t.StatusNote != StringResources.Lr1ModelName()) return;
			// Excursions are given in R: MaxFavorable 30 with RiskPerUnit 10 gives 3.0. A
			// RiskPerUnit of 0 or less gives NaN instead of dividing.
			string fila = Lr1Engine2.RecordExitFill(t.ExitTag, te, exitPx, exitReason, finalR, pnl,
				t.RiskPerUnit > 0 ? t.MaxFavorable / t.RiskPerUnit : double.NaN,
				t.RiskPerUnit > 0 ? t.MaxAdverse / t.RiskPerUnit : double.NaN);
			// The engine returns null when it has no row for this exit tag, and then nothing is
			// written.
			if (fila != null) Lr1Write(fila);
		}
		#endregion

		#region NQ-LR1 — dibujo en el grafico
		/// <summary>
		/// Draws the RadView onto the chart panel with SharpDX. Each line is drawn in one of three
		/// ways: as a zone rectangle or dashed line when visible, as a pin stacked at the top or
		/// bottom edge when off-screen, or not at all when filtered out. A summary block is then
		/// drawn in the lower-left corner.
		/// </summary>
		void RadRender(ChartControl cc, ChartScale cs)
		{
			RadView v = radView;
			if (v == null || !radGraf || ChartBars == null) return;
			// Scale factor for text sizes and spacing; for example, VisTextoPct 120 gives f = 1.2
			// and a row height ox of 15.6.
			float f = VisTextoPct / 100f;
			float x0 = (float)ChartPanel.X, x1 = (float)(ChartPanel.X + ChartPanel.W);
			float y0 = (float)ChartPanel.Y, y1 = (float)(ChartPanel.Y + ChartPanel.H);
			// Time of the first visible bar; lines that start earlier are drawn from the left
			// edge.
			DateTime tl = ChartBars.GetTimeByBarIdx(cc, ChartBars.FromIndex);
			SharpDX.DirectWrite.TextFormat fn = DxFont(9f * f, false), fb = DxFont(9.5f * f, true);
			SharpDX.Direct2D1.SolidColorBrush bg = DxBrush(Brushes.Black, 0.62f);
			bool pl = VisOn(StringResources.VisRawFilter()), pt = VisOn(StringResources.VisTextFilter()),
			     pb = VisOn(StringResources.VisBlockFilter()), pf = VisOn(StringResources.VisSwipeFilter());
			// en Compacto no se pintan pines, etiquetas ni el bloque: solo en Completo
			bool completo = suitePanelMode == ScPanelMode.Completo;
			// Compact mode turns off text pins and the block, while plain lines and candidate
			// lines can still show.
			if (!completo) { pt = false; pf = false; }
			float ox = 13f * f, bx = x0 + 380f * f; int nl = 0, nr = 0;
			foreach (RadView.LevelLine l in v.Lines)
			{
				bool cand = l.Tag.StartsWith(StringResources.RadCandidatePrefix(), StringComparison.Ordinal);
				// Candidate lines depend only on the block filter; other lines need the raw or
				// text filter.
				if (cand ? !pb : (!pl && !pt)) continue;
				SolidColorBrush cb = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(l.Red * 255f), (byte)(l.Green * 255f), (byte)(l.Blue * 255f)));
				float yT = cs.GetYByValue(l.Zone ? l.Hi : l.Price), yB = cs.GetYByValue(l.Zone ? l.Lo : l.Price);
				// Off-screen means the whole line or zone lies above the top edge or below the
				// bottom edge.
				bool off = yB < y0 || yT > y1;
				if (off && !cand) // pin persistente visible aun cuando el origen sale de pantalla
				{
					if (!pt) continue;
					bool arriba = yB < y0;
					// Top pins count down from the top edge and bottom pins count up from the
					// bottom edge. With f = 1, the first top pin sits at y0+4 and the second at
					// y0+17, while the first bottom pin sits at y1-17 because nr is incremented
					// before use.
					float yy = arriba ? y0 + 4 + nl++ * ox : y1 - 4 - (++nr) * ox;
					SharpDX.RectangleF pr = new SharpDX.RectangleF(bx, yy, 420f * f, ox - 1f);
					RenderTarget.FillRectangle(pr, bg);
					// The first two characters of the label are replaced by the up or down pin
					// marker, so labels are expected to be at least two characters long.
					RenderTarget.DrawText((arriba ? StringResources.RadPinUp() : StringResources.RadPinDown()) + l.Text.Substring(2), fn, pr, DxBrush(cb, 1f),
						SharpDX.Direct2D1.DrawTextOptions.Clip);
					continue;
				}
				if (off) continue;
				if (!cand && !pl) continue;
				// A line starts at its own time when that time is on screen, never left of the
				// panel edge.
				float px0 = l.LocalTime < tl ? x0 : Math.Max(x0, (float)cc.GetXByTime(l.LocalTime));
				// Dimmed lines use 0.35 opacity for strokes against 0.85, and their zones use 0.06
				// fill against 0.14.
				float va = l.Dim ? 0.35f : 0.85f;
				if (l.Zone)
				{
					// Zones get a minimum width of 2 and height of 1 pixels so that thin zones
					// stay visible.
					SharpDX.RectangleF rc = new SharpDX.RectangleF(px0, Math.Min(yT, yB), Math.Max(2f, x1 - px0), Math.Max(1f, Math.Abs(yB - yT)));
					RenderTarget.FillRectangle(rc, DxBrush(cb, l.Dim ? 0.06f : 0.14f));
					RenderTarget.DrawRectangle(rc, DxBrush(cb, va), 1f);
				}
				else
				{
					RenderTarget.DrawLine(new SharpDX.Vector2(px0, yT), new SharpDX.Vector2(x1, yT), DxBrush(cb, va), 1f, DxStroke(MpVisDash.Discontinua));
				}
				// Labels sit just above the line, right-aligned in a 328-pixel box at the panel's
				// right edge, and only in Completo mode.
				if (completo)
					RenderTarget.DrawText(l.Text, fn, new SharpDX.RectangleF(Math.Max(px0, x1 - 330f * f), Math.Min(yT, yB) - 13f * f, 328f * f, 12f * f), DxBrush(cb, 1f),
						SharpDX.Direct2D1.DrawTextOptions.Clip);
			}
			if (pf && v.Block.Count > 0) // bloque del SWIPE
			{
				float bw = 430f * f, bh = v.Block.Count * ox + 6f, bx2 = x0 + 8f, by = y1 - bh - 8f - (nr>0?0:0);
				RenderTarget.FillRectangle(new SharpDX.RectangleF(bx2 - 4f, by - 3f, bw + 8f, bh), bg);
				// Colours the block's first row by the regime text; any unmatched regime is drawn
				// in gray.
				SolidColorBrush rb = v.Regime == StringResources.RadRegimeLong() ? Brushes.LimeGreen : v.Regime == StringResources.RadRegimeShort() ? Brushes.OrangeRed : v.Regime == StringResources.RadRegimeNeutral() ? Brushes.DeepSkyBlue : v.Regime == StringResources.RadRegimeNoOp() ? Brushes.Gold : Brushes.Gray;
				for (int i = 0; i < v.Block.Count; i++)
					RenderTarget.DrawText(v.Block[i], i == 0 ? fb : fn, new SharpDX.RectangleF(bx2, by + i * ox, bw, ox),
						DxBrush(i == 0 ? rb : Brushes.Gainsboro, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
			}
		}
		#endregion

		#region NQ-LR1 — panel y registro CSV
		/// <summary>
		/// Fills the panel text and colour code from the engine and returns false only before
		/// setup. Colour 4 means some trade is in progress with a state value of 11 or more, 2
		/// means some trade is in progress, and 0 means none is.
		/// </summary>
		private bool Lr1PanelRow(out string text, out int color)
		{
			text = StringResources.Empty();
			color = 0;
			if (Lr1Engine2 == null) return false;
			// The mode name is shown as a prefix only when the mode is not OPERA.
			text = (Lr1Modo == MpLr1Modo.OPERA ? StringResources.Empty() : Lr1ModoTexto() + StringResources.Separator()) + Lr1Engine2.GetSummary();
			color = Lr1Engine2.activeTrades.Exists(m => (int)m.State >= 11 && m.InProgress) ? 4
			      : Lr1Engine2.activeTrades.Exists(m => m.InProgress) ? 2 : 0;
			return true;
		}

		/// <summary>
		/// Adds the LR1 section to the scan report, then appends the Cand23 sections and the status
		/// rows.
		/// </summary>
		private void SuiteCcExtraSections(ScanReportBuilder b)
		{
			if (b == null) return;
			b.AddSection(StringResources.Lr1SectionTitle());
			// Before setup, the section holds a single inactive line and the other sections are
			// not added.
			if (Lr1Engine2 == null) { b.AddLine(StringResources.Lr1Label(), StringResources.Lr1EngineInactive()); return; }
			string filaLr1; int colorLr1;
			// The return value can be ignored here because the engine is known to exist at this
			// point.
			Lr1PanelRow(out filaLr1, out colorLr1);
			b.AddLine(StringResources.Lr1Label(), Lr1ModoTexto(), Lr1Modo == MpLr1Modo.OPERA ? 1 : 0);
			b.AddLine(StringResources.Lr1StateLabel(), filaLr1, colorLr1);
			// The counters line shows the signal count, the suppressed count and the count of one
			// named event key.
			b.AddLine(StringResources.Lr1CountersLabel(), Lr1Engine2.SignalCount + StringResources.Lr1SignalsSuffix() + Lr1Engine2.SuppressedCount
				+ StringResources.Lr1SuppressedSuffix() + Lr1Engine2.GetEventCount(StringResources.Lr1EventKey()));
			b.AddLine(StringResources.Lr1RulesLabel(), Lr1Engine2.Config.DescribeSettings());
			b.AddLine(StringResources.Lr1ManagementLabel(), StringResources.Lr1ManagementText() + (Lr1SombraGestionComun ? StringResources.Lr1ShadowActive() : StringResources.Empty()));
			Cand23CcSections(b);
			BuildStatusRows(b);
		}

		// Registro CSV por cuenta e instrumento; solo en tiempo real.
		private void Lr1Write(string line)
		{
			// Outside real time, and for null or empty lines, nothing is written.
			if (State != State.Realtime || string.IsNullOrEmpty(line)) return;
			try
			{
				// Files go under the NinjaTrader user data folder, in a fixed chain of subfolders.
				string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.DataFolderRoot(), StringResources.DataFolderSuite(),
					StringResources.DataFolderAuto(), StringResources.DataFolderLr1());
				StringBuilder safe = new StringBuilder();
				string raw = (Account != null ? Account.Name : StringResources.UnknownName()) + StringResources.NameJoiner()
					+ (MainInst != null ? MainInst.FullName : StringResources.UnknownName());
				// Every character of the account and instrument name other than a letter, digit,
				// '-' or '_' becomes '_'; for example, a space in "A B" gives "A_B".
				foreach (char ch in raw)
					safe.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
				// The helper receives the CSV header together with the line to append.
				Utf8FileHelper.AppendLine(Path.Combine(dir, StringResources.Lr1FilePrefix() + safe + StringResources.CsvExtension()), StringResources.Lr1CsvHeader(), line);
			}
			catch
			{
				// el registro nunca interrumpe la estrategia
			}
		}

		/// <summary>
		/// Any value other than OPERA or REGISTRO is reported as OFF.
		/// </summary>
		private string Lr1ModoTexto()
		{
			if (Lr1Modo == MpLr1Modo.OPERA) return StringResources.ModeOpera();
			if (Lr1Modo == MpLr1Modo.REGISTRO) return StringResources.ModeRegistro();
			return StringResources.ModeOff();
		}
		#endregion
	}
}

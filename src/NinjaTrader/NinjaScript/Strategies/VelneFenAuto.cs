/*
 * Runs the strategy's lifecycle through NinjaTrader's OnStateChange and turns user inputs into
 * configured engine objects in a fixed order. SetDefaults gives every input its starting value.
 * Configure adds 1-minute series for the chart instrument, the three companion index contracts, an
 * optional micro contract and any further series, all numbered by one shared cursor. DataLoaded
 * builds the signal, VWAP, opening-range, schedule and trade objects and copies the inputs into
 * them. Historical and Realtime attach the panel and go live, and Terminated releases what the
 * earlier states registered. Forward-test mode replaces several user inputs with fixed values.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using VelneFenLib;
using VelneFenLib.Auto;
using Licensing;
using Trading3;
using App.Protection;
using App.Trading.Zones;
using Resources;
using StrategySettings = Licensing.StrategySettings;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		protected override void OnStateChange()
		{
			// Called before any branch, so every transition is traced, Terminated included.
			RecTraceState();
			if (State == State.SetDefaults)
			{
				Description	= @"VelneFen Auto 3.0.0.35 - · activo";
				Name		= "VelneFenAuto";
				Calculate					= Calculate.OnBarClose;
				EntriesPerDirection			= 1;
				EntryHandling				= EntryHandling.AllEntries;
				IsExitOnSessionCloseStrategy= true;
				ExitOnSessionCloseSeconds	= 60;
				IsFillLimitOnTouch			= false;
				MaximumBarsLookBack			= MaximumBarsLookBack.Infinite;
				OrderFillResolution			= OrderFillResolution.High;
				Slippage					= 0;
				// WaitUntilFlat holds off live orders until the historical virtual position is
				// flat.
				StartBehavior				= StartBehavior.WaitUntilFlat;
				TimeInForce					= TimeInForce.Gtc;
				TraceOrders					= false;
				RealtimeErrorHandling		= RealtimeErrorHandling.StopCancelClose;
				StopTargetHandling			= StopTargetHandling.ByStrategyPosition;
				BarsRequiredToTrade			= 0;
				// A fresh instance per optimization iteration keeps field state from carrying
				// between runs.
				IsInstantiatedOnEachOptimizationIteration	= true;
				LicenseId			= "";
				LicenseKey			= "";
				ForwardTest			= false;
				ForwardOrdenesSim	= false;
				ContratoMNQ			= "";
				FtPerdidaMaxDiaSim	= 1500;
				FtPruebaMnq			= false;
				FtSimAlcance = MpFtAlcance.LosOchoCandidatos;
				Modo				= MpAutoModo.Automatico;
				PermitirCuentaReal	= false;
				AutomatizacionAlArrancar = false;
				Direccion		= MpDireccion.Ambos;
				Anticipacion	= MpAnticipacion.Normal;
				// DataLoaded clamps this into the 0–100 range before handing it to the trader.
				ScoreMinimo		= 60;
				SimSinIntermercado = true;
				SetupApertura	= true;
				Setup1Modalidad	= MpModalidadRuptura.Confirmacion;
				Setup1VelasRuptura	= 5;
				SetupApertura5	= true;
				Setup2Modalidad	= MpModalidadRuptura.Retest;
				ConfluenciaAperturaBloquea = false;
				EntradaMercado	= true;
				SimMinimo1Contrato = true;
				Patron1	= true;
				Patron2	= true;
				Patron3	= true;
				Patron4	= true;
				Patron5	= true;
				Patron6	= true;
				Patron7	= true;
				Patron8	= true;
				Setup10			= true;
				Setup10Hasta	= @"15:30";
				SetupV2			= true;
				SetupV3			= true;
				SetupV4			= true;
				SetupV4Tf		= 5;
				SetupV5			= true;
				SetupV5Ejecucion = MpEjecucion.Ambas;
				SetupV3Ejecucion = MpEjecucion.Ninguna;
				Ret2Patron1		= true;
				Ret2Setup3		= true;
				Ret2Setup4		= true;
				OneShotE1		= true;
				OneShotE2		= true;
				OneShotE3A		= true;
				GestionF25En = "";
				SelectorComoFiltro = false;
				LimitesPorSesion = true;
				ModoVolatilidad = MpVolMode.NewsOnly;
				FiltroVolatilidadEn = "";
				SetupV6			 = true;
				SetupV7			 = true;
				SetupV7Ejecucion = MpEjecucion.Ambas;
				Escalado = false;
				MaxTramos = 3;
				PatronesNyHasta	= @"23:30";
				MotorExigirCasillas = false;
				SetupMotor = true;
				SetupVwap  = true;
				SetupPoc   = true;
				SetupZona  = true;
				SetupRupturaTren       = true;
				SetupRupturaEstructural= true;
				ModalidadRuptura = MpModalidadRuptura.Retest;
				SetupReversion		   = true;
				RiesgoReversionPct	   = 100;
				RiesgoUsd				= 500;
				MaxContratos			= 2;
				PerdidaMaxDia			= 1000;
				MaxOperacionesDia			= 5;
				MaxOperacionesSesion		= 0;
				MaxLargosDia				= 0;
				MaxCortosDia				= 0;
				// Later clamped to 1–5 for both EntriesPerDirection and MaxConcurrentTrades.
				MaxSimultaneas				= 1;
				NuevaEntradaTrasCerrar	= true;
				MaxPerdidasSeguidas		= 2;
				BloqueoReaperturaMin	= 30;
				ContratosModo			= MpContratosModo.NqOMnq;
				ContratosFijos			= 1;
				StopModo				= MpStopModo.Estructural;
				StopTicks				= 40;
				ObjetivoModo			= MpObjetivoModo.Ninguno;
				ObjetivoTicks			= 80;
				ObjetivoR				= 2.0;
				BreakEven				= true;
				BreakEvenEnTicks		= false;
				BeTicks					= 40;
				BeOffsetTicks		= 2;
				Trailing				= true;
				FiltroVolatilidad		= true;
				MultiplicadorVolatilidad = 3.0;
				BloqueoVolatilidadMin	= 15;
				SesionAsia				= true;
				SesionEuropa			= true;
				SesionAmerica			= true;
				CerrarAlTerminarSesion	= false;
				// These helper calls set inputs that are declared elsewhere in the class, so they
				// take part in the same SetDefaults pass.
				SkinDefaults();
				Horario		= MpHorario.PorSesiones;
				OperarDesde		= @"09:31";
				OperarHasta		= @"15:30";
				CerrarA			= @"15:55";
				VelasOrdenValida= 2;
				NoAbrirAntesCierreMin = 15;
				CerrarAntesCierreMin	= 5;
				CerrarAntesMantenimiento = true;
				RiesgoFueraNYPct		= 100;
				AnclajeVwap	= MpAnclajeVwap.Automatico;
				BeR						= 1.0;
				TrailInicioR			= 2.0;
				Parcial					= false;
				ParcialR				= 2.0;
				ProfitLock			= true;
				ProfitLockR				= 1.5;
				ProfitLockAsegura		= 0.5;
				TrailModo				= MpTrailModo.Hibrido;
				TrailAtr				= 1.5;
				ModoEscalado			= MpScaleMode.SoloEnBeneficio;
				FiltroNoticias			= MpNewsModo.Completo;
				MinutosAntesNoticia		= -1;
				MinutosDespuesNoticia	= -1;
				NuevaEstructuraTrasNoticia = true;
				AperturaVelas	= 5;
				AperturaHasta	= @"12:00";
				AperturaContinuacion = false;
				AperturaStop	= MpOpenStop.PrimeraVela;
				AperturaRetestMin = 30;
				AperturaHora	= @"09:30";
				AperturaEuropa	= false;
				AperturaEuropaHora	= @"03:00";
				AperturaAsia	= false;
				AperturaAsiaHora	= @"20:00";
				AperturaOtrasMin = 90;
				FiltroEstructura3m = true;
				ContratoES				= "";
				ContratoRTY				= "";
				ContratoYM				= "";
				MostrarPanel			= true;
				MarcasDolar				= true;
				PanelEscala 			= 100;
				PanelAncho				= 330;
				ReservarMargenDerecho	= true;
				DetallesPanel			= false;
				RegistrarHistorico		= false;
				OlvidarLicenciaGuardada = false;
				IzeModo = MpIzeRegModo.REGISTRO;
				O5Rebreak = true;
				O5NoAbrirUltimosMin = 30;
				SelTolRR				= 0.2;
				SelTolPotPct			= 10;
				Lr1Defaults();
				Cand23Defaults();
				VisMostrar			= true;
				VisEstados			= true;
				VisOS1				= true;
				VisS7				= true;
				VisP12R				= true;
				VisS42R				= true;
				VisP4				= true;
				VisIZE				= true;
				VisO5				= true;
				VisFvg1				= true;
				VisFvg5				= true;
				VisFvg15			= true;
				VisZonas			= true;
				VisAnalisis			= true;
				VisFichas			= true;
				VisSelector			= true;
				VisEtiquetas		= true;
				VisMaxFvg			= 6;
				VisMaxZonas			= 8;
				VisMaxFichas		= 4;
				ColVigilado			= Brushes.SlateGray;
				ColFormando			= Brushes.Gold;
				ColLong				= Brushes.LimeGreen;
				ColShort			= Brushes.Red;
				ColConsumido		= Brushes.DimGray;
				ColInvalidado		= Brushes.MediumPurple;
				ColOR				= Brushes.DeepSkyBlue;
				ColFvgAlcista		= Brushes.SeaGreen;
				ColFvgBajista		= Brushes.IndianRed;
				ColZonaA			= Brushes.DarkOrange;
				ColZonaB			= Brushes.Goldenrod;
				ColZonaC			= Brushes.Silver;
				ColAnalisis			= Brushes.Gray;
				ColEntrada			= Brushes.WhiteSmoke;
				ColStop				= Brushes.OrangeRed;
				ColTarget			= Brushes.MediumSeaGreen;
				VisGrosor			= 1;
				VisOpacidadZonas	= 18;
				VisTextoPct			= 100;
				VisLineaNiveles		= MpVisDash.Solida;
				VisLineaInvalidado	= MpVisDash.Puntos;
				ForceCleanPortfolio();
				ModosDefaults();
			}
			else if (State == State.Configure)
			{
				// The template and mode reconciliation run before any input is read in this
				// branch, so every value below already reflects their adjustments.
				ForceCleanPortfolio();
				ApplySetupTemplate();
				ModosReconcile();
				// Replaces the SetDefaults value of true. Session-close exit stays on only for
				// Globex hours or when closing before maintenance is requested.
				IsExitOnSessionCloseStrategy = Horario == MpHorario.Globex || CerrarAntesMantenimiento;
				// Example: MaxSimultaneas 0 gives 1, 3 stays 3, and 8 gives 5.
				EntriesPerDirection	= Math.Max(1, Math.Min(5, MaxSimultaneas));
				// UniqueEntries applies the EntriesPerDirection limit to each entry signal name
				// separately. It replaces the AllEntries default.
				EntryHandling		= EntryHandling.UniqueEntries;
				// The chart instrument at 1 minute becomes series index 1. Mapping it to market 0
				// ties it to the same market as the primary series.
				AddDataSeries(BarsPeriodType.Minute, 1);
				bipToMarket[1] = 0;
				// Falls back to the name "NQ" when no instrument is attached yet.
				seriesName[0]	= Instrument != null ? Instrument.FullName : "NQ";
				// Slot 0 is a placeholder, so indexes 1–3 line up with the market numbers used by
				// seriesName, seriesMissing and AutoContract.
				string[] extra = { "", ContratoES, ContratoRTY, ContratoYM };
				int bipCursor = 2;
				for (int i = 1; i < 4; i++)
				{
					// A blank input lets AutoContract pick the contract for that market. Typed
					// names are trimmed.
					string c = string.IsNullOrWhiteSpace(extra[i]) ? AutoContract(i) : extra[i].Trim();
					seriesName[i] = c;
					bool ok = false;
					// An exception from the lookup or a null instrument both count as not found.
					try { ok = !string.IsNullOrEmpty(c) && NinjaTrader.Cbi.Instrument.GetInstrument(c, false) != null; }
					catch { ok = false; }
					// A missing market is flagged and skipped without advancing the cursor, so
					// series indexes stay contiguous. Example: if the RTY slot is missing, ES gets
					// series 2 mapped to market 1, and YM gets series 3 mapped to market 3.
					if (!ok) { seriesMissing[i] = true; continue; }
					AddDataSeries(c, BarsPeriodType.Minute, 1);
					bipToMarket[bipCursor] = i;
					bipCursor++;
				}
				// The micro contract series is needed for simulated forward-test orders, or when
				// NQ-or-MNQ sizing runs on an NQ chart.
				if ((ForwardTest && ForwardOrdenesSim)
					|| (ContratosModo == MpContratosModo.NqOMnq && IsNqRoot()))
				{
					string fCon = string.IsNullOrWhiteSpace(ContratoMNQ) ? AutoContractRoot("MNQ") : ContratoMNQ.Trim();
					bool fOk = false;
					try { fOk = !string.IsNullOrEmpty(fCon) && NinjaTrader.Cbi.Instrument.GetInstrument(fCon, false) != null; }
					catch { fOk = false; }
					if (fOk)
					{
						AddDataSeries(fCon, BarsPeriodType.Minute, 1);
						// Takes the next free series index. Later code treats a value above zero
						// as the micro series being present.
						mnqPositionIndex = bipCursor++;
						ftMnqName = fCon;
					}
					else { ftMnqName = "FALTA (" + fCon + ")"; }
				}
				// The cursor is passed by reference so any series added here continue the
				// numbering after those above. It has to stay the last series-adding step.
				Ctx2Configure(ref bipCursor);
			}
			else if (State == State.DataLoaded)
			{
				// The instrument tick size is reused as the minimum price step in every engine
				// built below.
				double tickArea = TickSize;
				// Keeps 20 as the point value when reading it from the master instrument throws.
				double pointValueArea = 20;
				try { pointValueArea = Instrument.MasterInstrument.PointValue; } catch { }
				mainInst = Instrument;
				bool fwT = ForwardTest;
				if (fwT)
					{
					ftDiffs = FtFichaDiffs();
					}
				// Signal reversal is set for forward test, Globex hours and session-based hours,
				// and cleared for any other schedule mode.
				bool noPerdeTiempo = fwT || Horario == MpHorario.Globex || Horario == MpHorario.PorSesiones;
				// The session window here is fixed at 09:30–16:00 and does not follow the schedule
				// inputs.
				StrategyConfig		= new StrategySettings {
					PullbackRatio = tickArea, SessionStart = new TimeSpan(9, 30, 0), SessionEnd = new TimeSpan(16, 0, 0),
					UseVolumeFilter = true, ReverseSignals = noPerdeTiempo,
					MinSignalsPerDay = 5, AtrPeriod = 14, CooldownBars = 2 };
				engine	= new TrendSignalEngine(StrategyConfig, null);
				etTimeZone	= FindEasternTz();
				// Forward test pins the opening to 09:30. Otherwise AperturaHora is parsed, with
				// 09:30 as the fallback.
				TimeSpan apOpen = fwT ? new TimeSpan(9, 30, 0) : ParseTime(AperturaHora, new TimeSpan(9, 30, 0));
				// Primary opening tracker, used by setup 1: levels from the first bar, strict
				// continuation only in Confirmacion mode, and invalidation after
				// Setup1VelasRuptura bars. Forward test builds it with LabOpening instead.
				OpeningRangeTracker ops = fwT ? LabOpening(tickArea, false) : new OpeningRangeTracker {
					MinTick = tickArea, SessionStart = apOpen,
					Anticipation = Anticipacion,
					OpeningBarCount = AperturaVelas,
					LevelMode = MpOpenLevel.PrimeraVela,
					UseStrictContinuation = Setup1Modalidad == MpModalidadRuptura.Confirmacion,
					InvalidationBarLimit = Setup1VelasRuptura,
					SessionEnd = ParseTime(AperturaHasta, new TimeSpan(11, 0, 0)),
					AllowImmediateContinuation = AperturaContinuacion,
					StopMode = AperturaStop, MaxRetestMinutes = AperturaRetestMin
					};
				// Forward test forces automatic VWAP anchoring and turns the 3-minute structure
				// filter on, whatever the inputs say.
				brain	= new AnchoredVwapEngine(StrategyConfig, pointValueArea,
					fwT ? MpAnclajeVwap.Automatico : AnclajeVwap, fwT || FiltroEstructura3m, ops);
				// Secondary tracker, used by setup 2: it works on the whole opening range and
				// checks whether the range is still forming.
				brain.SecondaryAnchor = fwT ? LabOpening(tickArea, true) : new OpeningRangeTracker {
					MinTick = tickArea, SessionStart = apOpen,
					Anticipation = Anticipacion,
					OpeningBarCount = AperturaVelas,
					LevelMode = MpOpenLevel.Rango,
					CheckRangeForming = true,
					UseStrictContinuation = Setup2Modalidad == MpModalidadRuptura.Confirmacion,
					SessionEnd = ParseTime(AperturaHasta, new TimeSpan(11, 0, 0)),
					StopMode = AperturaStop, MaxRetestMinutes = AperturaRetestMin };
				// Index 0 is unused, so p[1..15] matches slot numbers: 1–8 are Patron1–8, 9 is
				// Setup10, and 10–15 are SetupV2–SetupV7.
				bool[] p = { false, Patron1, Patron2, Patron3, Patron4,
					Patron5, Patron6, Patron7, Patron8, Setup10,
					SetupV2, SetupV3, SetupV4, SetupV5, SetupV6, SetupV7 };
				// Only the value 3 selects 3-minute aggregation. Any other SetupV4Tf, for example
				// 4, gives 5.
				brain.OutcomeModel.Channel.AggregateMinutes = fwT ? 5 : (SetupV4Tf == 3 ? 3 : 5);
				// Every outcome-model slot is switched on regardless of inputs. The user's
				// per-slot choices are applied to the SetupBook further down.
				for (int pi = 1; pi <= 15; pi++)
					brain.OutcomeModel.SlotEnabled[pi] = true;
				brain.OutcomeModel.ExtendedSessionStart = fwT ? new TimeSpan(15, 30, 0) : ParseTime(Setup10Hasta, new TimeSpan(15, 30, 0));
				brain.OutcomeModel.MiddayCutoff = fwT ? new TimeSpan(12, 0, 0) : ParseTime(PatronesNyHasta, new TimeSpan(12, 0, 0));
				// Forward test gets its own position manager and a fixed schedule with all three
				// sessions enabled.
				if (ForwardTest)
				{
					foreach (int slot in new int[] { 1, 9, 10, 11, 12, 13, 14 })
						brain.OutcomeModel.SlotEnabled[slot] = true;
					ForwardTest2 = PositionManager.CreateDefault(tickArea);
					ForwardTestSchedule = new MarketSchedule {
						Mode = MpHorario.PorSesiones,
						BreakWarningMinutes = 15,
						PreCloseWarningMinutes = 5,
						ShowsAfterHours = true,
						OvernightEnabled = true,
						EarlySessionEnabled = true,
						RegularSessionEnabled = true
					};
				}
				// Extra European and Asian opening anchors are added only outside forward test.
				if (!fwT && AperturaEuropa)
					brain.AddAnchor(StringResources.kn(), ExtraOpening(tickArea, ParseTime(AperturaEuropaHora, new TimeSpan(3, 0, 0))));
				if (!fwT && AperturaAsia)
					brain.AddAnchor(StringResources.km(), ExtraOpening(tickArea, ParseTime(AperturaAsiaHora, new TimeSpan(20, 0, 0))));
				MarketSchedule sched	= new MarketSchedule {
						Mode = Horario,
						BreakWarningMinutes = NoAbrirAntesCierreMin,
						PreCloseWarningMinutes = CerrarAntesCierreMin,
						ShowsAfterHours = CerrarAntesMantenimiento,
						OvernightEnabled = SesionAsia,
						EarlySessionEnabled = SesionEuropa,
						RegularSessionEnabled = SesionAmerica,
						AwaitingOpen = CerrarAlTerminarSesion
					};
				// Custom start, end and pre-close times are read only in Personalizado mode, each
				// with its own fallback.
				if (Horario == MpHorario.Personalizado)
					{
						sched.SessionStartTime	= ParseTime(OperarDesde, new TimeSpan(9, 31, 0));
						sched.SessionEndTime	= ParseTime(OperarHasta, new TimeSpan(15, 30, 0));
						sched.PreCloseTime		= ParseTime(CerrarA, new TimeSpan(15, 55, 0));
					}
			// MaxStopDistance receives the dollar risk input and MaxSizeUnits receives the
			// contract cap.
			auto	= new AutoTrader {
					SetupApertura = SetupApertura, SetupMotor = SetupMotor,
				MaxStopDistance = RiesgoUsd, PointValue = pointValueArea, MaxSizeUnits = MaxContratos,
					TickSize = tickArea, TimeWindow = sched,
					StopScalePercent = RiesgoFueraNYPct,
					NewsMode = FiltroNoticias,
					MaxEntryAttempts = VelasOrdenValida,
					AutoMode = Modo, AllowReentry = NuevaEstructuraTrasNoticia,
					TimeZone		= etTimeZone
				};
			// Daily and session limits are copied straight from the inputs. SetupCooldown decides
			// how zero values are treated.
			auto.SetupCooldown.MaxDailyLoss = PerdidaMaxDia;
			auto.SetupCooldown.MaxTrades = MaxOperacionesDia;
			auto.SetupCooldown.MaxConsecutiveLosses = MaxPerdidasSeguidas;
			auto.SetupCooldown.LockoutMinutes = BloqueoReaperturaMin;
			auto.SetupCooldown.TrackPerSession = LimitesPorSesion;
			auto.SetupCooldown.MaxTradesPerKey = MaxOperacionesSesion;
			auto.SetupCooldown.MaxWins = MaxLargosDia;
			auto.SetupCooldown.MaxLosses = MaxCortosDia;
			auto.SetupCooldown.AllowRepeatSymbol = NuevaEntradaTrasCerrar;
			auto.TradePrototype.ProtectFixedR = BeR;
			auto.TradePrototype.MaxLossR = TrailInicioR;
			auto.TradePrototype.UsePartialExit = Parcial;
			auto.TradePrototype.PartialTriggerR = ParcialR;
			// Atr is seeded with the tick size here.
			auto.TradePrototype.Atr = tickArea;
			auto.TradePrototype.UseBreakeven = BreakEven;
			auto.TradePrototype.UseFixedPointBreakeven = BreakEvenEnTicks;
			auto.TradePrototype.FixedBreakevenPoints = BeTicks;
			auto.TradePrototype.ProtectAtrMultiple = BeOffsetTicks;
			auto.TradePrototype.UseMaxLossStop = Trailing;
			auto.TradePrototype.eiv = ProfitLock;
			auto.TradePrototype.ProfitLockMultiple = ProfitLockR;
			// Keeps the secured amount at least 0.1 R below the lock trigger. With the defaults,
			// min(0.5, 1.4) gives 0.5. With ProfitLockR 0.5, min(0.5, 0.4) gives 0.4.
			auto.TradePrototype.ProfitLockOffset = Math.Min(ProfitLockAsegura, ProfitLockR - 0.1);
			auto.TradePrototype.TrailMode = TrailModo;
			auto.TradePrototype.AtrStopMultiple = TrailAtr;
				auto.ScaleMode = ModoEscalado;
			auto.ContractsMode = ContratosModo;
				auto.FixedContracts = ContratosFijos;
				auto.ShortLabel = ChartRoot();
				// On a non-NQ chart, NQ-or-MNQ sizing falls back to risk-based sizing. On NQ it
				// allows scaling only when the micro series was added.
				if (ContratosModo == MpContratosModo.NqOMnq)
				{
					if (!IsNqRoot()) { auto.ContractsMode = MpContratosModo.PorRiesgo; Print("NQ o MNQ: el motor sigue automático porque la instancia no es NQ."); }
					else { auto.ShortLabel = "NQ"; auto.AllowScaling = mnqPositionIndex > 0;
						// The alternate point value is read from the micro series. If the read
						// fails, the property keeps its prior value.
						auto.MaxContractsNq = 3; try { if (mnqPositionIndex > 0) auto.AlternatePointValue = BarsArray[mnqPositionIndex].Instrument.MasterInstrument.PointValue; } catch { }
						auto.LongLabel = "MNQ";
						if (mnqPositionIndex <= 0) Print("NQ o MNQ: solo se escribirá " + ftMnqName + " porque la serie automática MNQ no está configurada.");
					}
				}
				auto.StopMode = StopModo;
			auto.TickStopMultiplier = StopTicks;
			auto.TargetMode = ObjetivoModo;
				auto.TickTargetMultiplier = ObjetivoTicks;
				auto.RTargetMultiplier = ObjetivoR;
				auto.MaxConcurrentTrades = Math.Max(1, Math.Min(5, MaxSimultaneas));
				auto.Direction = Direccion;
				auto.MinimumScore 				= Math.Max(0, Math.Min(100, ScoreMinimo));
				// ftArmed mirrors the auto state only in forward test with simulated orders,
				// because ForwardTest2 is created only in forward test.
				auto.AutoOn					= AutoOnAlCargar();
				if (ForwardTest2 != null && ForwardOrdenesSim) ftArmed = auto.AutoOn;
				auto.VolatilityMode = ModoVolatilidad;
				// The volatility filter is enabled only in StrategyFilter mode, so the NewsOnly
				// default leaves it off.
				auto.VolatilityFilter.Enabled = ModoVolatilidad == MpVolMode.StrategyFilter;
				// Cleared first so repeated configuration does not pile up entries. Tokens are
				// split on commas, semicolons and spaces. Each token is compared, ignoring case,
				// with the fourth dash-separated field of every kind's stamp, and tokens that
				// match no kind are ignored.
				auto.StrategyFilterSetups.Clear();
				foreach (string t in (FiltroVolatilidadEn ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
					foreach (MpSetupKind k in Enum.GetValues(typeof(MpSetupKind)))
						if (TradeEngine.FormatSetupStamp(DateTime.MinValue, k, 1).Split('-')[3].Equals(t.Trim(), StringComparison.OrdinalIgnoreCase))
							auto.StrategyFilterSetups.Add(k);
				auto.VolatilityFilter.Mult = MultiplicadorVolatilidad;
				auto.VolatilityFilter.BlockMinutes = BloqueoVolatilidadMin;
				SetupEvaluator map = auto.SetupBook;
				map.useAperturaSignal		= SetupApertura; map.useApertura5 = SetupApertura5;
				// Applies the user's per-slot switches from p.
				for (int pi = 1; pi <= 15; pi++) map.slotEnabled[pi] = p[pi];
				// Execution choice per slot: Ambas enables both directions, SoloLong or SoloShort
				// enables one, and Ninguna enables neither. The Ninguna default leaves slot 11
				// closed both ways.
				map.ReactionAllowedUp[11] = SetupV3Ejecucion == MpEjecucion.SoloLong || SetupV3Ejecucion == MpEjecucion.Ambas;
				map.ReactionAllowedDown[11]	 = SetupV3Ejecucion == MpEjecucion.SoloShort || SetupV3Ejecucion == MpEjecucion.Ambas;
				map.P1Enabled = Ret2Patron1; map.P11Enabled = Ret2Setup3; map.P12Enabled = Ret2Setup4;
				map.OsE1Enabled = OneShotE1; map.OsE2Enabled = OneShotE2; map.OsE3Enabled = OneShotE3A;
				auto.PrioritizeByScore = SelectorComoFiltro;
				auto.ExcludedSetups.Clear();
				// Same token matching as the volatility list, except the three one-shot kinds can
				// never be excluded.
				foreach (string t in (GestionF25En ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
					foreach (MpSetupKind k in Enum.GetValues(typeof(MpSetupKind)))
						if (k != MpSetupKind.OsE1 && k != MpSetupKind.OsE2 && k != MpSetupKind.OsE3A
							&& TradeEngine.FormatSetupStamp(DateTime.MinValue, k, 1).Split('-')[3].Equals(t.Trim(), StringComparison.OrdinalIgnoreCase))
							auto.ExcludedSetups.Add(k);
				map.ReactionAllowedUp[13] = SetupV5Ejecucion == MpEjecucion.SoloLong || SetupV5Ejecucion == MpEjecucion.Ambas;
				map.ReactionAllowedDown[13]	 = SetupV5Ejecucion == MpEjecucion.SoloShort || SetupV5Ejecucion == MpEjecucion.Ambas;
				map.ReactionAllowedUp[15] = SetupV7Ejecucion == MpEjecucion.SoloLong || SetupV7Ejecucion == MpEjecucion.Ambas;
				map.ReactionAllowedDown[15]	 = SetupV7Ejecucion == MpEjecucion.SoloShort || SetupV7Ejecucion == MpEjecucion.Ambas;
				auto.AllowAveraging = Escalado;
				auto.MaxSameSideOrders = MaxTramos;
				map.IncludeDetails		 = MotorExigirCasillas;
				auto.UseOpeningFilter	= ConfluenciaAperturaBloquea;
				auto.UseBracketOrders			= EntradaMercado;
				// Both relaxations apply only on a simulation account.
				auto.AllowMinimumSize			= SimMinimo1Contrato && IsSimAccount();
				auto.AllowWithOpenCount	= SimSinIntermercado && IsSimAccount();
				map.MotorEnabled			= SetupMotor;
				map.VwapReactionEnabled				= SetupVwap;
				map.PocReactionEnabled				= SetupPoc;
				map.ZoneReactionEnabled			= SetupZona;
				map.TrainEnabled		= SetupRupturaTren;
				map.StructureEnabled = SetupRupturaEstructural;
				map.RuptureMode	= ModalidadRuptura;
				map.ReversionEnabled = SetupReversion;
				// The percentage becomes a factor, so the default of 100 gives 1.0.
				map.ReversionRiskFactor	= RiesgoReversionPct / 100.0;
				map.Anticipation = Anticipacion;
				map.RequireStructureCheck = FiltroEstructura3m;
				map.MinMoveUnit = tickArea;
				portfolio = new SetupAnalysis.ProtectionOptions {
					IncludeBaseline = OneShotE1,
					IncludeSetupStatus = SetupV7,
					SetupFirstMode = SetupV7Ejecucion == MpEjecucion.SoloLong || SetupV7Ejecucion == MpEjecucion.Ambas,
					SetupSecondMode = SetupV7Ejecucion == MpEjecucion.SoloShort || SetupV7Ejecucion == MpEjecucion.Ambas,
					IncludeOptionOne = Ret2Patron1,
					IncludeOptionTwo = Ret2Setup4,
					IncludeOptionThree = Patron4,
					IncludeOptionFour = IzeModo == MpIzeRegModo.OPERA,
					IncludeOptionFive = O5Rebreak };
				// Options are applied to the book first, then the trader defaults. The two
				// selector tolerances are assigned afterwards, so they win over anything
				// ApplyDefaults sets, and negative values are raised to 0.
				SetupAnalysis.ApplyOptions(map, portfolio, tickArea);
				SetupAnalysis.ApplyDefaults(auto);
				auto.ReferenceFraction = Math.Max(0d, SelTolRR);
				auto.VolatilityLimitPct = Math.Max(0d, SelTolPotPct);
				// The level tracker becomes the trader's stop provider.
				levels			= new LevelTracker { TickSize = tickArea };
				auto.StopProvider		= levels;
				// Negative minute inputs are raised to 0.
				ChartLevelState = new BreakoutEngine {
					TickSize = tickArea,
					IsEnabled = O5Rebreak,
					MaxHoldMinutes = Math.Max(0, O5NoAbrirUltimosMin) };
				// Returns null unless a breakout engine exists, its signal has been raised, and
				// the trade's status note equals the given resource string. Only in that case does
				// it return the other resource string.
				auto.ExitGuard = (t, ctx) =>
				{
					if (ChartLevelState == null || !ChartLevelState.SignalRaised || t.StatusNote != StringResources.amh())
						return null;
					return StringResources.BCt();
				};
				// Reads AlternatePointValue and MaxContractsNq from the trader, so it must be
				// built after the NQ-or-MNQ block has set them.
				VisualLayer = new ChartReportBuilder {
					MinTickSize = tickArea,
					MaxDistance = RiesgoUsd,
					ScaleFactor = pointValueArea,
					Multiplier = auto.AlternatePointValue,
					Precision = auto.MaxContractsNq };
				ApplyVisOptions();
				Lr1Setup(tickArea);
				Cand23Setup(tickArea);
				UsrSetup(tickArea);
				ModoGateSetup();
				RadSetup(tickArea);
				// A non-null result is only printed as a warning. Nothing is disabled.
				string cb = ReflectionReader.ValidateShape(brain.OutcomeModel, map.RangeScanner);
				if (cb != null) Print(@"CINTA DE CARPETAS INVALIDA - " + cb + @" (no prendida, se avisa)");
				// A blocked account stays loaded but gets a manual block reason on the trader.
				acctBlocked		= Account != null && AccountGuard.IsBlockedAccount(Account.Name);
				if (acctBlocked)
					{ auto.ManualBlockReason	= @"cuenta bloqueada en este PC"; Print(@"Cuenta bloqueada - no se envian las operaciones"); }
				// A parse failure leaves the calendar null, and ApplyNewsSettings still receives
				// it.
				try { histCal	= EventCalendar.ParseCalendar(@"CALENDAR_ID_PLACEHOLDER", @"CALENDAR_KEY_PLACEHOLDER"); }
				catch { histCal = null; }
				ApplyNewsSettings(histCal);
				// Both iterators run over the 1-minute series. A failure sets sessIt to null.
				try { sessIt = new SessionIterator(BarsArray[1]); sessItNext = new SessionIterator(BarsArray[1]); }
				catch { sessIt = null; }
				// The product version and storage root are set before the cache directory is read
				// from SuiteStorage, and license resolution then uses that directory.
				global::Licensing.LicenseManager.ProductVersion = @"PRODUCT_HASH_PLACEHOLDER";
				SuiteRoot();
				global::Licensing.LicenseManager.CacheDirectory = SuiteStorage.SuiteDir;
				ResolveLicense();
				LicenseInfo		= global::Licensing2.LicenseManager.GetStatusWithKey(out licId);
				FetchCalendar(true);
				Print(@"VelneFen Auto 3.0.0.35 - " + LicenseInfo.Licensee
						+ (licSrc != StringResources.Bm() && licSrc != StringResources.Bn() ? @" - licencia " + SuiteStorage.DescribeSessionSource(licSrc, licId) + @" " : @"")
						+ (vaultMsg.Length > 0 ? @" - " + vaultMsg : @"")
						+ @" - cuenta " + (Account != null ? Account.Name : @"<sin cuenta aun>")
						+ @" - SB " + string.Join(@",", seriesName) + MissingText());
				// The flag ensures the key registry is incremented only once per instance, under
				// the account name captured here.
				if (Account != null && !registered)
					{ registeredAcct = Account.Name; KeyRegistry.Increment(registeredAcct); registered = true; }
				SuiteAccountSetup();
				SuiteCcRegister();
				// No recorder is created when the mode is OFF. OPERA mode also turns on extended
				// reasons.
				if (IzeModo != MpIzeRegModo.OFF)
					{ izeRec = new TradeSimulator(ChartRoot()) { UseExtendedReason = IzeModo == MpIzeRegModo.OPERA };
						Print(@"IZE⁸ · NY⇒CICLO: " + (IzeModo == MpIzeRegModo.OPERA ? @"OPERA (sim PROP)" : @"REGISTRO") + @" registrando..."); }
				// The startup time is logged both in local time and converted to ET.
				DateTime arranque = DateTime.Now;
				Print(@"Arranque del algoritmo " + arranque.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + @" local - " + ToEt(arranque).ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
					+ @" ET | Fase 5: horario " + sched.DescribeSchedule() + @" | dirs " + Direccion + @" | anclaje VWAP " + AnclajeVwap + @" | noticias " + FiltroNoticias + @" | volatilidad " + (FiltroVolatilidad ? @"BLOQUEO vela 1m ≥ " + MultiplicadorVolatilidad.ToString(@"0.#", CultureInfo.InvariantCulture) + @"x ATR(14) 1m = SIN TRADES" : @"solo flag") + @" | V1 " + Anticipacion
					+ @" | Auto " + (auto.AutoOn ? @"activo" : @"captura manual candidato 2·1m") + @" | R1-apt " + apOpen.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) + (AperturaEuropa ? @" | Apertura Europa ON" : @"") + (AperturaAsia ? @" | Apertura Asia ON" : @"") + @" | override aceptado"
					+ " | TEMPLATE: " + TemplateName());
			}
			else if (State == State.Historical)
			{
				// Restores the panel position and closed trades, then adds buttons and starts the
				// skin before historical bars are processed.
				LoadPanelPos();
				LoadClosed();
				AddButtons();
				SkinStart();
			}
			else if (State == State.Realtime)
			{
				// Switches to live handling and publishes state once realtime data begins.
				GoLive();
				SuiteCcPublish(true);
				UsrRealtime();
			}
			else if (State == State.Terminated)
			{
				// Each cleanup step is wrapped so a failure does not skip the releases that
				// follow.
				try { RecTr("TERM", ""); } catch { }
				try { DisposeDx(); } catch { }
				try { SkinStop(); } catch { }
				RemoveButtons();
				// Decrements under the account name stored at registration, even if Account has
				// changed since.
				if (registered)
					{ KeyRegistry.Decrement(registeredAcct); registered = false; }
				SuiteAccountRelease();
				SuiteCcUnregister();
			}
		}
	}
}

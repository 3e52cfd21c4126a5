/*
 * Charting indicator that turns each closed bar into a snapshot, runs it through a VWAP and
 * breakout scan engine plus several structure helpers, and shows the results as plots, labels,
 * zones and a text panel. OnStateChange sets the defaults, then in DataLoaded applies the profile
 * and builds every engine from the user properties; on termination it flushes pending rows to CSV.
 * OnMarketData and OnBarUpdate share deltaBars under deltaLock: trades are bucketed by the end
 * time of their bar and read back when that bar closes if volumetric delta is missing. OnBarUpdate
 * then feeds the trend, multi-timeframe, session, opening-range, trend-line and zone helpers in a
 * fixed order and draws only when the license check and the Activar switch allow it. Panel text is
 * also published to a shared control-center registry, whose callback refreshes license and
 * visibility state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using App.Protection;
using Licensing;
using SignalRecord = global::Licensing.SignalRecord;
using Licensing2;
using Trading2;

using NQ = VelneFenLib.NQ;
using Res = Resources.StringResources;

namespace NinjaTrader.NinjaScript.Indicators{public class VelneFenNQ:Indicator{public const string ScVersion="3.0.0.35";
        /// <summary>
        /// Scan engine built in DataLoaded from cfg. OnBarUpdate returns at once while it is null,
        /// so no bar is processed before DataLoaded has run.
        /// </summary>
        private VwapBreakoutEngine engine;
        /// <summary>
        /// Threshold object handed to the engine. Its field names do not match the user properties;
        /// the mapping is set up in DataLoaded.
        /// </summary>
        private ScanThresholds cfg;
        private TimeZoneInfo etTz;
        /// <summary>
        /// sessStart is the New York time that anchors a new VWAP/OR session. winStart and winEnd
        /// bound the chart-time main window that InWindow and WindowDay test. Each falls back to a
        /// fixed default when its text does not parse.
        /// </summary>
        private TimeSpan sessStart, winStart, winEnd;
        /// <summary>
        /// Set at the first session anchor and never cleared. In New York session mode it becomes
        /// the snapshot's IsFilled, so bars before the first anchor in the loaded data count as
        /// having no session yet.
        /// </summary>
        private bool anchorSeen;
        private LicenseRecord lic;
        private bool vaultDone;
        /// <summary>
        /// Direction of the most recent drawn setup: +1 long, -1 short.
        /// </summary>
        private int setupDir;
        private Brush sepBrush, winBrush;
        /// <summary>
        /// The bars type is inspected only once, on the first processed bar. volumetric keeps the
        /// bars-type object when its runtime type name matches, and is null otherwise.
        /// </summary>
        private bool volumetricChecked;
        private object volumetric;
        /// <summary>
        /// Last trade price and side from OnMarketData. They drive the tick rule when a trade
        /// prints between bid and ask.
        /// </summary>
        private double lastTradePrice;
        private int lastTradeSide;
        private TrendEngine trendEngine;
        private ZoneAnalyzer zoneEngine;
        private TrendState trendInfo;
        private ZoneSet zoneInfo;
        /// <summary>
        /// Whether the technical-details block is shown. It starts from MostrarDetalles and the
        /// toolbar button toggles it.
        /// </summary>
        private bool detallesVisibles;
        /// <summary>
        /// Last scan state, snapshot and license result from OnBarUpdate. The details button and
        /// the license callback use them to redraw the panel without waiting for a new bar.
        /// </summary>
        private ScanState lastEv;
        private PositionSnapshot lastBar;
        private bool lastLicensed;
        /// <summary>
        /// Fixed-hour session windows evaluated in sessTz. Their high and low feed drawing,
        /// confluence and the CSV labels.
        /// </summary>
        private SessionWindow asiaRange, europaRange;
        private OpeningRangeBreakout openRange;
        private TrendLineDetector trendLines;
        private TimeZoneInfo sessTz;
        /// <summary>
        /// Last bar handed to the structure helpers. Its Index is the position at which the active
        /// trend line's price is read.
        /// </summary>
        private SlopeWindow tzLast;
        /// <summary>
        /// Id of the trend line drawn last. It stays 0 until the first line, and it tells
        /// DrawStructure which drawings to remove when a different line becomes active.
        /// </summary>
        private int lastTlId;
        /// <summary>
        /// Aggregators that build higher-timeframe bars from the chart bars. Each completed bar
        /// goes to its own TrendEngine, whose latest state is kept in info3 or info15.
        /// </summary>
        private TimeframeAggregator agg3, agg15;
        private TrendEngine trend3, trend15;
        private TrendState info3, info15;
        /// <summary>
        /// Direction of the simplified visual state: +1, -1, or 0 when there is none.
        /// ComputeVisualState resets it on every bar.
        /// </summary>
        private int visualDir;
        /// <summary>
        /// Holds signal records until UpdateOutcomes finishes them into eventFinished, which
        /// WriteCsv then drains.
        /// </summary>
        private PendingSignalTracker eventLog;
        private Button detallesBtn;
        private NinjaTrader.Gui.Chart.Chart chartWindow;
        private Button updBtn;

/// <summary>
/// Points suite storage at a folder under the user data directory and reads the active identity.
/// licKey is then cleared, vaultDone is set, and vaultMsg is chosen according to which source the
/// identity came from.
/// </summary>
private void ResolveLicense() {
SuiteStorage.DefaultDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, Res.afg());
Licensing2.LicenseManager.GetActiveIdentity(out licId, out licKey, out licSrc);
licKey = Res.B();
vaultDone = true;
vaultMsg = licSrc == Res.Bn() ? Res.xa() : Res.B();
}

private void VaultSave() {
    vaultDone = true;
}

/// <summary>
/// Reads the current license status together with its identity id. licSrc is set to one of two
/// marker values depending on whether the id is empty. The DataLoaded print and CcLicense read
/// licId and licSrc afterwards.
/// </summary>
private LicenseRecord SuiteLicStatus() {
    string id;
    LicenseRecord st = Licensing2.LicenseManager.GetStatusWithKey(out id);
    licId = id;
    licSrc = id.Length>0 ? Res.BN() : Res.Bn();
    return st;
}
        /// <summary>
        /// Platform lifecycle hook. SetDefaults fills every property and registers nine plots.
        /// DataLoaded applies the profile and builds all engines and the license state. Historical
        /// adds the toolbar buttons. Terminated removes the UI and writes out everything still
        /// pending.
        /// </summary>
        protected override void OnStateChange(){if(base.State == State.SetDefaults){
                base.Description = Res.bOa();
                base.Name = Res.YB();
                base.Calculate = Calculate.OnBarClose;
                base.IsOverlay = true;
                base.DisplayInDataBox = true;
                // Setup lines, zones, trend lines and session levels are anchored to bars
                // arbitrarily far back, so the series keep every bar rather than a rolling window.
                base.DrawOnPricePanel = true; base.PaintPriceMarkers = false; base.IsSuspendedWhileInactive = false; base.MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
                LicenseId = Res.B(); LicenseKey = Res.B();
                // Defaults for the general switch, session mode, opening-range minutes and main
                // window. Text times are kept as strings and parsed later with ParseTime.
                Activar = true; ModoSesion = NQ.ScSessionMode.HorarioNuevaYork; InicioSesionNY = Res.aQh(); MinutosOpeningRange = 5; SenalesSoloVentana = true;
                VentanaInicio = Res.aQF(); VentanaFin = Res.bOB(); MostrarVentana = true; VentanaColor = Brushes.DodgerBlue; VentanaOpacidad = 6;
                MostrarSeparadores = true; Separadores = Res.bOb(); SeparadorColor = Brushes.Gray; SeparadorEstilo = DashStyleHelper.Dot; SeparadorGrosor = 1; SeparadorOpacidad = 60;
                MostrarEtiquetasSesion = true;
                MostrarVwap = true; MostrarBandas1 = true; MostrarBandas2 = true; MostrarBandas3 = false;
                SlopeLookback = 5; SlopeFlatTicks = 3; ReclaimVelas = 3; RechazoTolTicks = 4;
                VolumenPeriodo = 20; VolumenConfirmacion = 1.2; VolumenMuyAlto = 2.0; VolumenBajo = 0.7; UsarDelta = true; DeltaUmbralPct = 10;
                MostrarOR = true; BreakoutBufferTicks = 2; RetestToleranciaTicks = 8; RetestConfirmVelas = 5; ExigirRetest = true; FalloRupturaBarras = 10;
                PivotFuerza = 3; SwingMinTicks = 8;
                // Scoring thresholds: a score at or above UmbralSetup is labelled a setup, while
                // UmbralWatch is the lower watch level passed to the engine.
                UmbralSetup = 70; UmbralWatch = 55; ConflictosNoTrade = 2; ChopVelas = 10; ChopCruces = 3; MaxExtensionSd = 2.0; MinExtensionTicks = 60; MaxRiesgoTicks = 80; VelaExtendidaMult = 2.5; SetupVidaVelas = 30;
                // Scoring weights (W...) and penalties (P...) passed straight into cfg.
                WPrecioVwap = 15; WPendiente = 10; WEstructura = 15; WOpeningRange = 15; WVolumen = 10; WDelta = 10; WRetest = 15; PVwapPlano = 20; PChop = 30; PFalloRuptura = 30; PConflicto = 20; PVolumenBajo = 15;
                ModoInvalidacion = NQ.ScInvalidationMode.RetestExtremo; InvalidacionBufferTicks = 2;
                MostrarEntradaInvalidacion = true; LineaEntradaColor = Brushes.DeepSkyBlue; LineaInvalidacionColor = Brushes.OrangeRed; LineasGrosor = 2;
                MostrarFlechas = true; FlechaTamano = 30; FlechaLongColor = Brushes.Lime; FlechaShortColor = Brushes.Red;
                MostrarWatch = true; WatchColor = Brushes.Gold; GraficoLimpio = true; EventosEnPanel = 6;
                MostrarPanel = true; PanelPosicion = TextPosition.TopRight; PanelTamano = 11; PanelOpacidad = 80;
                AlertasActivas = true; AlertaSonido = true; AlertaVisual = true; SonidoAlerta = Res.bdS();
                RegistroCsv = true; RegistrarHistorico = false; BarrasResultado = 30;
                MostrarTendencia = true; TendenciaConfirmVelas = 3; MarcarCambioTendencia = true; AlertaAnticipativa = true; MostrarHH = true; MostrarHL = true; MostrarLH = true; MostrarLL = true; EstructuraSensibilidad = 3; EstructuraMinTicks = 20; AvisosAnticipativos = true;
                ZonaHorariaSesiones = Res.adl();
                MostrarEtiquetasNiveles = true; MostrarNivelCambio = true; NivelCambioColor = Brushes.White; ConfluenciaTicks = 8; AlertaNiveles = false;
                MostrarAsia = true; AsiaInicio = Res.bOC(); AsiaFin = Res.bOc();
                AsiaMostrarMax = true; AsiaMostrarMin = true; AsiaProyectar = true; AsiaRupturas = true; AsiaRetests = true; AsiaColor = Brushes.DarkOrange;
                MostrarEuropa = true; EuropaInicio = Res.bOc(); EuropaFin = Res.aQF();
                EuropaMostrarMax = true; EuropaMostrarMin = true; EuropaProyectar = true; EuropaRupturas = true; EuropaRetests = true; EuropaColor = Brushes.MediumOrchid;
                MostrarOR5 = true; OR5Inicio = Res.aQh(); OR5Duracion = 5; OR5Fin = Res.ati();
                OR5Mid = true; OR5Proyectar = true; OR5Rupturas = true; OR5Retests = true; OR5Color = Brushes.LightSteelBlue;
                MostrarTrendLines = true; TLSeparacion = 10; TLProyectar = true; TLRuptura = true; TLRetest = true; TLMinTicks = 10;
                Perfil = NQ.ScPerfil.TalsaTec1MAnticipacion;
                MtfTfEstructura = 3; MtfTfContexto = 15; MostrarMTF3 = true; MostrarMTF15 = true; MostrarAlineacionMTF = true; FiltroMTFEstricto = false;
                MtfMinTicks3 = 30; MtfMinTicks15 = 60;
                SwingAdaptativo = true; SwingAtrMult = 0.75;
                ModoConfirmacion = ScConfirmMode.RetestOSostenido; ExigirVwapConfirmar = true; NivelCambioSiempre = false;
                CoberturaMinima = 90;
                VentanaHoraNY = true; VentanaInicioNY = Res.aQh(); VentanaFinNY = Res.ati();
                // Zonas de interés
                MostrarZonas = true; MostrarEtiquetasZona = true; ZonaRelevanciaMin = 55; ZonaAltoInteres = 70; ZonasPorLado = 2; ZonaDistanciaMax = 240;
                ZonaDemandaColor = Brushes.SeaGreen; ZonaOfertaColor = Brushes.IndianRed; ZonaLiquidezColor = Brushes.MediumPurple; ZonaOpacidad = 18;
                AlertaZona = false;
                // Detalles técnicos
                MostrarDetalles = false; MostrarBotonDetalles = true; DetallesPosicion = TextPosition.BottomRight; DetallesTamano = 10;
                // Plot order is fixed and OnBarUpdate writes by index: 0 is VWAP, 1/2 the ±1
                // bands, 3/4 the ±2 bands, 5/6 the ±3 bands, and 7/8 the opening-range high and
                // low as hash marks. Adding or reordering plots here shifts those indexes.
                AddPlot(new Stroke(Brushes.Gold, 3), PlotStyle.Line, Res.cW());
                AddPlot(new Stroke(Brushes.SteelBlue, DashStyleHelper.Dash, 1), PlotStyle.Line, Res.bOD());
                AddPlot(new Stroke(Brushes.SteelBlue, DashStyleHelper.Dash, 1), PlotStyle.Line, Res.bOd());
                AddPlot(new Stroke(Brushes.MediumPurple, DashStyleHelper.Dash, 1), PlotStyle.Line, Res.bOE());
                AddPlot(new Stroke(Brushes.MediumPurple, DashStyleHelper.Dash, 1), PlotStyle.Line, Res.bOe());
                AddPlot(new Stroke(Brushes.IndianRed, DashStyleHelper.Dot, 1), PlotStyle.Line, Res.bOF());
                AddPlot(new Stroke(Brushes.IndianRed, DashStyleHelper.Dot, 1), PlotStyle.Line, Res.bOf());
                AddPlot(new Stroke(Brushes.LimeGreen, 2), PlotStyle.Hash, Res.bOG());
                AddPlot(new Stroke(Brushes.OrangeRed, 2), PlotStyle.Hash, Res.bOg());
            }
            else if (base.State == State.DataLoaded){ApplyProfile();
                // The property-to-field mapping is by hand and the names differ, for example
                // TickSize goes into RetraceRatio and UmbralSetup into UpperRsi. Changing one side
                // needs the matching change on the other, or the engine silently gets a different
                // parameter.
                cfg = new ScanThresholds { RetraceRatio = base.TickSize, MinSwingBars = MinutosOpeningRange, SwingLookback = SlopeLookback, TrendStrengthMin = SlopeFlatTicks,
                    ConfirmBars = ReclaimVelas, BreakoutMultiple = RechazoTolTicks, MaxBarsBack = VolumenPeriodo, ExtensionFactor = VolumenConfirmacion,
                    StopAtrMultiple = VolumenMuyAlto, VolumeThreshold = VolumenBajo, UseVwapFilter = UsarDelta, ProfitTarget = DeltaUmbralPct,
                    RiskMultiple = BreakoutBufferTicks, MaxStopPoints = RetestToleranciaTicks, MinVolumeBars = RetestConfirmVelas, UseFlowFilter = ExigirRetest, TrendLookback = FalloRupturaBarras,
                    MinTouches = PivotFuerza, TrailDistance = SwingMinTicks, UpperRsi = UmbralSetup, LowerRsi = UmbralWatch, MinPivotDistance = ConflictosNoTrade, CooldownBars = ChopVelas, RetestWindow = ChopCruces,
                    GapMultiple = MaxExtensionSd, SessionMinutes = MinExtensionTicks, MaxSpread = MaxRiesgoTicks, VolatilityMultiple = VelaExtendidaMult, AllowShorts = SenalesSoloVentana,
                    InvalidationMode = ModoInvalidacion, ProximityPoints = InvalidacionBufferTicks, ReversalBars = SetupVidaVelas,
                    EntryBuffer = WPrecioVwap, SwingDepth = WPendiente, ScanInterval = WEstructura, WarmupBars = WOpeningRange, SlopeBars = WVolumen, RangeBars = WDelta, PullbackBars = WRetest,
                    PullbackWindow = PVwapPlano, TrendWindow = PChop, ContextWindow = PFalloRuptura, OpenRangeBars = PConflicto, ExitBars = PVolumenBajo, SignalWindow = BarrasResultado };

                engine = new VwapBreakoutEngine(cfg);
                // With no instrument, a fixed label becomes the symbol. The same label is used in
                // the CSV file names.
                engine.SymbolName = Instrument != null ? Instrument.FullName : Res.CF();
                // Eastern time is used for the session anchor and the New York window. Bar times
                // are converted to it with ToEt.
                etTz = FindEasternTz();
                sessStart = ParseTime(InicioSesionNY, new TimeSpan(9, 30, 0));
                winStart = ParseTime(VentanaInicio, new TimeSpan(15, 30, 0));
                winEnd = ParseTime(VentanaFin, new TimeSpan(22, 0, 0));
                ParseSeparators();
                // Frozen, opacity-adjusted copies are made once here, so drawing calls do not
                // clone a brush on every bar.
                sepBrush = WithOpacity(SeparadorColor, SeparadorOpacidad);
                winBrush = WithOpacity(VentanaColor, VentanaOpacidad);

                // Three trend engines share one settings shape and differ only in their minimum
                // swing size in ticks: the chart timeframe uses EstructuraMinTicks, the two higher
                // timeframes use MtfMinTicks3 and MtfMinTicks15.
                trendEngine = new TrendEngine(TrendSettings(EstructuraMinTicks));
                trend3 = new TrendEngine(TrendSettings(MtfMinTicks3));
                trend15 = new TrendEngine(TrendSettings(MtfMinTicks15));
                // Aggregation periods are minutes. With the default 3 and 15, one higher bar comes
                // out after three and fifteen chart minutes of data.
                agg3 = new TimeframeAggregator(MtfTfEstructura);
                agg15 = new TimeframeAggregator(MtfTfContexto);
                eventLog = new PendingSignalTracker { TickSize = base.TickSize };
                // Session time zone from the user's id, resolved with alias fallbacks. The Asia
                // and Europe windows are evaluated in this zone.
                sessTz = FindTz(ZonaHorariaSesiones);
                // CompletionRatio turns the percent setting into a fraction. With the default 90
                // it is 0.9, so a window with less data coverage than that is flagged incomplete
                // and not drawn.
                asiaRange = new SessionWindow(Res.km(), ParseTime(AsiaInicio, TimeSpan.Zero), ParseTime(AsiaFin, new TimeSpan(9, 0, 0)), base.TickSize)
                    { CompletionRatio = CoberturaMinima / 100.0 };
                europaRange = new SessionWindow(Res.kn(), ParseTime(EuropaInicio, new TimeSpan(9, 0, 0)), ParseTime(EuropaFin, new TimeSpan(15, 30, 0)), base.TickSize)
                    { CompletionRatio = CoberturaMinima / 100.0 };
                // Opening range measured in New York time: it starts at OR5Inicio, lasts
                // OR5Duracion minutes, and is cut off at OR5Fin. Defaults apply when the text does
                // not parse.
                openRange = new OpeningRangeBreakout(base.TickSize)
                {
                    RangeStart = ParseTime(OR5Inicio, new TimeSpan(9, 30, 0)),
                    RangeLengthMinutes = OR5Duracion,
                    CutoffTime = ParseTime(OR5Fin, new TimeSpan(16, 0, 0))
                };
                // Trend-line detector scaled by tick size, with minimum pivot spacing in bars and
                // minimum price gap in ticks.
                trendLines = new TrendLineDetector { VolatilityScale = base.TickSize, MinPivotSpacing = TLSeparacion, MinPivotPriceGap = TLMinTicks };
                // Zone analyzer thresholds: ZonaRelevanciaMin and ZonaAltoInteres are the low and
                // high relevance scores, ZonasPorLado caps zones per side, ZonaDistanciaMax limits
                // distance, and PivotFuerza sets confirmations.
                zoneEngine = new ZoneAnalyzer(new StrategySettings2 { EntryRatio = base.TickSize, LowScore = ZonaRelevanciaMin, HighScore = ZonaAltoInteres,
                    MaxOppositeSignals = ZonasPorLado, MaxAgeBars = ZonaDistanciaMax, MinConfirmations = PivotFuerza });
                detallesVisibles = MostrarDetalles;

                // Order matters: the product version is set before ResolveLicense, and the cache
                // directory is read only after ResolveLicense has set
                // SuiteStorage.DefaultDirectory. The first status read fills licId and licSrc.
                Licensing.LicenseManager.ProductVersion = Res.UR(); ResolveLicense(); Licensing.LicenseManager.CacheDirectory = SuiteStorage.SuiteDir; lic = SuiteLicStatus();
                // Prints the licensee. A session-source description is added only when licSrc is
                // neither of the two marker values, and vaultMsg is added when it is not empty.
                Print(Res.bOH() + lic.Licensee + (licSrc != Res.Bm() && licSrc != Res.Bn() ? Res.aqw() + SuiteStorage.DescribeSessionSource(licSrc, licId) : Res.B()) + (vaultMsg.Length > 0 ? Res.a() + vaultMsg : Res.B()));

                // Registers with the control center before the first visibility pass, because
                // SuiteVisApply uses the instance id from that registration.
                SuiteCcRegister(); SuiteVisApply(true); }
            else if (base.State == State.Historical){ if (MostrarBotonDetalles && suitePanelMode != ScPanelMode.Ninguno) AddToolbarButton(); SuiteCcToolbar(true); }
            else if (base.State == State.Terminated){RemoveToolbarButton(); updVersion = Res.B();SetUpdateButton();SuiteCcToolbar(false);SuiteCcUnregister();
                // Pending scan rows and tracked signals are forced into the finished lists, so the
                // final WriteCsv writes them instead of losing them.
                if (engine != null){engine.FlushPending(finished);if (eventLog!=null) eventLog.DrainAll(eventFinished); WriteCsv();}}
        }
        /// <summary>
        /// Every market-data event marks the control-center entry as responsive. Trades are
        /// bucketed only when delta is on, the event is a last trade, and the chart uses minute
        /// bars.
        /// </summary>
        protected override void OnMarketData(MarketDataEventArgs e) { if (ccInfo != null) CommandTracker.MarkResponded(ccInfo.Id); if (!UsarDelta || e.MarketDataType != MarketDataType.Last || base.BarsPeriod.BarsPeriodType != BarsPeriodType.Minute) return;
            int side;
            // Quote rule first: at or above the ask is +1, at or below the bid is -1. Otherwise
            // the tick rule compares with the previous trade, and an unchanged price keeps the
            // previous side. Example: bid 100.00, ask 100.25, trade 100.25 is +1; a trade at
            // 100.10 after 100.00 is also +1.
            if (e.Ask > 0 && e.Price >= e.Ask) side = 1;
            else if (e.Bid > 0 && e.Price <= e.Bid) side = -1;
            else if (e.Price > lastTradePrice) side = 1;
            else if (e.Price < lastTradePrice) side = -1;
            else side = lastTradeSide;
            // Remembered for the tick rule on the next trade.
            lastTradePrice = e.Price; lastTradeSide = side;
            // Asigna el flujo a la vela que contiene la hora del trade.
            DateTime barEnd = BarEndFor(e.Time);
            // deltaBars is also read and pruned in OnBarUpdate, so every access goes through
            // deltaLock.
            lock (deltaLock)
            {
                // Each bucket is [signed volume, total volume], created on the first trade of its
                // bar.
                double[] slot;
                if (!deltaBars.TryGetValue(barEnd, out slot)) { slot = new double[2]; deltaBars[barEnd] = slot; }
                slot[0] += side * e.Volume;
                slot[1] += e.Volume;
            }
        }
        /// <summary>
        /// Bar length in minutes, never below 1: the chart value for minute bars, the base period
        /// for volumetric bars, and 1 for any other type.
        /// </summary>
        private int PeriodMinutes(){if (base.BarsPeriod.BarsPeriodType == BarsPeriodType.Minute) return Math.Max(1, base.BarsPeriod.Value); if (volumetric != null) return Math.Max(1, base.BarsPeriod.BaseBarsPeriodValue); return 1;}
        /// <summary>
        /// Rounds a trade time up to the end of its bar. The time is cut to the minute, moved up
        /// one minute if any seconds were left over, then advanced until the minute of day is a
        /// multiple of the period. Example, 5-minute bars: 09:31:20 becomes 09:32, then 09:35,
        /// while 09:35:00 stays 09:35. That matches the end-of-bar stamp read back in OnBarUpdate.
        /// </summary>
        private DateTime BarEndFor(DateTime t){
            int m=PeriodMinutes(); var e=new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind); if (t > e) e = e.AddMinutes(1); while (((int)e.TimeOfDay.TotalMinutes) % m != 0) e = e.AddMinutes(1); return e; }
        /// <summary>
        /// Per-bar pipeline: build a snapshot, attach delta, mark the session anchor and window,
        /// run the engine, update every structure helper in order, log events, then draw when
        /// licensed and refresh the panel and visibility.
        /// </summary>
        protected override void OnBarUpdate() {
            // Only the primary series is processed, and nothing happens before DataLoaded has
            // built the engine.
            if (base.BarsInProgress != 0 || engine == null)return;
            // With OnBarClose the bar just closed is Time[0]. In tick mode the bar just closed is
            // index 1, and it is processed once, on the first tick of the next bar.
            int ago = base.Calculate == Calculate.OnBarClose ? 0 : 1; if (ago == 1 && !base.IsFirstTickOfBar)return;
            // Needs one bar before the processed one: bar 0 is skipped on bar close, bars 0 and 1
            // in tick mode.
            if (base.CurrentBar < ago + 1)return;
            // Detected once. Any failure leaves volumetric null and the code falls back to delta
            // from OnMarketData.
            if (!volumetricChecked){volumetricChecked=true; try{object bt = base.Bars.BarsSeries.BarsType; if (bt != null && bt.GetType().Name == Res.bOh()) volumetric = bt;}catch{volumetric=null;}}
            // idx is the absolute index of the processed bar. Its stamp t is the bar end, so
            // tStart is one period earlier. Example: a 1-minute bar stamped 09:31 gives tStart
            // 09:30.
            int idx=base.CurrentBar-ago; var t=base.Time[ago]; int periodMinutes=PeriodMinutes(); var tStart=t.AddMinutes(-periodMinutes);
            // The snapshot carries open, high, low, close and volume in EntryPrice, StopPrice,
            // TargetPrice, HighPrice and LowPrice, with times in Eastern. Later steps read it
            // through these field names.
            var o=new PositionSnapshot{Timestamp=ToEt(t),EntryPrice=base.Open[ago],StopPrice=base.High[ago],TargetPrice=base.Low[ago],HighPrice=base.Close[ago],LowPrice=base.Volume[ago],Flow=NQ.ScFlow.Unavailable};
            // Volumetric delta is read by reflection: a per-bar array member taken at idx, then a
            // member of that row. A hit stores the value in ClosePrice, sets IsLong as the
            // delta-present flag, and marks flow Full. Any exception just leaves delta missing.
            if (UsarDelta && volumetric != null){
                try{Array deltas=Member(volumetric,Res.bOI()) as Array; object row=deltas != null && idx < deltas.Length ? deltas.GetValue(idx) : null; object dn=row != null ? Member(row,Res.bOi()) : null; if (dn != null){o.ClosePrice=Convert.ToDouble(dn, CultureInfo.InvariantCulture);o.IsLong=true;o.Flow=NQ.ScFlow.Full;}}catch{}
            }
            // Sin delta de las volumétricas se usan los trades recibidos en OnMarketData para esta vela.
            if (!o.IsLong) { lock (deltaLock) {
                // The trade bucket is used only if it saw at least 95% of the bar's volume.
                // Example: bar volume 1000 with 960 collected gives Partial flow; with 900
                // collected, delta stays missing.
                double[] slot; if (deltaBars.TryGetValue(t, out slot) && o.LowPrice > 0 && slot[1] >= 0.95 * o.LowPrice) { o.ClosePrice=slot[0]; o.IsLong=true; o.Flow=NQ.ScFlow.Partial; }
                // Buckets more than ten minutes older than this bar are dropped, so the dictionary
                // does not grow with the session.
                var stale=new List<DateTime>(); foreach (var key in deltaBars.Keys) if (key < t.AddMinutes(-10)) stale.Add(key);
                foreach (var key in stale) deltaBars.Remove(key);
            } }
            // Bar start in Eastern time, used for the anchor test and the New York window.
            DateTime tEt=o.Timestamp.AddMinutes(-periodMinutes);
            // Chart trading-hours mode: the platform's first bar of a session is the anchor, and
            // the session always counts as started.
            if (ModoSesion == NQ.ScSessionMode.TradingHoursDelGrafico){o.IsClosed = base.Bars.IsFirstBarOfSessionByIndex(idx); if (o.IsClosed) anchorSeen = true; o.IsFilled = true; o.ClosedAt = tEt;}
            else { var anchor=o.Timestamp.Date + sessStart; if (tEt >= anchor && lastAnchorDate != o.Timestamp.Date) { o.IsClosed=true; lastAnchorDate=o.Timestamp.Date; anchorSeen=true; } o.IsFilled = anchorSeen; o.ClosedAt = anchor; }
            // The main window is tested either in New York time or in chart time, depending on
            // VentanaHoraNY. The result is kept on the snapshot for drawing and details.
            o.IsProtected = VentanaHoraNY ? InWindowNy(o.Timestamp.AddMinutes(-periodMinutes), o.Timestamp) : InWindow(tStart,t);
            // Tells the engine whether this bar is historical. It runs before Process so the flag
            // applies to this bar's results.
            engine.ExportFlag = base.State == State.Historical;
            // The engine returns this bar's scan state and appends any finished export rows to
            // finished.
            ScanState dec = engine.Process(o, finished);
            // Bar record shared by the trend, trend-line, aggregator and zone helpers. EndStamp is
            // in the session time zone, and Weight and IsActive carry the engine's VWAP value only
            // once a session has started.
            var bar = new SlopeWindow { Index = idx, StartStamp = t, EndStamp = ToSess(t), Primary = o.EntryPrice, Secondary = o.StopPrice, Tertiary = o.TargetPrice,
                Quaternary = o.HighPrice, Quinary = o.LowPrice, Senary = o.ClosePrice, IsFlagged = o.IsLong, IsActive = o.IsFilled && dec.IsVwapAbove, Weight = dec.LowWater, Slope = dec.Slope };
            // Kept so the details and confluence code can read the active trend line at this bar.
            tzLast = bar;
            // Collects text events from the level helpers for this bar only. Drawing, alerts and
            // logging read it later in this method.
            var levelEvents = new List<string>();
            // The trend-line detector runs before the trend engine update, so it sees swings and
            // the last signal from the previous bar, and the trend engine then gets its pending
            // direction.
            trendLines.UpdateTrendLine(idx, bar, trendEngine.Swings, trendEngine.LastSignal, levelEvents);
            trendInfo = trendEngine.Update(bar, trendLines.PendingDirection);
            // Trend details that carry the change-level markers are also pushed as level events,
            // so DrawStructure places them on the bar. LogEvents skips them to avoid logging them
            // twice.
            if (trendInfo.Detail.Length > 0 && (trendInfo.Detail.Contains(Res.bOJ()) || trendInfo.Detail.Contains(Res.cj())) && MostrarNivelCambio) levelEvents.Add(trendInfo.Detail);
            // An aggregator may return none, one or more completed higher bars. Each updates its
            // trend engine in turn, and the last state is kept.
            foreach (SlopeWindow b3 in agg3.Aggregate(bar, o.Timestamp)) info3 = trend3.Update(b3);
            foreach (SlopeWindow b15 in agg15.Aggregate(bar, o.Timestamp)) info15 = trend15.Update(b15);
            // Alignment text from the 15-minute, 3-minute and chart trend states, in that order.
            mtfAlign = TrendAlignmentText.DescribeAlignment(info15, info3, trendInfo);
            // Session windows get the bar start in session time, while the opening range gets it
            // in Eastern time, matching the zone each was configured in.
            DateTime sessBarStart = bar.EndStamp.AddMinutes(-periodMinutes);
            DateTime etBarStart = o.Timestamp.AddMinutes(-periodMinutes);
            asiaRange.Update(idx, t, sessBarStart, o.StopPrice, o.TargetPrice, o.HighPrice, levelEvents, periodMinutes);
            europaRange.Update(idx, t, sessBarStart, o.StopPrice, o.TargetPrice, o.HighPrice, levelEvents, periodMinutes);
            openRange.ProcessBar(idx, t, etBarStart, o.StopPrice, o.TargetPrice, o.HighPrice, levelEvents);
            // Active zone from before this bar's analysis, kept so the zone alert fires only when
            // the active zone changes.
            var prevZone = zoneInfo != null ? zoneInfo.ActiveZone : null;
            // Level labels must be set before Analyze, which reads them for confluence.
            zoneEngine.levelLabels = ZoneConfluenceLevels(dec);
            zoneInfo = zoneEngine.Analyze(bar);
            // Confluence text is built before ComputeVisualState because the transition branch
            // there reads it.
            confluenceText = ConfluenceNow(o.HighPrice, dec);
            ComputeVisualState(dec);
            LogEvents(dec, o, levelEvents);

            // The license is re-read on every bar. Drawing needs a valid state with the required
            // feature, plus the Activar switch.
            lic = SuiteLicStatus();
            bool bValido = lic.State == ScLicenseState.Valid && lic.Features.Contains(Res.xB());
            if (!vaultDone && lic.State == ScLicenseState.Valid) VaultSave();
            bool licOk = Activar && bValido;

            lastEv = dec; lastBar = o; lastLicensed = bValido;
            // When the license is valid and its edition differs from the one shown, the edition is
            // stored, printed and shown on the update button. When it is not valid, a shown
            // edition is cleared, which removes the button.
            if (Licensing.LicenseManager.IsLicenseValid(lic)) { if (updVersion != lic.Edition) { updVersion = lic.Edition; Print(Res.bOj() + lic.Edition + Res.bOK()); SetUpdateButton(); } } else if (updVersion.Length > 0) { updVersion = Res.B(); SetUpdateButton(); }
            // All chart drawing, alerts and plot values are skipped while unlicensed or switched
            // off. The panel further down still runs and shows the reason.
            if (licOk){
            DrawZones(ago);
            DrawStructure(ago, idx, dec, levelEvents);
            // Alerts are only raised in real time. The sound path is under the platform's install
            // directory.
            if (base.State == State.Realtime && AlertasActivas) { string snd = Path.Combine(NinjaTrader.Core.Globals.InstallDir, Res.BnL(), SonidoAlerta);
                // Trend alerts fire on a breakout that is not in the active phase and carries a
                // message. Unconfirmed ones also need AlertaAnticipativa.
                if (MostrarTendencia && trendInfo.IsBreakout && trendInfo.Phase != ScTrendPhase.Activa && trendInfo.Message.Length > 0 && (trendInfo.IsConfirmed || AlertaAnticipativa))
                    Notify(Res.bOk(), Res.bOL() + trendInfo.Message + Res.a() + trendInfo.Tag, snd, Brushes.DimGray);
                // Level events that start with the retest prefix are never alerted.
                if (AlertaNiveles) foreach (var m in levelEvents) if (!m.StartsWith(Res.Kc())) Notify(Res.bOl(), Res.bOL() + m, snd, Brushes.DimGray);
                // Alerts only when a new active zone object appears, compared by reference against
                // the zone from before Analyze.
                if (AlertaZona && zoneInfo.ActiveZone != null && !ReferenceEquals(zoneInfo.ActiveZone, prevZone)) Notify(Res.bOM(), Res.bOm() + zoneInfo.ActiveZone.TypeLabel() + Res.rX(), snd, Brushes.DarkGoldenrod);
            }
            // Separators and window shading use the chart-time bar span computed above.
            DrawSessions(ago, idx, tStart, t, o.IsProtected);
            // Plot values are written only once a session has started and the engine reports a
            // VWAP; otherwise the plots stay empty for the bar.
            if (o.IsFilled && dec.IsVwapAbove){
                // Bands are VWAP plus or minus whole multiples of dec.PivotHigh. Example: VWAP
                // 18000 and PivotHigh 12 give ±2 bands at 18024 and 17976.
                if(MostrarVwap)Values[0][ago]=dec.LowWater;
                if(MostrarBandas1){Values[1][ago]=dec.LowWater+dec.PivotHigh;Values[2][ago]=dec.LowWater-dec.PivotHigh;}
                if(MostrarBandas2){Values[3][ago]=dec.LowWater+2*dec.PivotHigh;Values[4][ago]=dec.LowWater-2*dec.PivotHigh;}
                if(MostrarBandas3){Values[5][ago]=dec.LowWater+3*dec.PivotHigh;Values[6][ago]=dec.LowWater-3*dec.PivotHigh;}
                // Opening-range high and low, shown only while the engine reports the range as
                // set.
                if(MostrarOR&&dec.IsExpanding){Values[7][ago]=dec.TrailLevel;Values[8][ago]=dec.Support;}
            }
            // Runs after the plots so arrows and setup lines sit over them.
            DrawSignals(dec, ago, idx, o);
            }
            // Export and signal rows are flushed on each bar that produced any, so a crash loses
            // at most one bar of output.
            if (finished.Count>0 || eventFinished.Count>0)WriteCsv();
            // The panel is rebuilt only in real time or on the last three historical bars, which
            // avoids building text for every historical bar.
            if (MostrarPanel && (base.State == State.Realtime || base.CurrentBar >= base.Count - 3))DrawPanel(dec, o, bValido);
            // In real time, visibility is reapplied when a wake marked it dirty, when some marks
            // are hidden, or once on the first real-time bar.
            if (base.State == State.Realtime) { if (suiteVisDirty || suiteVis.AnyHidden || !suiteVisRt) { suiteVisRt = true; SuiteVisApply(false); } }
        }
        /// <summary>
        /// Raises an alert or only a sound, deduplicated by id plus message for ten bars. Example:
        /// shown at bar 100, the same text at bar 105 is dropped, and at bar 110 it shows again
        /// since 110-100 is not below 10.
        /// </summary>
        private void Notify(string id,string msg,string snd,Brush back){
            // Un mismo aviso no se repite antes de 10 velas.
            string key=id+Res.p()+msg;
            int last;
            if (alertLast.TryGetValue(key,out last) && base.CurrentBar-last<10) return;
            alertLast[key]=base.CurrentBar;
            if (AlertaVisual)base.Alert(id,Priority.Medium,msg,AlertaSonido?snd:Res.B(),0,back,Brushes.White);
            else if (AlertaSonido)base.PlaySound(snd);
        }

        /// <summary>
        /// Draws arrows and watch dots for this bar's scan events, and extends the entry and
        /// invalidation lines while the setup's breakout stays active.
        /// </summary>
        private void DrawSignals(ScanState ev,int ago,int idx,PositionSnapshot b){ var inv=CultureInfo.InvariantCulture;
            // A new setup is dropped entirely when MtfBlocks rejects it. That happens only with
            // FiltroMTFEstricto on and a 15-minute trend whose nonzero BarIndex differs from the
            // setup side, e.g. a long (+1) against -1.
            if (!ev.IsBullish || !MtfBlocks(ev.State == NQ.ScState.LongSetup ? 1 : -1)) {
            // ev.IsBullish marks a new setup on this bar. Watch events go through the ev.IsBearish
            // branch further down.
            if (ev.IsBullish) {
                bool isLong=(ev.State == NQ.ScState.LongSetup);
                // The setup bar and its entry (ev.Resistance) and invalidation (ev.Momentum) are
                // stored for the lines drawn on later bars.
                setupChartBar=idx; setupDir=isLong?1:-1; setupEntry=ev.Resistance; setupInval=ev.Momentum;
                // The main arrow text is drawn at FlechaTamano pixels from the bar extreme, and
                // the score text at twice that distance with a smaller font of at least 9. Longs
                // go below the low, shorts above the high.
                if(MostrarFlechas){var f=new SimpleFont(Res.aUW(),FlechaTamano){Bold=true};var sub=new SimpleFont(Res.aUW(),Math.Max(9,FlechaTamano/3)){Bold=true};Brush col=isLong?FlechaLongColor:FlechaShortColor;
                    if(isLong){Draw.Text(this,Res.vs()+idx,false,Res.ahl(),ago,base.Low[ago],-FlechaTamano,col,f,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);Draw.Text(this,Res.vT()+idx,false,Res.BwX()+ev.SwingIndex,ago,base.Low[ago],-FlechaTamano*2,col,sub,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);}
                    else{Draw.Text(this,Res.vs()+idx,false,Res.ahL(),ago,base.High[ago],FlechaTamano,col,f,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);Draw.Text(this,Res.vT()+idx,false,Res.Bww()+ev.SwingIndex,ago,base.High[ago],FlechaTamano*2,col,sub,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);}
                }
                // Same summary in the recent-events list. A NaN invalidation prints as a
                // placeholder.
                AddRecent(ago,Res.bON()+(isLong?Res.wP():Res.wo())+Res.bOn()+ev.SwingIndex+Res.su()+ev.Resistance.ToString(Res.Bq(),inv)+Res.bOO()+(double.IsNaN(ev.Momentum)?Res.Ba():ev.Momentum.ToString(Res.Bq(),inv)));
                string msg=Res.bOo()+EstadoTexto(ev.State)+Res.bOn()+ev.SwingIndex+Res.su()+ev.Resistance.ToString(Res.Bq(),inv)+Res.bOO()+(double.IsNaN(ev.Momentum)?Res.Ba():ev.Momentum.ToString(Res.Bq(),inv))+Res.a()+PlainSetup(ev);
                // Printing and setup alerts happen only in real time. Setup alerts are not
                // deduplicated through Notify.
                if (base.State==State.Realtime){
                    Print(b.Timestamp.ToString(Res.BQ(), inv)+Res.aqk()+msg);
                    if (AlertasActivas){string snd=Path.Combine(NinjaTrader.Core.Globals.InstallDir,Res.BnL(),SonidoAlerta);
                        if (AlertaVisual)base.Alert(Res.bOP()+(isLong?Res.nc():Res.NV()),Priority.High,msg,AlertaSonido?snd:Res.B(),0,isLong?Brushes.DarkGreen:Brushes.DarkRed,Brushes.White);
                        else if (AlertaSonido)base.PlaySound(snd);}
                }
            }else if(ev.IsBearish && MostrarWatch){bool isLong=(ev.State == NQ.ScState.WatchLong);Draw.Dot(this,Res.vu()+idx,false,ago,isLong?base.Low[ago]-2*base.TickSize:base.High[ago]+2*base.TickSize,WatchColor);} }
            // Líneas de entrada e invalidación mientras el setup sigue activo.
            if(ev.HasBreakout && setupChartBar >= 0 && MostrarEntradaInvalidacion){
                // Drawing ids are keyed by the setup bar, so each bar redraws the same two lines
                // longer instead of adding new ones.
                int span=base.CurrentBar-setupChartBar;
                if(!double.IsNaN(setupEntry))Draw.Line(this,Res.vW()+setupChartBar,false,span,setupEntry,ago,setupEntry,LineaEntradaColor,DashStyleHelper.Solid,LineasGrosor);
                if(!double.IsNaN(setupInval))Draw.Line(this,Res.vw()+setupChartBar,false,span,setupInval,ago,setupInval,LineaInvalidacionColor,DashStyleHelper.Dash,LineasGrosor);
            }
            // Once the breakout is no longer active, setupChartBar goes back to -1 and the lines
            // stop growing.
            if(!ev.HasBreakout)setupChartBar=-1;
        }
        /// <summary>
        /// Draws session separator lines with their labels, and shades the main window as one
        /// region per window day.
        /// </summary>
        private void DrawSessions(int ago,int idx,DateTime tStart,DateTime tEnd,bool inWindow){
            var inv = CultureInfo.InvariantCulture;
            if (MostrarSeparadores) {
                for (int i = 0; i < separators.Count; i++) {
                    // Separators flagged for New York use the Eastern bar end; the others use the
                    // chart bar end.
                    var sep = separators[i]; DateTime refEnd = sepNy[i] ? lastBar.Timestamp : tEnd; DateTime refStart = refEnd.AddMinutes(-PeriodMinutes());
                    // A separator time later than the bar end belongs to the previous day, so a
                    // 23:00 separator seen at 00:05 is placed on the previous date.
                    var sepTime = refEnd.Date + sep.Key; if (sepTime > refEnd) sepTime = sepTime.AddDays(-1);
                    // Drawn on the bar whose span contains the time, start included and end
                    // excluded. Example, 5-minute bars and a 15:30 separator: the bar ending 15:30
                    // skips it, and the bar from 15:30 to 15:35 draws it.
                    if (!(refStart <= sepTime && sepTime < refEnd)) continue;
                    // The id carries the separator's full date and time, so each day gets its own
                    // line and redrawing a bar does not duplicate it.
                    string id = Res.Wj() + sepTime.ToString(Res.mJ(), inv);
                    Draw.VerticalLine(this,id,ago,sepBrush,SeparadorEstilo,SeparadorGrosor);
                    if (MostrarEtiquetasSesion && sep.Value.Length>0)
                        Draw.Text(this,id+Res.aLC(),false,sep.Value,ago,base.High[ago],40,sepBrush,new SimpleFont(Res.aUW(),9),TextAlignment.Left,Brushes.Transparent,Brushes.Transparent,0);
                }
            }
            if (MostrarVentana) {
                if (inWindow) {
                    DateTime day = WindowDay(tStart);
                    // A new shaded region starts when the window day changes or after the previous
                    // bar was outside the window.
                    if (day != winDay || winStartBar < 0) { winDay = day; winStartBar = idx; }
                    // Each window day has one region id, stretched from its start bar to the
                    // current bar.
                    Draw.RegionHighlightX(this,Res.WL()+winDay.ToString(Res.mW(),inv),base.CurrentBar-winStartBar,ago,winBrush);
                } else winStartBar = -1;
            }
        }
        /// <summary>
        /// Tests whether a bar span lies inside the chart-time main window. An end at midnight is
        /// read as 24:00.
        /// </summary>
        private bool InWindow(DateTime tStart,DateTime tEnd) {
            TimeSpan s=tStart.TimeOfDay,e=tEnd.TimeOfDay; if (e==TimeSpan.Zero)e=TimeSpan.FromHours(24);
            // A window that crosses midnight accepts a bar starting after winStart or ending
            // before winEnd. Otherwise both ends must fit and the bar may not span two dates.
            // Example, 15:30–22:00: the bar 21:55–22:00 is in; 22:00–22:05 is out.
            if (!(winEnd>winStart)) return s>=winStart || e<=winEnd; if (!(s>=winStart && e<=winEnd)) return false; return tStart.Date==tEnd.AddTicks(-1).Date;
        }
        // En una ventana que cruza la medianoche, las velas previas al inicio pertenecen a la ventana del día anterior.
        private DateTime WindowDay(DateTime tStart) {
            return !(winEnd>winStart) && !(tStart.TimeOfDay>=winStart) ? tStart.Date.AddDays(-1) : tStart.Date;
        }
        /// <summary>
        /// Parses the separator setting into two parallel lists: time with label, and the New York
        /// flag. Segments are split on ';'.
        /// </summary>
        private void ParseSeparators() {
            separators.Clear();sepNy.Clear();
            foreach (string part in (Separadores ?? Res.B()).Split(';')) {
                // Segments shorter than four characters are ignored, so empty entries between
                // semicolons are dropped.
                string seg = part.Trim(); if (seg.Length < 4) continue;
                // A three-character prefix (case-insensitive) marks a separator as New York time
                // and is removed before parsing.
                bool ny = seg.StartsWith(Res.bOp(), StringComparison.OrdinalIgnoreCase); if (ny) seg = seg.Substring(3).Trim();
                // The time is the text before the first space; the rest, trimmed, is the label.
                // Example: "09:00 EUROPA" gives 09:00 and label EUROPA.
                int space = seg.IndexOf(' '); string time = space > 0 ? seg.Substring(0, space) : seg; string label = space > 0 ? seg.Substring(space + 1).Trim() : Res.B();
                // Segments whose time does not parse are skipped, which keeps the two lists the
                // same length.
                TimeSpan span; if (TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out span)) { separators.Add(new KeyValuePair<TimeSpan,string>(span,label)); sepNy.Add(ny); }
            }
        }
        /// <summary>
        /// Builds the main panel text: header, multi-timeframe line, trend, trade state, zones,
        /// incomplete sessions, confluence, recent events and the details hint. It then outputs it
        /// through SuitePanelOut and refreshes or removes the details block.
        /// </summary>
        private void DrawPanel(ScanState ev,PositionSnapshot b,bool licensed){
            var inv=CultureInfo.InvariantCulture;
            var f=new SimpleFont(Res.atf(),PanelTamano){Bold=true};
            // Unlicensed or switched off: a short status is shown. Its wording depends on whether
            // the license is still being checked. The details drawing is removed and ccDetails
            // cleared, so the control center does not keep stale details.
            if (!licensed || !Activar){
                string m=!licensed ? (lic.State==ScLicenseState.Checking ? Res.bOR() : Res.bOq()) : Res.bOQ();
                SuitePanelOut(m, Brushes.Black, f, !licensed?Brushes.Salmon:Brushes.White);
                base.RemoveDrawObject(Res.WN()); ccDetails = Res.B();
                return;
            }
            var ts = trendInfo;
            var st = new StringBuilder();
            Brush bg=Brushes.Black;
            // The header notes a pending edition when updVersion is set.
            st.AppendLine(Res.bOr() + (updVersion.Length > 0 ? Res.bOS() + updVersion + Res.bOs() : Res.B()));
            st.AppendLine(MtfLine());
            string ma = ts != null && ts.Label.Length>0 ? ts.Label+(ts.IsReversal?Res.bOT():Res.B()) : Res.Ba();
            st.AppendLine(Res.bOt()+ma+(ts!=null && !double.IsNaN(ts.LowerBound)?Res.bOU()+ts.LowerBound.ToString(Res.Bq(),inv):Res.B()));
            if (MostrarAlineacionMTF && mtfAlign.Length > 0) st.AppendLine(Res.bOu() + mtfAlign);
            // Marker chosen by visual state; ComputeVisualState sets the strings compared here.
            string vst = visualState==Res.rp() ? Res.BNL() : (visualState==Res.Od() || visualState==Res.bOV() ? Res.bOv() : (visualState==Res.FT() ? Res.beI() : Res.beh()));
            st.AppendLine(Res.aDg()+vst+visualState+(visualDir!=0 ? (visualDir>0 ? Res.bOw() : Res.bOW()) : Res.B())+Res.hE()+visualNote);
            st.AppendLine();
            // Background follows the trend: grey with no direction, green or red on a confirmed
            // change, goldenrod in transition, brown when weakening, and green or red while
            // active.
            if (ts!=null && MostrarTendencia){
                string tl=ts.BarIndex>0 ? Res.Cb() : Res.CB();
                if (ts.BarIndex == 0) { st.AppendLine(Res.bOX()); bg=Brushes.DimGray; }
                else if (ts.Phase == ScTrendPhase.CambioConfirmado) { st.AppendLine(ts.BarIndex>0?Res.bOY():Res.bOx()); bg=ts.BarIndex>0?Brushes.DarkGreen:Brushes.DarkRed; }
                else if (ts.Phase == ScTrendPhase.Transicion) { st.AppendLine(Res.bOy()+tl+Res.Ee()+(ts.BarIndex>0?Res.bOz():Res.bOZ())); bg=Brushes.DarkGoldenrod; }
                else if (ts.Phase == ScTrendPhase.Debilitandose) { st.AppendLine(Res.BeS()+tl+Res.boA()); bg=Brushes.SaddleBrown; }
                else { st.AppendLine((ts.BarIndex>0?Res.eI():Res.eh())+Res.fJ()+tl+Res.boa()); bg=ts.BarIndex>0?Brushes.DarkGreen:Brushes.DarkRed; }
                st.AppendLine(ts.Tag);
                if (ts.Source.Length>0) st.AppendLine(ts.Source);
                if (ts.Text.Length>0) st.AppendLine(Res.boB()+ts.Text);
                st.AppendLine();
            }
            // entrada / VIGILAR / NO OPERAR
            bool isLong = ev.State==NQ.ScState.LongSetup, isShort = ev.State==NQ.ScState.ShortSetup;
            // With a setup on this bar, a direction blocked by the strict filter gets a no-trade
            // line naming the context timeframe in place of the setup details.
            if (isLong || isShort){
                if (MtfBlocks(isLong?1:-1)){st.AppendLine(Res.bob());st.AppendLine(Res.boC()+MtfTfContexto+Res.boc());}
                else{
                st.AppendLine(Res.boD()+(isLong?Res.wP():Res.wo())+(ev.IsBullish?Res.Fw():Res.BNT()));
                st.AppendLine(PlainSetup(ev));
                st.AppendLine(Res.bBm()+(double.IsNaN(ev.Resistance)?Res.Ba():ev.Resistance.ToString(Res.Bq(),inv))+Res.bod()+(double.IsNaN(ev.Momentum)?Res.Ba():ev.Momentum.ToString(Res.Bq(),inv)));
                // Adds a warning when the setup runs against a nonzero chart trend direction.
                if (ts!=null && ts.BarIndex!=0 && ts.BarIndex!=(isLong?1:-1))st.AppendLine(Res.boE());
                // Without the trend section, the setup side sets the background.
                if (!MostrarTendencia) bg=isLong?Brushes.DarkGreen:Brushes.DarkRed;
                }
            } else if (ev.State==NQ.ScState.WatchLong || ev.State==NQ.ScState.WatchShort){
                // Watch state: shows the first missing condition in plain words, and the window
                // range when the engine marks it invalidated.
                bool watchLong=ev.State==NQ.ScState.WatchLong;
                st.AppendLine(Res.boe()+(watchLong?Res.wP():Res.wo())+Res.beN());
                st.AppendLine(Res.boF()+(ev.Closes.Count>0?Res.IT()+PlainMissing(ev.Closes[0])+Res.F():Res.bof()));
                if (ev.Invalidated)st.AppendLine(Res.boG()+VentanaInicio+Res.dr()+VentanaFin+Res.cR());
            } else {
                // Neither setup nor watch: PlainBlocker turns the engine's first blocker into a
                // reason and an optional tip.
                string why,advice;
                PlainBlocker(ev,out why,out advice);
                st.AppendLine(Res.bob()); st.AppendLine(why); if (advice.Length>0) st.AppendLine(advice);
                // An extra line appears when there is no setup while a directional trend is
                // active.
                if (ts!=null && ts.BarIndex!=0 && ts.Phase==ScTrendPhase.Activa)st.AppendLine(Res.bog());
            }
            // Zonas de interés
            if (MostrarZonas && zoneInfo != null) {
                st.AppendLine();
                // With an active zone, the panel shows its kind, its state and whether it agrees
                // with the trend. Otherwise it shows the nearest zones above and below.
                var lead = zoneInfo.ActiveZone;
                if (lead != null) {
                    st.AppendLine(Res.boH());
                    st.AppendLine(Res.boh()+lead.TypeLabel()+Res.aM()+ZoneRecord.StateLabel(lead.State)+Res.cR());
                    if (ts != null && ts.BarIndex!=0) st.AppendLine(lead.Direction==ts.BarIndex?Res.boi() : Res.boI());
                    if (zoneInfo.ZoneCount != 0) st.AppendLine(Res.boJ()+(zoneInfo.ZoneCount>0?Res.CH():Res.Ch())+Res.boj());
                    else st.AppendLine(Res.boK());
                } else {
                    var up = zoneInfo.Latest; var dn = zoneInfo.Previous;
                    // Distance to the zone above in ticks, measured from the close. Example: zone
                    // high 18050, close 18040, tick 0.25 gives 40.
                    if (up != null) st.AppendLine(Res.bok()+up.TypeDescription()+Res.Bs()+ZoneRange(up)+Res.a()+ZoneRecord.StateLabel(up.State)+Res.HS()+((up.High-b.HighPrice)/base.TickSize).ToString(Res.BR(),inv)+Res.df());
                    if (dn != null) st.AppendLine(Res.boL()+dn.TypeDescription()+Res.Bs()+ZoneRange(dn)+Res.a()+ZoneRecord.StateLabel(dn.State)+Res.HS()+((b.HighPrice-dn.Low)/base.TickSize).ToString(Res.BR(),inv)+Res.df());
                    if (up == null && dn == null) st.AppendLine(Res.bol());
                }
                // For the strongest zone, the high is shown when its direction is negative and the
                // low otherwise.
                if (zoneInfo.Strongest != null) st.AppendLine(Res.boM()+(zoneInfo.Strongest.Direction<0?Res.CX()+zoneInfo.Strongest.High.ToString(Res.Bq(),inv):Res.Cx()+zoneInfo.Strongest.Low.ToString(Res.Bq(),inv))+Res.F());
            }
            // Rangos de sesión
            string rngs = ((asiaRange.SessionActive && asiaRange.IsIncomplete && MostrarAsia) ? Res.bom() : Res.B()) + ((europaRange.SessionActive && europaRange.IsIncomplete && MostrarEuropa) ? Res.boN() : Res.B());
            // Notes the Asia and Europe windows only when they are active, flagged incomplete, and
            // enabled for display.
            if (rngs.Length>0) { st.AppendLine(); st.AppendLine(rngs.Trim()); }
            // Niveles cercanos y último evento de ruptura/fallo/retest
            if (confluenceText.Length>0 || lastLevelEvent.Length>0) {
                st.AppendLine();
                if (confluenceText.Length>0) st.AppendLine(Res.bfY() + confluenceText);
                if (lastLevelEvent.Length>0) st.AppendLine(Res.bon() + lastLevelEvent);
            }
            // Eventos recientes con hora
            if (EventosEnPanel > 0 && recentEvents.Count > 0) {
                st.AppendLine(); st.AppendLine(Res.boO());
                int shown = 0;
                // recentEvents is stored oldest first, so it is read backwards to list the newest
                // EventosEnPanel entries.
                for (int i = recentEvents.Count - 1; i >= 0 && shown < EventosEnPanel; i--, shown++) st.AppendLine(Res.uh() + recentEvents[i]);
            }
            // The hint for the details button is appended only while details are hidden.
            st.Append(detallesVisibles ? Res.B() : Res.boo());
            SuitePanelOut(st.ToString().TrimEnd(), bg, f, Brushes.White);
            // Details are also built while registered with the control center, so ccDetails stays
            // current for publishing even when the chart does not show them.
            if (detallesVisibles || ccInfo != null) DrawDetails(ev, b); else base.RemoveDrawObject(Res.WN());
        }
        /// <summary>
        /// Zone range as high then low, with invariant formatting.
        /// </summary>
        private static string ZoneRange(ZoneRecord z){return z.High.ToString(Res.Bq(),CultureInfo.InvariantCulture)+Res.dr()+z.Low.ToString(Res.Bq(),CultureInfo.InvariantCulture);}
        /// <summary>
        /// Turns the engine's ev.Highs items into plain phrases by prefix. Unmatched items are
        /// dropped, and an empty result gives a default sentence.
        /// </summary>
        private string PlainSetup(ScanState ev) {
            var parts = new List<string>();
            foreach (string it in ev.Highs) {
                if (it.StartsWith(Res.boP()) || it.StartsWith(Res.bop())) parts.Add(Res.boQ());
                else if (it.StartsWith(Res.boq())) parts.Add(Res.boR());
                else if (it.StartsWith(Res.qX())) parts.Add(Res.bor());
                else if (it.StartsWith(Res.boS())) parts.Add(Res.bos());
            }
            return parts.Count>0 ? Res.boT()+string.Join(Res.Bt(),parts.ToArray())+Res.F() : Res.bot();
        }
        /// <summary>
        /// Maps a missing-condition message to plain words by its prefix. The first match wins, and
        /// an unknown message comes back unchanged.
        /// </summary>
        private static string PlainMissing(string m) {
            if (m.StartsWith(Res.boU())) return Res.bou();
            if (m.StartsWith(Res.boV())) return Res.bov();
            if (m.StartsWith(Res.BOF())) return Res.boW();
            if (m.StartsWith(Res.hV())) return Res.bow();
            if (m.StartsWith(Res.qX())) return Res.boX();
            if (m.StartsWith(Res.boS())) return Res.box();
            if (m.StartsWith(Res.boY())) return Res.boy();
            if (m.StartsWith(Res.boZ())) return Res.boz();
            if (m.StartsWith(Res.bPA())) return Res.bPa();
            return m;
        }
        /// <summary>
        /// Derives the reason and tip from the first entry of ev.Lows. The chain is checked in
        /// order and the first match wins; one branch matches with Contains instead of StartsWith.
        /// With no match, the first missing condition from ev.Closes is used, and with neither, the
        /// defaults set just below remain.
        /// </summary>
        private void PlainBlocker(ScanState ev,out string why,out string advice) {
            string b=ev.Lows.Count>0?ev.Lows[0]:Res.B();
            why=Res.bPB(); advice=Res.bPb();
            if (b.StartsWith(Res.bPC())) { why=Res.bPc(); advice=Res.bPD()+InicioSesionNY+Res.bPd(); }
            else if (b.StartsWith(Res.bnf())) { why=Res.bPE(); advice=Res.bPe(); }
            else if (b.StartsWith(Res.bPF())) { why=Res.bPf(); advice=Res.bPG()+MinutosOpeningRange+Res.bPg(); }
            else if (b.StartsWith(Res.bPH())) { why=Res.bPh(); advice=Res.bPI(); }
            else if (b.StartsWith(Res.Em())) { why=Res.bPi(); advice=Res.bPJ(); }
            else if (b.StartsWith(Res.bPj())) { why=Res.bPK(); advice=Res.bPk(); }
            else if (b.Contains(Res.bPL())) { why=Res.bPl(); advice=Res.bPM(); }
            else if (b.StartsWith(Res.bPm())) { why=Res.bPN(); advice=Res.bPn(); }
            else if (b.StartsWith(Res.bPO())) { why=Res.bPo(); advice=Res.bPP(); }
            else if (b.StartsWith(Res.bPp())) { why=Res.bPQ(); advice=Res.bPq(); }
            else if (b.StartsWith(Res.bPR())) { why=Res.bPr(); advice=Res.bPS(); }
            else if (b.StartsWith(Res.bPs())) { why=Res.bPT(); advice=Res.bPS(); }
            else if (b.StartsWith(Res.bPt())) { why=Res.bPU(); advice=Res.bPu(); }
            else if (b.StartsWith(Res.bPV())) { why=Res.boG()+VentanaInicio+Res.dr()+VentanaFin+Res.cR(); advice=Res.B(); }
            else if (ev.Closes.Count>0) { why=Res.bPv()+PlainMissing(ev.Closes[0])+Res.F(); advice=Res.bPb(); }
        }
        /// <summary>
        /// Builds the technical details text from the scan state, snapshot and helper states, then
        /// hands it to SuiteDetailsOut, which decides whether it is drawn.
        /// </summary>
        private void DrawDetails(ScanState ev,PositionSnapshot b){
            var inv=CultureInfo.InvariantCulture; var sb=new StringBuilder();
            var font=new SimpleFont(Res.Beq(),DetallesTamano);
            sb.AppendLine(Res.bPW());
            sb.AppendLine(Res.bPw());
            sb.AppendLine(Res.bPX()+EstadoTexto(ev.State)+((ev.State==NQ.ScState.Neutral) && ev.Confirmed?Res.bPx():Res.B()));
            sb.AppendLine(Res.bPY()+ev.SwingIndex+Res.bPy()+ev.ZoneStartIndex+Res.bPZ()+ev.ZoneEndIndex+Res.aN());
            // VWAP lines only exist once the engine reports a VWAP; before that, the text says
            // which opening time it is waiting for.
            if (ev.IsVwapAbove) {
                string slope = ev.Slope==ScSlope.Up ? Res.Ek() : (ev.Slope==ScSlope.Down ? Res.EK() : Res.bPz());
                sb.AppendLine(Res.bpA() + ev.LowWater.ToString(Res.Bq(), inv));
                sb.AppendLine(Res.bpa() + slope + (ev.VwapEvent!=NQ.ScVwapEvent.None ? Res.bpB() + VwapEventoTexto(ev.VwapEvent) : Res.B()));
                // ev.PivotLow is in ticks, so multiplying by TickSize gives points. Example: 12
                // ticks at 0.25 is 3 points.
                sb.AppendLine(Res.bpb() + (ev.PivotLow*base.TickSize).ToString(Res.ahS(),inv)+Res.bpC()+ev.PivotLow.ToString(Res.aIy(),inv)+Res.cp());
            } else sb.AppendLine(Res.bpc()+InicioSesionNY+Res.ku());
            sb.AppendLine(Res.bpD()+b.LowPrice.ToString(Res.BR(),inv)+Res.bpd()+(double.IsNaN(ev.VolumeRatio)?Res.Ba():ev.VolumeRatio.ToString(Res.BR(),inv))+Res.a()+(double.IsNaN(ev.EntryLevel)?Res.Ba():ev.EntryLevel.ToString(Res.Bq(),inv)+Res.cm())+Res.Bs()+VolumenTexto(ev.VolumeClass));
            // Delta figures are shown only when delta is on, flow data exists, and the engine sets
            // IsVwapBelow. Otherwise a line says delta is unavailable or off.
            if (!UsarDelta || ev.Flow==NQ.ScFlow.Unavailable || !ev.IsVwapBelow)sb.AppendLine(Res.bpE()+(UsarDelta?Res.asf():Res.MM()));
            else sb.AppendLine(Res.bpe()+ev.StopLevel.ToString(Res.aFW(),inv)+Res.Bs()+(ev.VolumeRank>0?Res.bpf():(ev.VolumeRank<0?Res.bpF():Res.bP()))+Res.bpG()+(ev.IsSqueezed?ev.TargetLevel.ToString(Res.aFW(),inv):Res.bpg())+Res.a()+(ev.Flow==NQ.ScFlow.Full?Res.bKk():Res.bQ()));
            sb.AppendLine(Res.bpH()+(ev.Trend==NQ.ScTrend.Bull ? Res.bpi() : (ev.Trend==NQ.ScTrend.Bear ? Res.bpI() : Res.bph())));
            if (ev.IsExpanding) {
                string brk = ev.BreakIndex>0 ? Res.bpK() : (ev.BreakIndex<0 ? Res.bpj() : Res.bpJ());
                sb.AppendLine(Res.bpk()+ev.TrailLevel.ToString(Res.Bq(),inv)+Res.dL()+ev.Support.ToString(Res.Bq(),inv)+Res.a()+brk);
            } else sb.AppendLine(Res.bpk()+(ev.IsVwapAbove ? Res.bpL()+MinutosOpeningRange+Res.Bjp() : Res.Ba()));
            // When no breakout stage is current, the previous stage is shown, tagged so it reads
            // as past.
            NQ.ScBoStage stage = ev.BoStage!=NQ.ScBoStage.None ? ev.BoStage : ev.PriorBoStage;
            string stageTag = ev.BoStage!=NQ.ScBoStage.None ? Res.bpM() : (ev.PriorBoStage!=NQ.ScBoStage.None ? Res.bpl() : Res.B());
            sb.AppendLine(Res.bpm()+stageTag+BreakoutText(stage));
            sb.AppendLine(Res.bpN()+RetestText(stage));
            // Entry and invalidation are printed only for a non-neutral state with a nonzero bar
            // count.
            bool active = ev.State!=NQ.ScState.Neutral && ev.BarCount!=0;
            sb.AppendLine(Res.bpn()+(active && !double.IsNaN(ev.Resistance) ? ev.Resistance.ToString(Res.Bq(),inv) : Res.Ba()));
            sb.AppendLine(Res.bpO()+(active && !double.IsNaN(ev.Momentum) ? ev.Momentum.ToString(Res.Bq(),inv) : Res.Ba()));
            sb.AppendLine(Res.bpo()+(ev.Volumes.Count==0 ? Res.Bo() : string.Join(Res.Bt(),ev.Volumes.ToArray()).Replace(Res.bNX(),Res.Bwl()).Replace(Res.bNx(),Res.tR())));
            if (ev.State==NQ.ScState.Neutral && ev.Lows.Count>0) sb.AppendLine(Res.bpP()+ev.Lows[0]);
            else if ((ev.State==NQ.ScState.WatchLong || ev.State==NQ.ScState.WatchShort) && ev.Closes.Count>0) sb.AppendLine(Res.bpp()+string.Join(Res.Bt(),ev.Closes.ToArray()));
            // Trend engine counters: bars since break, bars since zone, score, and a rank whose
            // label depends on IsLocked.
            if (trendInfo != null) sb.AppendLine(Res.bpQ()+trendInfo.BarsSinceBreak.ToString(Res.aqN(),inv)+Res.bpq()+trendInfo.BarsSinceZone.ToString(Res.aqN(),inv)+Res.bpR()+trendInfo.Score.ToString(Res.aqN(),inv)+Res.a()+(trendInfo.IsLocked?Res.bpS():Res.bpr())+trendInfo.Rank.ToString(Res.aqN(),inv));
            if (zoneInfo != null) foreach (var z in zoneInfo.Zones) sb.AppendLine(Res.bps() + z.TypeDescription() + Res.Bs() + ZoneRange(z) + Res.a() + ZoneRecord.StateLabel(z.State) + Res.bpT() + z.Relevance + Res.bpt() + z.Breaks);
            if (asiaRange != null && asiaRange.SessionActive) sb.AppendLine(Res.bpU() + asiaRange.windowHigh.ToString(Res.Bq(),inv) + Res.bpu() + asiaRange.windowLow.ToString(Res.Bq(),inv) + (asiaRange.WindowOpen ? Res.bpv() : Res.bpV()));
            if (europaRange != null && europaRange.SessionActive) sb.AppendLine(Res.bpW() + europaRange.windowHigh.ToString(Res.Bq(),inv) + Res.bpu() + europaRange.windowLow.ToString(Res.Bq(),inv) + (europaRange.WindowOpen ? Res.bpv() : Res.bpV()));
            if (openRange != null && (openRange.IsArmed || openRange.IsRangeOpen)) sb.AppendLine(Res.bpw() + openRange.RangeHigh.ToString(Res.Bq(),inv) + Res.dL() + openRange.RangeLow.ToString(Res.Bq(),inv) + Res.PK() + openRange.Mid.ToString(Res.Bq(),inv) + (openRange.IsRangeOpen?Res.bpX():Res.B()));
            // The active trend line's price is evaluated at the last processed bar.
            if (trendLines != null && trendLines.ActiveTrendLine != null) { Licensing.TrendLine line = trendLines.ActiveTrendLine; sb.AppendLine(Res.bpx() + (line.Direction > 0 ? Res.CH() : Res.Ch()) + Res.a() + (line.Phase==0 ? Res.BwR() : (line.Phase==1 ? Res.bpy() : Res.bpY())) + Res.bpZ() + line.PriceAt(tzLast.Index).ToString(Res.Bq(),inv)); }
            if (trendInfo!=null && !double.IsNaN(trendInfo.LowerBound)) sb.AppendLine(Res.bpz()+trendInfo.LowerBound.ToString(Res.Bq(),inv)+Res.a()+trendInfo.Text);
            sb.AppendLine(Res.bQA()+VentanaInicio+Res.Ba()+VentanaFin+(b.IsProtected?Res.bQB():Res.bQa()));
            sb.Append(Res.bPX()+visualState);
            SuiteDetailsOut(sb.ToString(), font);
        }
        /// <summary>
        /// Display text for each scan state. Any other value falls to the neutral text.
        /// </summary>
        private static string EstadoTexto(NQ.ScState s){
            switch(s){case NQ.ScState.LongSetup:return Res.bQb();case NQ.ScState.ShortSetup:return Res.bQC();case NQ.ScState.WatchLong:return Res.bQc();case NQ.ScState.WatchShort:return Res.bQD();default:return Res.bQd();} }
        /// <summary>
        /// Any VWAP event without its own case shows the placeholder.
        /// </summary>
        private static string VwapEventoTexto(NQ.ScVwapEvent e){switch(e){case NQ.ScVwapEvent.Reclaim:return Res.bQE();case NQ.ScVwapEvent.Loss:return Res.bQe();case NQ.ScVwapEvent.BullRejection:return Res.bEZ();case NQ.ScVwapEvent.BearRejection:return Res.bEz();case NQ.ScVwapEvent.Trapped:return Res.bQF();default:return Res.Ba();}}
        private static string VolumenTexto(NQ.ScVolClass v){switch(v){case NQ.ScVolClass.Low:return Res.bQf();case NQ.ScVolClass.Normal:return Res.Fd();case NQ.ScVolClass.High:return Res.bQG();case NQ.ScVolClass.VeryHigh:return Res.bQg();default:return Res.Ky();}}
        /// <summary>
        /// Confirmed, Retest and RetestConfirmed share one breakout text; the retest detail comes
        /// from RetestText.
        /// </summary>
        private static string BreakoutText(NQ.ScBoStage s){switch(s){case NQ.ScBoStage.Detected:return Res.bQH();case NQ.ScBoStage.Confirmed:case NQ.ScBoStage.Retest:case NQ.ScBoStage.RetestConfirmed:return Res.sk();case NQ.ScBoStage.Failed:return Res.bQh();default:return Res.Ba();}}
        private static string RetestText(NQ.ScBoStage s){if(s==NQ.ScBoStage.Retest)return Res.bQI();if(s==NQ.ScBoStage.RetestConfirmed)return Res.rp();if(s==NQ.ScBoStage.Confirmed)return Res.bIT();return Res.Ba();}
        // ---- ajustes de estructura y perfil ----
        private AnalyzerSettings TrendSettings(double minTicks){ return new AnalyzerSettings{ MinBodyRatio=base.TickSize, MinConfirmBars=EstructuraSensibilidad, ZoneWidthLimit=minTicks,
            UseTrendFilter=SwingAdaptativo, RetraceRatio=SwingAtrMult, MinSwingBars=TendenciaConfirmVelas, ConfirmMode=ModoConfirmacion, AllowRetest=ExigirVwapConfirmar, EnableLiquidity=AvisosAnticipativos }; }

        /// <summary>
        /// Under the default profile, the recommended values are written over the user's. It runs
        /// at DataLoaded, so edits to these properties have no effect until a custom profile is
        /// chosen.
        /// </summary>
        private void ApplyProfile(){
            if(Perfil!=NQ.ScPerfil.TalsaTec1MAnticipacion) return;
            MtfTfEstructura=3;MtfTfContexto=15;MostrarMTF3=true;MostrarMTF15=true;MostrarAlineacionMTF=true;FiltroMTFEstricto=false;MtfMinTicks3=30;MtfMinTicks15=60;
            MostrarHH=true;MostrarHL=true;MostrarLH=true;MostrarLL=true;EstructuraSensibilidad=3;EstructuraMinTicks=20;SwingAdaptativo=true;SwingAtrMult=0.75;
            AvisosAnticipativos=true;AlertaAnticipativa=true;MostrarNivelCambio=true;MostrarTendencia=true;MarcarCambioTendencia=true;
            ModoConfirmacion=ScConfirmMode.RetestOSostenido;TendenciaConfirmVelas=3;ExigirVwapConfirmar=true;
            MostrarAsia=true;AsiaInicio=Res.bOC();AsiaFin=Res.bOc();MostrarEuropa=true;EuropaInicio=Res.bOc();EuropaFin=Res.aQF();ZonaHorariaSesiones=Res.adl();CoberturaMinima=90;
            MostrarOR5=true;OR5Inicio=Res.aQh();OR5Duracion=5;OR5Fin=Res.ati();VentanaHoraNY=true;VentanaInicioNY=Res.aQh();VentanaFinNY=Res.ati();
            Separadores=Res.bOb();MostrarTrendLines=true;TLSeparacion=10;TLMinTicks=10;TLRuptura=true;TLRetest=true;
            MostrarVwap=true;MostrarBandas1=true;MostrarBandas2=true;MostrarBandas3=false;MostrarZonas=true;ZonasPorLado=2;ZonaDistanciaMax=240;RegistroCsv=true;
        }
        // Ventana principal entre dos instantes expresados en hora de Nueva York.
        private bool InWindowNy(DateTime startEt,DateTime endEt){
            // Window test in New York time with the bounds parsed on every call. Unlike InWindow,
            // it has no same-date check; a window that crosses midnight accepts a start after its
            // beginning or an end before its close.
            TimeSpan a=ParseTime(VentanaInicioNY,new TimeSpan(9,30,0)),b=ParseTime(VentanaFinNY,new TimeSpan(16,0,0));
            TimeSpan s=startEt.TimeOfDay,e=endEt.TimeOfDay; if(e==TimeSpan.Zero)e=TimeSpan.FromHours(24);
            if(!(b>a)) return s>=a || e<=b; return s>=a && e<=b;
        }
        /// <summary>
        /// Labelled levels handed to the zone analyzer: the change level, the last two labelled
        /// swings, the VWAP, closed and complete Asia and Europe highs and lows, and the opening
        /// range once armed.
        /// </summary>
        private Dictionary<string,double> ZoneConfluenceLevels(ScanState ev){
            var map=new Dictionary<string,double>();
            if(trendInfo!=null&&!double.IsNaN(trendInfo.LowerBound))map[Res.bQi()]=trendInfo.LowerBound;
            List<ZoneTouch> swings=trendEngine.Swings;
            // Walks the swings from the newest and keeps up to two with a label not already
            // present. Example: labels LH, (blank), HL, HH from the newest yield LH and HL.
            for(int i=swings.Count-1,n=0;i>=0&&n<2;i--)if(swings[i].Note.Length>0&&!map.ContainsKey(swings[i].Note)){map[swings[i].Note]=swings[i].Price;n++;}
            if(ev.IsVwapAbove) map[Res.cW()]=ev.LowWater;
            if(asiaRange.WindowClosed&&!asiaRange.IsIncomplete){map[Res.aMb()]=asiaRange.windowHigh;map[Res.aMC()]=asiaRange.windowLow;}
            if(europaRange.WindowClosed&&!europaRange.IsIncomplete){map[Res.aMc()]=europaRange.windowHigh;map[Res.aMD()]=europaRange.windowLow;}
            if(openRange.IsArmed){map[Res.eM()]=openRange.RangeHigh;map[Res.en()]=openRange.RangeLow;}
            return map; }
        // ---- estado intuitivo (visual); no afecta al motor ----
        private void ComputeVisualState(ScanState ev){
            // Reduces the engine and trend state to one visual state, direction and note, checked
            // in priority order. The first match returns. It only feeds display and publishing.
            var ts=trendInfo;
            visualDir=0; visualNote=Res.B();
            bool setupNow = ev.State==NQ.ScState.LongSetup || ev.State==NQ.ScState.ShortSetup;
            // In transition or weakening, lead is the side opposite the current trend direction;
            // otherwise it is 0.
            int lead = ts!=null && (ts.Phase==ScTrendPhase.Transicion || ts.Phase==ScTrendPhase.Debilitandose) ? -ts.BarIndex : 0;
            if (setupNow){
                visualDir = ev.State==NQ.ScState.LongSetup ? 1 : -1;
                // A setup blocked by the strict multi-timeframe filter shows as the caution state,
                // not as a go.
                if (MtfBlocks(visualDir)) { visualState=Res.FT(); visualNote=Res.bQJ(); return; }
                visualState=Res.rp(); visualNote=Res.bQj(); return;
            }
            // Transition with nearby confluence is reported as an early move toward lead, and the
            // confluence text is quoted in the note.
            if (lead!=0 && ts.Phase==ScTrendPhase.Transicion && confluenceText.Length>0){visualState=Res.bOV();visualDir=lead;visualNote=Res.bQK()+confluenceText+Res.bQk();return;}
            bool watch = ev.State==NQ.ScState.WatchLong || ev.State==NQ.ScState.WatchShort;
            // A watch whose score (ev.SwingIndex) is at or above UmbralSetup is shown as almost a
            // setup. Example: threshold 70 and score 72 qualify; 65 falls through to the next
            // branch.
            if (watch){ if (ev.SwingIndex >= UmbralSetup){ visualState=Res.Od(); visualDir=ev.State==NQ.ScState.WatchLong?1:-1; visualNote=Res.bQL()+(ev.Closes.Count>0?PlainMissing(ev.Closes[0]):Res.bQl())+Res.F(); return; } }
            // Remaining watches, or any lead direction, become the caution state. The lead
            // direction wins over the watch side.
            if (watch || lead!=0){visualState=Res.FT();visualDir=lead!=0?lead:(ev.State==NQ.ScState.WatchLong?1:-1);visualNote=lead!=0?Res.bQm():Res.bQM();return;}
            // Neutral: the note names the trend direction when there is one.
            visualState=Res.bQN();visualNote=ts!=null&&ts.BarIndex!=0?Res.Dh()+(ts.BarIndex>0?Res.CH():Res.Ch())+Res.bQO():Res.bQn();
        }
        // ---- feedback MTF ----
        private bool MtfBlocks(int dir){ return FiltroMTFEstricto && info15!=null && info15.BarIndex!=0 && info15.BarIndex!=dir; }
        /// <summary>
        /// Trend symbol. Checks run in order: no state or no direction, then transition, then
        /// weakening, then the up or down arrow by sign.
        /// </summary>
        private static string Arrow(TrendState t){ if(t==null||t.BarIndex==0)return Res.TX(); if(t.Phase==ScTrendPhase.Transicion)return Res.bQo(); if(t.Phase==ScTrendPhase.Debilitandose)return Res.pa(); return t.BarIndex>0?Res.ahl():Res.ahL(); }
        private string MtfLine(){
            // Per-timeframe text. An engine with no bars gives one label. With no direction, the
            // label depends on whether fewer than four swings exist. Otherwise the arrow and
            // description are shown.
            Func<TrendState,TrendEngine,string> f=(ti,en)=> en==null||en.Count<1 ? Res.JA() : (ti==null||ti.BarIndex==0 ? (en.Swings.Count<4?Res.bnf():Res.EF()) : Arrow(ti)+Res.Bs()+TrendEngine.Describe(ti));
            var parts=new List<string>();
            if(MostrarMTF15)parts.Add(MtfTfContexto+Res.aoL()+f(info15,trend15));
            if(MostrarMTF3)parts.Add(MtfTfEstructura+Res.aoL()+f(info3,trend3));
            parts.Add(Res.bHN()+f(trendInfo,trendEngine));
            return string.Join(Res.bkK(),parts.ToArray());
        }
        // ---- registro de eventos para el CSV ----
        private void LogEvents(ScanState ev,PositionSnapshot b,List<string> levelEvents){
            // Outcomes of records already tracked are updated with this bar's high, low and close
            // before new records are added, so no record is scored on the bar that created it.
            if(eventLog==null) return;
            eventLog.UpdateOutcomes(b.StopPrice,b.TargetPrice,b.HighPrice,trendInfo,eventFinished);
            // (texto, sentido ±1)
            var collected=new List<KeyValuePair<string,int>>();
            // Each collected event pairs its text with a direction (+1, -1 or 0).
            TrendState tg=trendInfo;
            // A trend detail takes the trend direction when confirmed, and the opposite during
            // weakening or transition. Example: an up trend (BarIndex 1) that is weakening logs
            // -1.
            if(tg.Detail.Length>0) collected.Add(new KeyValuePair<string,int>(tg.Detail,tg.IsConfirmed?tg.BarIndex:(tg.Phase==ScTrendPhase.Debilitandose||tg.Phase==ScTrendPhase.Transicion?-tg.BarIndex:tg.BarIndex)));
            foreach(var m in levelEvents){
                // Change-level messages are skipped here because they already arrived as the trend
                // detail above.
                if(m.Contains(Res.bOJ())||m.Contains(Res.cj())) continue;
                // Direction by prefix: the up and down arrows give ±1; two break prefixes give -1
                // when a downside marker is present and +1 otherwise; the retest prefix reverses
                // that; anything else gives 0.
                int dir=m.StartsWith(Res.ahl())?1:(m.StartsWith(Res.ahL())?-1:((m.StartsWith(Res.bQP())||m.StartsWith(Res.bQp()))?(m.Contains(Res.bQQ())||m.Contains(Res.aOh())||m.Contains(Res.CB())?-1:1):(m.StartsWith(Res.Kc())?(m.Contains(Res.bQQ())||m.Contains(Res.aOh())?1:-1):0)));
                // Explicit markers in the text override the prefix rules.
                if(m.Contains(Res.bQq())) dir=-1; else if(m.Contains(Res.bQR())) dir=1;
                collected.Add(new KeyValuePair<string,int>(m,dir));
            }
            // A new setup is logged with its side.
            if(ev.IsBullish) collected.Add(new KeyValuePair<string,int>(ev.State==NQ.ScState.LongSetup?Res.bQS():Res.bQr(),ev.State==NQ.ScState.LongSetup?1:-1));
            var inv=CultureInfo.InvariantCulture; foreach(var h in collected){
                // Events with any of these prefixes count as anticipations. Only those carry the
                // trend side as OpposingSide and are marked tracked.
                bool anticip=h.Key.StartsWith(Res.bQs())||h.Key.StartsWith(Res.bQT())||h.Key.StartsWith(Res.bQt())||h.Key.StartsWith(Res.bQU())||h.Key.StartsWith(Res.bQu());
                // Context is spread over the record's fields as they stand: event text in
                // Timeframe, close in EntryPrice, volume in PlannedRisk, delta in RiskAmount, and
                // the historical flag in TargetReached, which WriteCsv uses to skip historical
                // rows.
                var rec=new SignalRecord{
                    EntryTime=b.Timestamp, Symbol=engine.SymbolName, Timeframe=h.Key,
                    SignalName=anticip?Res.bQW():(h.Key.Contains(Res.bBR())?Res.bQv():Res.bQV()),
                    Side=h.Value, OpposingSide=tg.BarIndex==0?0:(anticip?tg.BarIndex:0), IsTracked=anticip&&tg.BarIndex!=0,
                    EntryPrice=b.HighPrice, TrendStatus=TrendEngine.Describe(info15), PhaseLabel=TrendEngine.Describe(info3), AlignmentLabel=TrendEngine.Describe(tg),
                    StrengthLabel=visualState, ZoneLabel=tg.Text, StopPrice=tg.LowerBound, FirstTarget=ev.IsVwapAbove?ev.LowWater:double.NaN, SecondTarget=ev.Volatility,
                    TrendLabel=asiaRange.SessionActive?(asiaRange.IsIncomplete?Res.bQw():asiaRange.windowHigh.ToString(Res.Bq(),inv)+Res.bi()+asiaRange.windowLow.ToString(Res.Bq(),inv)):Res.B(),
                    MomentumLabel=europaRange.SessionActive?(europaRange.IsIncomplete?Res.bQw():europaRange.windowHigh.ToString(Res.Bq(),inv)+Res.bi()+europaRange.windowLow.ToString(Res.Bq(),inv)):Res.B(),
                    VolumeLabel=openRange.IsArmed?openRange.RangeHigh.ToString(Res.Bq(),inv)+Res.bi()+openRange.RangeLow.ToString(Res.Bq(),inv):Res.B(),
                    BiasLabel=trendLines.ActiveTrendLine==null?Res.B():(trendLines.ActiveTrendLine.Direction>0?Res.bQx():Res.bQX())+(trendLines.ActiveTrendLine.Phase==0?Res.BwR():(trendLines.ActiveTrendLine.Phase==1?Res.bQY():Res.bpY())),
                    ConfirmationLabel=zoneInfo!=null&&zoneInfo.ActiveZone!=null?zoneInfo.ActiveZone.TypeDescription():Res.B(),
                    PlannedRisk=b.LowPrice, RiskAmount=b.ClosePrice, HasRisk=b.IsLong, BarCount=ev.SwingIndex, TargetReached=base.State==State.Historical };
                // The tracker keeps the record until its outcome is settled and it moves into
                // eventFinished.
                eventLog.Track(rec);
            }
        }
        /// <summary>
        /// Draws everything structural on the chart: swing labels, change markers, change-level
        /// line and ray, session levels, opening range, trend lines, and this bar's level events
        /// stacked above or below the bar.
        /// </summary>
        private void DrawStructure(int ago,int idx,ScanState ev,List<string> levelEvents){var inv=CultureInfo.InvariantCulture;var ts=trendInfo;
            var tf=new SimpleFont(Res.atf(),9){Bold=true};var tfB=new SimpleFont(Res.atf(),9){Bold=true};var tfS=new SimpleFont(Res.atf(),8);
            // 1) etiquetas de swing, cada una con su propio id
            foreach(var s in new[]{ts.PivotClose,ts.PivotLow}) { if (s==null || s.Note.Length==0) continue;
                // Each swing label has one id per swing strength value, so redrawing replaces the
                // text and a label type switched off is removed.
                string lbl=s.Note;
                bool show = (lbl==Res.du()&&MostrarHH)||(lbl==Res.dW()&&MostrarHL)||(lbl==Res.dv()&&MostrarLH)||(lbl==Res.dV()&&MostrarLL);
                var aid=Res.vx()+s.Strength;
                // Offset ±12 pixels by the swing's flag. The two higher-low/higher-high style
                // labels use the long color, the others the short color.
                if(show)Draw.Text(this,aid,false,lbl,base.CurrentBar-s.Index,s.Price,s.Flag?12:-12,(lbl==Res.du()||lbl==Res.dW())?FlechaLongColor:FlechaShortColor,tf,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);
                else RemoveDrawObject(aid); }
            if(MostrarTendencia && ts.Detail.Length>0 && !ts.Detail.Contains(Res.bOJ()) && !ts.Detail.Contains(Res.cj()))
                AddRecent(ago,(ts.IsBreakout && ts.Message.Length>0 ? ts.Message + Res.hE() : Res.B()) + ts.Detail + (ts.IsReversal ? Res.bOT() : Res.B()));
            // Records the change level and its reason in the recent list whenever both the price
            // and its start bar are known.
            if (!double.IsNaN(ts.EntryPrice) && ts.HighIndex>=0 && MostrarNivelCambio) AddRecent(ago,Res.EV()+ts.EntryPrice.ToString(Res.Bq(),inv)+Res.Ee()+ts.Reason);
            // 2) marcador de cambio posible/confirmado
            if (MostrarTendencia && MarcarCambioTendencia && ts.IsBreakout && ts.Message.Length>0 && ts.Phase!=ScTrendPhase.Activa && ts.Phase!=ScTrendPhase.Ninguna){
                // d is the trend direction on a confirmed change and the opposite side otherwise.
                // A positive d places the marker under the low.
                int d=ts.Phase==ScTrendPhase.CambioConfirmado?ts.BarIndex:-ts.BarIndex;
                bool armed=d>0; Brush col=ts.Phase==ScTrendPhase.CambioConfirmado?(ts.BarIndex>0?FlechaLongColor:FlechaShortColor):(ts.Phase==ScTrendPhase.Debilitandose?Brushes.DarkOrange:Brushes.Gold);
                string label=ts.Message+(ts.IsReversal?Res.BXr():Res.B());
                // Clean mode draws only a symbol at ±24 pixels; otherwise the full message with an
                // outlined box at ±30.
                if(GraficoLimpio){string sym=ts.Phase==ScTrendPhase.Debilitandose?Res.pa():(ts.Phase==ScTrendPhase.Transicion?Res.bQo():Res.bfS());Draw.Text(this,Res.vZ()+idx,false,sym+(ts.IsReversal?Res.BXr():Res.B()),ago,armed?base.Low[ago]:base.High[ago],armed?-24:24,col,tfB,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);}
                else Draw.Text(this,Res.vZ()+idx,false,label,ago,armed?base.Low[ago]:base.High[ago],armed?-30:30,col,tfB,TextAlignment.Center,Brushes.Transparent,Brushes.Black,35);
                if(ts.PivotHigh!=null) Draw.Dot(this,Res.vz()+idx,false,base.CurrentBar-ts.PivotHigh.Index,ts.PivotHigh.Price,col);
            }
            // 3) nivel de cambio
            if (!double.IsNaN(ts.EntryPrice) && ts.HighIndex>=0 && MostrarNivelCambio){
                // The line runs from the level's start bar to its end bar, never to the right of
                // the processed bar, and its id is keyed by the end index.
                Draw.Line(this,Res.bQy()+ts.LowIndex,false,base.CurrentBar-ts.HighIndex,ts.EntryPrice,Math.Max(ago,base.CurrentBar-ts.LowIndex),ts.EntryPrice,Brushes.DimGray,DashStyleHelper.Dot,1);
                if (!GraficoLimpio)Draw.Text(this,Res.bQy()+ts.LowIndex+Res.aLC(),false,Res.bQZ()+ts.Reason,Math.Max(ago,base.CurrentBar-ts.LowIndex),ts.EntryPrice,8,Brushes.DimGray,tfS,TextAlignment.Right,Brushes.Transparent,Brushes.Transparent,0);
            }
            // The key level ray shows only with a direction and a number, and only during
            // weakening or transition unless NivelCambioSiempre is on.
            bool showKey = MostrarNivelCambio && ts.BarIndex != 0 && !double.IsNaN(ts.LowerBound) && (ts.Phase==ScTrendPhase.Debilitandose || ts.Phase==ScTrendPhase.Transicion || NivelCambioSiempre);
            if (showKey) {
                // The ray starts at the last swing, or ten bars back when there is none.
                int ks = ts.LastSwingIndex >= 0 ? base.CurrentBar - ts.LastSwingIndex : ago+10;
                Draw.Ray(this,Res.WB(),false,ks,ts.LowerBound,ago,ts.LowerBound,NivelCambioColor,DashStyleHelper.DashDot,ts.IsExhausted?3:2);
                if (GraficoLimpio)Draw.Text(this,Res.bQz(),false,Res.bOJ(),ks,ts.LowerBound,ts.BarIndex<0?8:-8,NivelCambioColor,tfS,TextAlignment.Left,Brushes.Transparent,Brushes.Transparent,0);
                else Draw.Text(this,Res.bQz(),false,(ts.IsExhausted?Res.bqA():Res.bpz()) + ts.LowerBound.ToString(Res.Bq(),inv),ago,ts.LowerBound,10,NivelCambioColor,tfS,TextAlignment.Right,Brushes.Transparent,Brushes.Transparent,0);
            } else { RemoveDrawObject(Res.WB()); RemoveDrawObject(Res.bQz()); }
            DrawSession(asiaRange, MostrarAsia, AsiaMostrarMax, AsiaMostrarMin, AsiaProyectar, AsiaColor, ago);
            DrawSession(europaRange, MostrarEuropa, EuropaMostrarMax, EuropaMostrarMin, EuropaProyectar, EuropaColor, ago);
            // Opening Range
            if (MostrarOR5 && openRange.RangeStartBar >= 0){
                // The opening label is drawn on the bar where the range opens, stamped with that
                // bar's start time.
                if (openRange.StartsAtRangeOpen && MostrarEtiquetasNiveles) Draw.Text(this,Res.Wh()+openRange.LastBarIndex,false,Res.bqa()+Time[ago].AddMinutes(-PeriodMinutes()).ToString(Res.IF(),inv),ago,base.High[ago],16,OR5Color,tf,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);
                // Projection continues while the range is forming, or while OR5Proyectar is on and
                // the bar start is within the range's trading window.
                bool proj = openRange.IsRangeOpen || (OR5Proyectar && openRange.IsTradingWindow(lastBar.Timestamp.AddMinutes(-PeriodMinutes())));
                if (openRange.IsRangeOpen || openRange.IsArmed) {
                    string date=openRange.SessionDate.ToString(Res.mW(),inv);
                    int i0=base.CurrentBar-openRange.RangeStartBar;
                    // Without projection, the box stops at the range end bar, or the start bar if
                    // that is later, but never to the right of the processed bar.
                    int rightBar=proj?ago:Math.Max(ago,base.CurrentBar-Math.Max(openRange.RangeEndBar,openRange.RangeStartBar));
                    // When not projected, the box is only redrawn on the bar the range closes, so
                    // it stays frozen at its final size.
                    if(proj||openRange.RangeJustClosed){
                        Draw.Rectangle(this,Res.bqB()+date,false,i0,openRange.RangeHigh,rightBar,openRange.RangeLow,OR5Color,OR5Color,6);
                        if(MostrarEtiquetasNiveles && openRange.IsArmed){
                            int labelBar=GraficoLimpio?i0:rightBar; TextAlignment align=GraficoLimpio?TextAlignment.Left:TextAlignment.Right;
                            Draw.Text(this,Res.bqb()+date,false,Res.eM(),labelBar,openRange.RangeHigh,8,OR5Color,tfS,align,Brushes.Transparent,Brushes.Transparent,0);
                            Draw.Text(this,Res.bqC()+date,false,Res.en(),labelBar,openRange.RangeLow,-8,OR5Color,tfS,align,Brushes.Transparent,Brushes.Transparent,0);
                            if(OR5Mid)Draw.Line(this,Res.bqc()+date,false,i0,openRange.Mid,rightBar,openRange.Mid,OR5Color,DashStyleHelper.Dot,1);
                        }
                    }
                }
            }
            if (MostrarTrendLines) {
                // When a different line becomes active and it is not in phase 2, the previous
                // line's drawings are removed so old lines do not pile up.
                var tl=trendLines.ActiveTrendLine; if(tl!=null && tl.Id!=lastTlId && lastTlId>0 && tl.Phase!=2) { RemoveDrawObject(Res.Wc() + lastTlId); RemoveDrawObject(Res.bqD() + lastTlId); }
                if (tl!=null) {
                    Brush c = tl.Direction>0 ? FlechaLongColor : FlechaShortColor;
                    // Only one drawing per line exists at a time: phase 2 or no projection keeps
                    // the segment id, projection keeps the ray id.
                    if (tl.Phase==2 || !TLProyectar) RemoveDrawObject(Res.bqD() + tl.Id); else RemoveDrawObject(Res.Wc() + tl.Id);
                    // Phase 2 freezes the line as a dashed segment that ends at the bar where its
                    // phase changed.
                    if (tl.Phase==2) Draw.Line(this,Res.Wc()+tl.Id,false,base.CurrentBar-tl.StartIndex,tl.StartPrice,Math.Max(ago,base.CurrentBar-tl.PhaseChangeBar),tl.PriceAt(tl.PhaseChangeBar),c,DashStyleHelper.Dash,1);
                    else if (TLProyectar) Draw.Ray(this,Res.bqD()+tl.Id,false,base.CurrentBar-tl.StartIndex,tl.StartPrice,base.CurrentBar-tl.EndIndex,tl.EndPrice,c,DashStyleHelper.Solid,1);
                    else Draw.Line(this,Res.Wc()+tl.Id,false,base.CurrentBar-tl.StartIndex,tl.StartPrice,ago,tl.PriceAt(idx),c,DashStyleHelper.Solid,1);
                    // Remembered so the next change of active line can clean up this one.
                    lastTlId = tl.Id;
                }
            }
            // Eventos de niveles (ruptura, fallo, retest) sobre la vela
            int levelBar=0;
            // levelBar counts labels actually drawn, so each one stacks further out. Clean mode
            // uses 36, 46, 56 pixels and so on; full mode 48, 60, 72.
            foreach(var m in levelEvents){
                // Classifies the event text as break, false break or retest by its markers. An
                // event can match none of these.
                bool isBreak=m.Contains(Res.bqd())||m.Contains(Res.KJ())||m.StartsWith(Res.bQp())||(m.Contains(Res.bqE())&&!m.StartsWith(Res.Ng()));
                bool isFalse=m.StartsWith(Res.Ng());
                bool isRetest=m.StartsWith(Res.Kc());
                // Events whose source or type is switched off are not drawn and not added to the
                // recent list.
                if(!EventVisible(m,isBreak,isFalse,isRetest)) continue;
                // Up-arrow events, false breaks with a downside marker, and retests with the lower
                // marker go below the bar.
                bool below=m.StartsWith(Res.ahl())||(isFalse&&m.Contains(Res.bqe()))||(isRetest&&m.Contains(Res.bQQ()));
                Brush needed=isFalse?Brushes.Gold:(m.Contains(Res.bOJ())||m.Contains(Res.cj())?NivelCambioColor:(m.Contains(Res.bqF())?Brushes.Silver:(m.StartsWith(Res.ahl())?FlechaLongColor:(m.StartsWith(Res.ahL())?FlechaShortColor:Brushes.LightGray))));
                AddRecent(ago,m);
                // In clean mode the color follows the event's source (Asia, Europe, opening range,
                // trend line, change level) instead of its type.
                if(GraficoLimpio){
                    Brush h=m.Contains(Res.km())?AsiaColor:(m.Contains(Res.kn())?EuropaColor:(m.Contains(Res.bqf())?OR5Color:(m.Contains(Res.bqF())?Brushes.Silver:(m.Contains(Res.bOJ())?NivelCambioColor:needed))));
                    needed=h;
                }
                // Last level event with the bar time, shown in the panel.
                lastLevelEvent = m + Res.aM() + Time[ago].ToString(Res.IF(),inv) + Res.aN();
                string lbl=GraficoLimpio?ShortLevelLabel(m):m;
                // Each label id combines the bar index and stack position, so several events on
                // one bar keep separate texts.
                if(lbl!=null){Draw.Text(this,Res.Wd()+idx+Res.Bb()+levelBar,false,lbl,ago,below? base.Low[ago]:base.High[ago],(below?-1:1)*(GraficoLimpio?36+10*levelBar:48+12*levelBar),needed,GraficoLimpio?new SimpleFont(Res.atf(),7){Bold=true}:tfS,TextAlignment.Center,Brushes.Transparent,Brushes.Transparent,0);levelBar++;}
            }
        }
        /// <summary>
        /// Short chart label for clean mode. Null means no text is drawn; the event still reaches
        /// the recent list and the panel.
        /// </summary>
        private static string ShortLevelLabel(string e){ if(e.StartsWith(Res.bQp()) || e.Contains(Res.cj()))return null; if(e.StartsWith(Res.Ng()) || e.Contains(Res.bQh()))return Res.Ng(); if(e.StartsWith(Res.Kc()))return Res.Kc(); if(e.Contains(Res.bBR()))return Res.bqG(); if(e.Contains(Res.bqd()) || e.Contains(Res.KJ()) || e.Contains(Res.bqE()))return Res.bqE(); return null; }
        /// <summary>
        /// Adds a time-stamped entry, ignoring empty text and an exact repeat of the last entry.
        /// Only the newest 40 are kept; with 41, the oldest one is removed.
        /// </summary>
        private void AddRecent(int ago,string text){ if(string.IsNullOrEmpty(text)) return; var s=base.Time[ago].ToString(Res.IF(),CultureInfo.InvariantCulture)+Res.uh()+text; if(recentEvents.Count>0 && recentEvents[recentEvents.Count-1]==s) return; recentEvents.Add(s); if(recentEvents.Count>40) recentEvents.RemoveRange(0,recentEvents.Count-40); }
        /// <summary>
        /// Visibility by source: Asia, Europe and the opening range follow their break or retest
        /// switches, trend lines their break or retest switches, and change-level events
        /// MostrarNivelCambio. Anything else is always shown.
        /// </summary>
        private bool EventVisible(string e,bool isBreak,bool isFalse,bool isRetest){ if(e.Contains(Res.km())) return MostrarAsia && (isBreak||isFalse?AsiaRupturas:AsiaRetests); if(e.Contains(Res.kn())) return MostrarEuropa && (isBreak||isFalse?EuropaRupturas:EuropaRetests); if(e.Contains(Res.bqf())) return MostrarOR5 && (isBreak||isFalse?OR5Rupturas:OR5Retests); if(e.Contains(Res.bqF()))return MostrarTrendLines && (isRetest?TLRetest:TLRuptura); return (!e.Contains(Res.bOJ()) && !e.Contains(Res.cj())) || MostrarNivelCambio; }
        /// <summary>
        /// Draws one session window's high and low. Each has a line id, a ray id (suffix) and a
        /// label id, all derived from the window name.
        /// </summary>
        private void DrawSession(SessionWindow s, bool show, bool showHi, bool showLo, bool project, Brush c, int ago) {
            string hiId=Res.Wg()+s.Name+Res.aLb(), loId=Res.Wg()+s.Name+Res.aLC();
            // Hidden, inactive or incomplete sessions remove all six drawings and return.
            if (!show || !s.SessionActive || s.IsIncomplete) { foreach (string id in new[]{hiId,loId,hiId+Res.Ll(),loId+Res.Ll(),hiId+Res.nk(),loId+Res.nk()}) RemoveDrawObject(id); return; }
            var tf = new SimpleFont(Res.atf(), 8){Bold=true};
            // i0 is the window's first bar, counted back from the current bar.
            int i0 = base.CurrentBar - s.firstBarIndex;
            // Dotted while the window is still open, solid once it has closed.
            var dash = s.WindowOpen ? DashStyleHelper.Dot : DashStyleHelper.Solid;
            TextAlignment align = GraficoLimpio ? TextAlignment.Left : TextAlignment.Right;
            // A closed window with projection gets a ray and loses the segment; otherwise the
            // segment is drawn up to the processed bar and any ray is removed. The low is handled
            // the same way below.
            if (showHi) { if (s.WindowClosed && project) { RemoveDrawObject(hiId); Draw.Ray(this,hiId+Res.Ll(),false,i0,s.windowHigh,ago,s.windowHigh,c,dash,2); } else { RemoveDrawObject(hiId + Res.Ll()); Draw.Line(this,hiId,false,i0,s.windowHigh,ago,s.windowHigh,c,dash,2); } if (MostrarEtiquetasNiveles) Draw.Text(this,hiId+Res.nk(),false,Res.eL()+s.Name,GraficoLimpio?i0:ago,s.windowHigh,9,c,tf,align,Brushes.Transparent,Brushes.Transparent,0); }
            else { RemoveDrawObject(hiId); RemoveDrawObject(hiId + Res.Ll()); RemoveDrawObject(hiId + Res.nk()); }
            if (showLo) { if (s.WindowClosed && project) { RemoveDrawObject(loId); Draw.Ray(this,loId+Res.Ll(),false,i0,s.windowLow,ago,s.windowLow,c,dash,2); } else { RemoveDrawObject(loId + Res.Ll()); Draw.Line(this,loId,false,i0,s.windowLow,ago,s.windowLow,c,dash,2); } if (MostrarEtiquetasNiveles) Draw.Text(this,loId+Res.nk(),false,Res.el()+s.Name,GraficoLimpio?i0:ago,s.windowLow,-9,c,tf,align,Brushes.Transparent,Brushes.Transparent,0); }
            else { RemoveDrawObject(loId); RemoveDrawObject(loId + Res.Ll()); RemoveDrawObject(loId + Res.nk()); }
        }
        /// <summary>
        /// Builds a map of labelled levels near the close, using the same sources as
        /// ZoneConfluenceLevels plus the active trend line and the zones, and formats those within
        /// ConfluenciaTicks.
        /// </summary>
        private string ConfluenceNow(double price,ScanState ev){
            var map=new Dictionary<string,double>();if(asiaRange.WindowClosed&&!asiaRange.IsIncomplete){map[Res.aMb()]=asiaRange.windowHigh;map[Res.aMC()]=asiaRange.windowLow;}
            if(europaRange.WindowClosed&&!europaRange.IsIncomplete){map[Res.aMc()]=europaRange.windowHigh;map[Res.aMD()]=europaRange.windowLow;}
            if(openRange.IsArmed){map[Res.eM()]=openRange.RangeHigh;map[Res.en()]=openRange.RangeLow;}
            if(ev.IsVwapAbove)map[Res.cW()]=ev.LowWater;
            if(trendLines.ActiveTrendLine!=null && trendLines.ActiveTrendLine.Phase!=2) map[Res.bqg()+(trendLines.ActiveTrendLine.Direction>0?Res.CH():Res.Ch())]=trendLines.ActiveTrendLine.PriceAt(tzLast.Index);
            List<ZoneTouch> swings=trendEngine.Swings;
            for(int i=swings.Count-1,n=0;i>=0&&n<2;i--)if(swings[i].Note.Length>0&&!map.ContainsKey(swings[i].Note)){map[swings[i].Note]=swings[i].Price;n++;}
            // Both order-block kinds share one key, so at most one order block enters the map.
            // Each zone gives a single price chosen from its edges relative to price.
            if(zoneInfo!=null)foreach(var z in zoneInfo.Zones){var key=z.Kind==ScZoneType.ObAlcista||z.Kind==ScZoneType.ObBajista?Res.bqH():z.TypeDescription();if(map.ContainsKey(key))continue;map[key]=price>=z.High&&price<=z.Low?price:(Math.Abs(price-z.Low)<Math.Abs(price-z.High)?z.Low:z.High);}
            // The tolerance is in price units: ConfluenciaTicks 8 at tick 0.25 is 2 points. 5 is
            // passed as the last argument.
            var msg=NearestKeyFormatter.FormatNearestKeys(price,map,ConfluenciaTicks*base.TickSize,5);
            // The text is kept only when it contains the formatter's marker; otherwise confluence
            // is empty.
            return msg.Contains(Res.DI())?msg:Res.B();
        }
        /// <summary>
        /// Draws the current zones and removes the drawings of zones that disappeared since the
        /// previous call, tracked through zoneTags.
        /// </summary>
        private void DrawZones(int ago){
            var seen=new HashSet<string>();
            if(MostrarZonas && zoneInfo!=null){
                foreach(var z in zoneInfo.Zones){
                    string id = Res.We() + z.Index;
                    seen.Add(id); seen.Add(id+Res.aLC());
                    // The zone's Touches value is taken as a bar index for the left edge, clamped
                    // so the box never starts right of the processed bar.
                    int bar=Math.Max(ago,base.CurrentBar-z.Touches);
                    Brush c = z.Kind==ScZoneType.Liquidez ? ZonaLiquidezColor : (z.Direction>0 ? ZonaDemandaColor : ZonaOfertaColor);
                    // Opacity fades with state: full for fresh, two thirds for tested (at least
                    // 5), one third otherwise (at least 4). Example with 18: 18, 12 and 6.
                    int op = z.State==ScZoneState.Fresca ? ZonaOpacidad : (z.State==ScZoneState.Testeada ? Math.Max(5,ZonaOpacidad*2/3) : Math.Max(4,ZonaOpacidad/3));
                    Draw.Rectangle(this,id,false,bar,z.Low,ago,z.High,Brushes.Transparent,c,op);
                    if(MostrarEtiquetasZona){
                        string mk=z.State==ScZoneState.Fresca ? Res.BNL() : (z.State==ScZoneState.Testeada ? Res.beI() : Res.beh());
                        Draw.Text(this,id+Res.aLC(),false,GraficoLimpio ? mk+z.TypeDescription() : mk+z.TypeDescription() + Res.a() + ZoneRecord.StateLabel(z.State),bar,z.Direction>0?z.High:z.Low,z.Direction>0?-8:8,c,new SimpleFont(Res.atf(),8),TextAlignment.Left,Brushes.Transparent,Brushes.Transparent,0);
                    }
                }
            }
            // Ids drawn last time but not this time are removed, then the set is replaced by this
            // call's ids.
            foreach(var id in zoneTags)if(!seen.Contains(id))RemoveDrawObject(id);
            zoneTags.Clear(); foreach(var id in seen)zoneTags.Add(id);
        }
        // ---- botón de detalles en la barra de controles ----
        private void AddToolbarButton() {
            // Adds the details button to the chart window's menu. Window objects are touched only
            // through the chart dispatcher.
            try {
                if (base.ChartControl == null || detallesBtn != null) return;
                base.ChartControl.Dispatcher.InvokeAsync(() => { try {
                    chartWindow = Window.GetWindow(base.ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                    // Checked again inside the dispatched call, because two queued calls could
                    // otherwise both add a button.
                    if (chartWindow == null || detallesBtn != null) return;
                    detallesBtn = new Button { Content = Res.Ym(), Margin = new Thickness(4,0,4,0), Padding = new Thickness(6,1,6,1), ToolTip = Res.bqP() };
                    detallesBtn.Click += OnDetallesClick;
                    chartWindow.MainMenu.Add(detallesBtn);
                } catch (Exception ex) { Print(Res.bqp() + ex.Message); } });
            } catch {}
        }
        private void RemoveToolbarButton() {
            try {
                if (detallesBtn == null || base.ChartControl == null) return;
                // The button and window are copied into locals before the field is cleared, so the
                // queued removal still has them.
                var b = detallesBtn; var w = chartWindow;
                base.ChartControl.Dispatcher.InvokeAsync(() => { try { b.Click -= OnDetallesClick; if (w != null) w.MainMenu.Remove(b); } catch {} });
                detallesBtn = null;
            } catch {}
        }
        // ---- botón "Actualización disponible" ----
        private void SetUpdateButton() {
            try {
                if (base.ChartControl == null) return;
                // The version is captured before queuing, so the dispatched code uses the value
                // from the moment of the call.
                var uv = updVersion;
                base.ChartControl.Dispatcher.InvokeAsync(() => {
                    try {
                    var w = Window.GetWindow(base.ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                    if (w == null) return;
                    // An empty version removes the button.
                    if (uv.Length == 0) { if (updBtn != null) { w.MainMenu.Remove(updBtn); updBtn = null; } return; }
                    // The button is created once. Its click reads the active identity and starts
                    // an asynchronous license check that prints the returned message.
                    if (updBtn == null) { updBtn = new Button { Margin = new Thickness(4,0,4,0), Padding = new Thickness(6,1,6,1), Background = Brushes.RoyalBlue, Foreground = Brushes.White }; updBtn.Click += delegate(object o, RoutedEventArgs e) {
                            string id, key, src; Licensing2.LicenseManager.GetActiveIdentity(out id, out key, out src);
                            Licensing.LicenseManager.CheckLicenseAsync(id, key, delegate(string m) { try { Print(Res.bOL() + m); } catch {} });
                        }; w.MainMenu.Add(updBtn); }
                    // Caption and tooltip are refreshed on every call. The owner is added only
                    // when one is registered for the version.
                    string owner = Licensing.LicenseManager.GetRegisteredOwner(uv); updBtn.Content = Res.GetCachedText300() + uv; updBtn.ToolTip = Res.GetCachedText301() + (owner.Length > 0 ? Res.LP() + owner : Res.B()) + Res.GetCachedText302();
                    } catch {} });
            } catch {}
        }
        /// <summary>
        /// Toggles details and redraws the panel on the indicator's thread through
        /// TriggerCustomEvent, using the last bar state. Nothing is drawn before the first
        /// processed bar.
        /// </summary>
        private void OnDetallesClick(object sender, RoutedEventArgs e) {
            detallesVisibles = !detallesVisibles;
            try { TriggerCustomEvent(o => { if (lastEv != null && lastBar.Timestamp != DateTime.MinValue) DrawPanel(lastEv, lastBar, lastLicensed); }, null); ForceRefresh(); } catch {}
        }
        // ----------------------------------------------------------------- CSV
        private void WriteCsv() {
            // Nothing to do when both lists are empty.
            if (finished.Count == 0 && eventFinished.Count == 0) return;
            // With logging off, the lists are still cleared at the end, so their rows are
            // discarded.
            if (RegistroCsv) {
                try {
                    string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, Res.afg(), Res.sz(), Res.BbW());
                    Directory.CreateDirectory(dir);
                    foreach (ExportRow r in finished) {
                        // Rows the engine marks closed, and historical signals, are skipped unless
                        // RegistrarHistorico is on.
                        if (r.IsClosed && !RegistrarHistorico) continue;
                        string sym = (r.Symbol ?? Res.CF()).Replace(' ', '_');
                        // One file per kind, symbol and date; spaces in the symbol become
                        // underscores.
                        string path = Path.Combine(dir, Res.bqh() + sym + Res.Bb() + r.Date.ToString(Res.aVn(), CultureInfo.InvariantCulture) + Res.aVC());
                        bool isNew = !File.Exists(path);
                        // Appends UTF-8 without BOM and writes the header only when the file is
                        // new.
                        using (var w = new StreamWriter(path, true, new UTF8Encoding(false))) { if (isNew) w.WriteLine(ExportRow.Header()); w.WriteLine(r.ToCsvRow()); }
                    }
                    foreach (SignalRecord ev in eventFinished) {
                        if (ev.TargetReached && !RegistrarHistorico) continue;
                        string sym = (ev.Symbol ?? Res.CF()).Replace(' ', '_');
                        string path = Path.Combine(dir, Res.bqI() + sym + Res.Bb() + ev.EntryTime.ToString(Res.aVn(), CultureInfo.InvariantCulture) + Res.aVC());
                        bool isNew = !File.Exists(path);
                        using (var w = new StreamWriter(path, true, new UTF8Encoding(false))) { if (isNew) w.WriteLine(SignalRecord.DefaultLabel()); w.WriteLine(ev.ToCsvLine()); }
                    }
                } catch (Exception ex) { Print(Res.bqi() + ex.Message); }
            }
            // Both lists are cleared even if writing failed, so a failure is printed once and
            // those rows are not retried.
            finished.Clear();
            eventFinished.Clear();
        }
        /// <summary>
        /// Reads a public instance property by name, then a public field. Returns null when neither
        /// exists.
        /// </summary>
        private static object Member(object o, string name) {
            Type t = o.GetType();
            PropertyInfo p = t.GetProperty(name);
            if (p != null) return p.GetValue(o, null);
            FieldInfo f = t.GetField(name);
            return f != null ? f.GetValue(o) : null;
        }
        /// <summary>
        /// Converts from the platform's display time zone to Eastern. The time is returned
        /// unchanged if conversion throws.
        /// </summary>
        private DateTime ToEt(DateTime t) { try { return TimeZoneInfo.ConvertTime(t, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo, etTz); } catch { return t; } }
        /// <summary>
        /// Same conversion into the session time zone.
        /// </summary>
        private DateTime ToSess(DateTime t) { try { return TimeZoneInfo.ConvertTime(t, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo, sessTz); } catch { return t; } }
        /// <summary>
        /// Resolves a zone id: first as given, then through the alias table in either direction.
        /// Otherwise the platform's own zone is used.
        /// </summary>
        private static TimeZoneInfo FindTz(string id) {
            var aliases = new Dictionary<string,string> { { Res.adl(), Res.adM() }, { Res.acl(), Res.acM() }, { Res.adm(), Res.adN() }, { Res.bqJ(), Res.bqj() }, { Res.adn(), Res.adO() }, { Res.aeQ(), Res.bqK() } };
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch {}
            string alt;
            // An id matching an alias key is retried with the mapped value.
            if (id != null && aliases.TryGetValue(id, out alt)) { try { return TimeZoneInfo.FindSystemTimeZoneById(alt); } catch {} }
            // Reverse lookup, for an id that matches an alias value.
            foreach (var kv in aliases) if (kv.Value == id) { try { return TimeZoneInfo.FindSystemTimeZoneById(kv.Key); } catch {} }
            return NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo;
        }
        /// <summary>
        /// Eastern zone from one of two ids. The local zone is used when neither exists.
        /// </summary>
        private static TimeZoneInfo FindEasternTz() {
            try { return TimeZoneInfo.FindSystemTimeZoneById(Res.acl()); } catch {}
            try { return TimeZoneInfo.FindSystemTimeZoneById(Res.acM()); } catch {}
            return TimeZoneInfo.Local;
        }
        /// <summary>
        /// Invariant TimeSpan parse, e.g. "09:30" gives 9:30. Anything unparsable, including null,
        /// gives the default.
        /// </summary>
        private static TimeSpan ParseTime(string s, TimeSpan def) { TimeSpan v; return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out v) ? v : def; }
        /// <summary>
        /// Returns a frozen copy with opacity clamped to 0–100 percent. A null brush gives grey.
        /// </summary>
        private static Brush WithOpacity(Brush src, int pct) {
            if (src == null) return Brushes.Gray;
            Brush b = src.Clone();
            b.Opacity = Math.Max(0, Math.Min(100, pct)) / 100.0;
            // Frozen WPF brushes can be used from threads other than the one that created them.
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Export rows the engine has finished, awaiting WriteCsv.
        /// </summary>
        private readonly List<ExportRow> finished=new List<ExportRow>();
        /// <summary>
        /// License identity and messages, starting empty apart from licSrc, which starts at one
        /// marker value.
        /// </summary>
        private string licId = Res.B(), licKey = Res.B(), licSrc = Res.Bn(), vaultMsg = Res.B();
        /// <summary>
        /// Bar index of the setup whose lines are being extended, -1 when none, with its entry and
        /// invalidation prices.
        /// </summary>
        private int setupChartBar=-1; private double setupEntry=double.NaN,setupInval=double.NaN;
        /// <summary>
        /// lastAnchorDate limits the New York anchor to once per Eastern date. winStartBar (-1 when
        /// outside) and winDay track the current shaded window.
        /// </summary>
        private DateTime lastAnchorDate=DateTime.MinValue; private int winStartBar=-1; DateTime winDay=DateTime.MinValue;
        // Separadores con su marca de hora de Nueva York.
        private readonly List<KeyValuePair<TimeSpan,string>> separators=new List<KeyValuePair<TimeSpan,string>>();private readonly List<bool> sepNy=new List<bool>();
        // Flujo de trades agrupado por la vela que contiene su hora.
        private readonly object deltaLock = new object();
        /// <summary>
        /// Trade buckets keyed by bar end time, holding [signed volume, total volume]. They are
        /// written by OnMarketData and read and pruned in OnBarUpdate.
        /// </summary>
        private readonly Dictionary<DateTime,double[]> deltaBars = new Dictionary<DateTime,double[]>();
        /// <summary>
        /// Recent time-stamped events (newest last, at most 40), the last level event, confluence
        /// text, and the visual state, note and alignment text shown in the panel and published.
        /// </summary>
        private readonly List<string> recentEvents=new List<string>();private string lastLevelEvent=Res.B();private string confluenceText = Res.B(); private string visualState=Res.bQN(); private string visualNote=Res.B(); private string mtfAlign=Res.B();
        /// <summary>
        /// Signal records finished by the tracker and waiting for WriteCsv.
        /// </summary>
        private readonly List<SignalRecord> eventFinished=new List<SignalRecord>();
        /// <summary>
        /// alertLast holds the bar of the last alert per key for the ten-bar dedup. zoneTags holds
        /// zone drawing ids from the previous DrawZones call.
        /// </summary>
        private string updVersion = Res.B(); private readonly Dictionary<string,int> alertLast=new Dictionary<string,int>(); private readonly HashSet<string> zoneTags=new HashSet<string>();
        // ---------------- Detalles técnicos como bloque independiente del precio ----------------
        private string ccDetails = Res.B();
        /// <summary>
        /// The text is always stored for publishing. It is drawn only when a panel mode is active
        /// and details are visible; otherwise the drawing is removed.
        /// </summary>
        private void SuiteDetailsOut(string text, SimpleFont font) {
            ccDetails = text ?? Res.B();
            if (suitePanelMode == ScPanelMode.Ninguno || !detallesVisibles)
            { base.RemoveDrawObject(Res.WN()); return; }
            Draw.TextFixed(this, Res.WN(), ccDetails, DetallesPosicion, Brushes.White,
                font, Brushes.DimGray, Brushes.Black, PanelOpacidad);
        }
        // ---------------- visibilidad de marcas según la suite ----------------
        private SymbolFilter suiteVis = SymbolFilter.Empty;
        /// <summary>
        /// Timestamp of the last visibility filter applied, -1 before the first. A different
        /// timestamp means the filter changed.
        /// </summary>
        private long suiteVisSeen = -1;
        /// <summary>
        /// Called from the control-center callback. It marks visibility dirty and schedules
        /// SuiteVisApply on the indicator's thread. Ignored before registration or after
        /// termination.
        /// </summary>
        private void SuiteVisWake() {
            try {
                if (ccInfo == null || base.State == State.Terminated) return;
                suiteVisDirty = true;
                TriggerCustomEvent(o => { SuiteVisApply(false); }, null);
            } catch {}
        }
        /// <summary>
        /// Loads user settings, fetches this chart's visibility filter, registers the chart with a
        /// visibility predicate, and reapplies marks when needed. Failures are swallowed.
        /// </summary>
        private void SuiteVisApply(bool force) {
            try {
                UserSettings.Load();
                string ck = SuiteCk();
                string instr = SuiteVisInstrument;
                SymbolFilter st = ModuleListCache.GetPathSet(ScSuiteModule.NQ, instr, ck);
                ModuleListCache.SetOrigin(SuiteInstanceId, ScSuiteModule.NQ, instr, ck);
                try { ChartRegistry.RegisterChart(this, base.ChartControl, ScSuiteModule.NQ, instr, ck, SuiteInstanceId, k => suiteVis.IsVisible(k)); } catch {}
                // Updates the seen timestamp and clears the dirty flag. A changed filter causes a
                // redraw and a chart refresh.
                bool changed = st.Timestamp != suiteVisSeen; suiteVis = st; suiteVisSeen = st.Timestamp; suiteVisDirty = false;
                // Marks are reapplied on a change, on request, or whenever some are hidden, so
                // newly drawn objects also pick up the filter.
                if (changed || force || st.AnyHidden) SuiteVisDraw();
                if (changed) base.ForceRefresh();
            } catch {}
        }
        /// <summary>
        /// Sets IsVisible on each drawing tool whose tag maps to a module key. Tags that do not map
        /// are left alone.
        /// </summary>
        private void SuiteVisDraw() {
            try {
                // Iterates over a copy of the draw-object collection, not the live collection.
                foreach (var draw in System.Linq.Enumerable.ToList(base.DrawObjects)) {
                    var dt = draw as NinjaTrader.NinjaScript.DrawingTools.DrawingTool;
                    if (dt == null) continue;
                    string key = ModuleCatalog.ResolveModuleName(ScSuiteModule.NQ, dt.Tag); if (key == null) continue;
                    // Visibility is written only when it differs.
                    bool show = VisOn(key); if (dt.IsVisible != show) dt.IsVisible = show;
                }
            } catch {}
        }
        /// <summary>
        /// A mark shows only if the suite filter and the chart registry both allow its key.
        /// </summary>
        private bool VisOn(string key) { return suiteVis.IsVisible(key) && SkinAllow(key); }
        private bool SkinAllow(string key) { return ChartRegistry.IsVisible(ScSuiteModule.NQ, key, base.ChartControl); }
        // ---------------- licencia compartida desde la suite ----------------
        private long licSeqSeen = -1;
        /// <summary>
        /// Refreshes the license when the shared sequence number has moved. It redraws the panel
        /// with the new result, or publishes an empty panel before the first bar.
        /// </summary>
        private void SuiteLicWake() {
            try {
                if (ccInfo == null || base.State == State.Terminated) return;
                // The sequence check makes repeated callbacks without a license change do nothing.
                long q = Licensing2.LicenseManager.Seq; if (q == licSeqSeen) return; licSeqSeen = q;
                TriggerCustomEvent(o => { lic = SuiteLicStatus(); bool l = lic.State == ScLicenseState.Valid && lic.Features.Contains(Res.xB()); lastLicensed = l; if (lastEv != null && lastBar.Timestamp != DateTime.MinValue) DrawPanel(lastEv, lastBar, l); else SuiteCcPublish(Res.B()); }, null);
                base.ForceRefresh();
            } catch {}
        }
        // ---------------- franja, licencia y publicación al Control Center ----------------
        internal string StripText(bool licensed) { var s = visualState + (visualDir != 0 ? (visualDir > 0 ? Res.bOw() : Res.bOW()) : Res.B()); return Res.CF() + (licensed ? Res.a() + s : Res.B()) + (licensed ? Res.B() : Res.bqk()); }
        /// <summary>
        /// Compact panel: keeps the first line, the second line if it has text, and lines with
        /// three known prefixes, stopping at the first empty line. A fixed footer is added and
        /// lines are joined with a fixed separator.
        /// </summary>
        public static string CompactPanelText(string full){var todo=(full??Res.B()).Replace(Res.uj(),Res.B()).Split('\n');var r=new List<string>();if(todo.Length>0)r.Add(todo[0]);for(int i=1;i<todo.Length;i++){string ln=todo[i];if(ln.StartsWith(Res.bqL(),StringComparison.Ordinal)||ln.StartsWith(Res.bql(),StringComparison.Ordinal)||ln.StartsWith(Res.UA(),StringComparison.Ordinal)||(i==1&&ln.Length>0))r.Add(ln);if(ln.Length==0)break;}r.Add(Res.bqM());return string.Join(Res.BL(),r.ToArray());}
        /// <summary>
        /// Publishes the text to the control center first, then draws the on-chart panel by mode.
        /// </summary>
        private void SuitePanelOut(string text, Brush area, SimpleFont font, Brush fore) {
            try { SuiteCcPublish(text); } catch {}
            if (suitePanelMode == ScPanelMode.Ninguno) {
                // In the no-panel mode only a one-line strip is drawn. It is grey when the license
                // is valid and salmon otherwise, in a smaller font, with opacity capped at 45.
                bool okLic = lastLicensed && lic != null && lic.State == ScLicenseState.Valid;
                Draw.TextFixed(this, Res.Wm(), StripText(okLic), PanelPosicion, okLic ? Brushes.Gainsboro : Brushes.Salmon, new SimpleFont(Res.atf(), Math.Max(9, PanelTamano - 3)){Bold=true}, Brushes.Transparent, Brushes.Black, Math.Min(PanelOpacidad, 45));
            } else Draw.TextFixed(this, Res.Wm(), suitePanelMode == ScPanelMode.Compacto ? CompactPanelText(text) : text, PanelPosicion, fore, font, Brushes.DimGray, area, PanelOpacidad);
        }
        /// <summary>
        /// Sends a report of the panel and details to the control center. Does nothing before
        /// registration.
        /// </summary>
        private void SuiteCcPublish(string text) {
            var inf = ccInfo; if (inf == null) return;
            var info = new ScanReportBuilder(inf.Id, ScSuiteModule.NQ) { Owner = base.Instrument != null ? base.Instrument.FullName : Res.B(), Location = inf.Variant, IsArchived = base.State == State.Realtime };
            info.Region = Res.aDg() + visualState + (visualDir != 0 ? (visualDir > 0 ? Res.bOw() : Res.bOW()) : Res.B());
            // Level 4 for the go state, 2 for states starting with the near-setup text, 0
            // otherwise.
            info.Level = visualState == Res.rp() ? 4 : (visualState.StartsWith(Res.Od(), StringComparison.Ordinal) ? 2 : 0);
            info.Notes = visualNote;
            info.Category = CcLicense();
            info.Tag = Res.bqm();
            info.Destination = visualState + (visualNote.Length > 0 ? Res.a() + visualNote : Res.B());
            info.AddSection(Res.Tz());
            info.AddLine(Res.tA(), Res.UR()); info.AddLine(Res.tD(), info.Owner + (inf.Variant.Length > 0 ? Res.a() + inf.Variant : Res.B()));
            info.AddLine(Res.Uj(), visualState + (visualDir != 0 ? (visualDir > 0 ? Res.bOw() : Res.bOW()) : Res.B()) + (visualNote.Length > 0 ? Res.hE() + visualNote : Res.B()), info.Level);
            if (mtfAlign.Length > 0) info.AddLine(Res.UA(), mtfAlign);
            // The panel text is split into sections at blank lines; each run of text lines opens a
            // new numbered section.
            string[] sec = (text ?? Res.B()).Replace(Res.uj(), Res.B()).Split('\n');
            int n = 0; bool hdr = false;
            foreach (string raw in sec) {
                string ln = raw.TrimEnd(); if (ln.Length == 0) { hdr = false; continue; }
                if (!hdr) { n++; info.AddSection(n == 1 ? Res.bqn() : Res.bqN() + n); hdr = true; }
                // Line level by prefix: 2 for the weakening symbol, 1 for one marker or the up
                // arrow, 3 for the down arrow, 0 otherwise.
                int lvl = ln.StartsWith(Res.pa(), StringComparison.Ordinal) ? 2 : (ln.StartsWith(Res.bqO(), StringComparison.Ordinal) || ln.StartsWith(Res.ahl(), StringComparison.Ordinal) ? 1 : (ln.StartsWith(Res.ahL(), StringComparison.Ordinal) ? 3 : 0));
                int sp = ln.IndexOf(Res.LP(), StringComparison.Ordinal);
                // A line is split into label and value when the separator sits between positions 1
                // and 27. The value starts two characters after it. Otherwise the whole line is a
                // value with an empty label.
                if (sp > 0 && sp < 28) info.AddLine(ln.Substring(0, sp).Trim(), ln.Substring(sp + 2).Trim(), lvl); else info.AddLine(Res.B(), ln.Trim(), lvl);
            }
            if (ccDetails.Length > 0) {
                info.AddSection(Res.Ym());
                foreach (string raw in ccDetails.Replace(Res.uj(), Res.B()).Split('\n')) {
                    // Empty lines and the details header lines are skipped.
                    string ln = raw.TrimEnd(); if (ln.Length == 0 || ln.StartsWith(Res.bqo(), StringComparison.Ordinal) || ln.StartsWith(Res.Ym(), StringComparison.Ordinal)) continue;
                    int sp = ln.IndexOf(Res.uh(), StringComparison.Ordinal);
                    // The split point must be between positions 1 and 15. The value keeps the
                    // separator.
                    if (sp > 0 && sp < 16) info.AddLine(ln.Substring(0, sp).Trim(), ln.Substring(sp).Trim());
                    else info.AddLine(Res.B(), ln.Trim());
                }
            }
            // The built report is handed to the tracker.
            CommandTracker.ApplyHeartbeat(info.Build());
        }
        /// <summary>
        /// Asks the tracker to bring this instance's entry forward in the control center.
        /// </summary>
        private void SuiteCcOpenFromChart() { try { var inf = ccInfo; CommandTracker.TryNotify(Res.CF(), inf != null ? inf.Id : null); } catch {} }
        /// <summary>
        /// Adds or removes the control-center button. Removal copies and clears the fields first,
        /// so a later add can create a new button while the old one is removed on the dispatcher.
        /// </summary>
        private void SuiteCcToolbar(bool add) {
            try {
                if (base.ChartControl == null) return;
                if (add) { if (ccBtn != null) return; base.ChartControl.Dispatcher.InvokeAsync(() => { try {
                    if (ccBtn != null) return;
                    ccWin = Window.GetWindow(base.ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                    if (ccWin == null) return;
                    ccBtn = new Button { Content = Res.bqQ(), Margin = new Thickness(4,0,4,0), Padding = new Thickness(6,1,6,1), ToolTip = Res.bqq() };
                    ccBtn.Click += delegate { SuiteCcOpenFromChart(); }; ccWin.MainMenu.Add(ccBtn); } catch {} }); }
                else{ Button bt=ccBtn; NinjaTrader.Gui.Chart.Chart w=ccWin; ccBtn=null; ccWin=null; if(bt!=null && w!=null)base.ChartControl.Dispatcher.InvokeAsync(()=>{try{w.MainMenu.Remove(bt);}catch{}});}
            } catch {}
        }
        /// <summary>
        /// Returns this instance's chart key. If it is empty or another owner holds it, a new
        /// unique key is generated, claimed and stored.
        /// </summary>
        private string SuiteCk() {
            string ck = SuiteChartKey;
            if (string.IsNullOrEmpty(ck) || !ModuleListCache.TryClaim(ck, this)) { ck = ModuleListCache.NewUniqueId(); ModuleListCache.TryClaim(ck, this); SuiteChartKey = ck; }
            return ck;
        }
        /// <summary>
        /// Instrument name used for visibility: the registered product when available, else the
        /// chart instrument, else empty.
        /// </summary>
        private string SuiteVisInstrument {
            get { var inf = ccInfo; if (inf != null) return inf.Product; return base.Instrument != null ? base.Instrument.FullName : Res.B(); }
        }
        private string CcLicense() { return Licensing2.LicenseManager.Describe(lic, licId); }
        /// <summary>
        /// Registers once with the control center. The callback casts the sender back to this type
        /// and wakes both the license and the visibility refresh.
        /// </summary>
        private void SuiteCcRegister() {
            try {
                if (ccInfo != null) return;
                string tf = base.BarsPeriod != null ? SuiteLabels.FormatOrderLabel(base.BarsPeriod.Value, base.BarsPeriod.BarsPeriodType.ToString()) : Res.B();
                ccInfo = CommandTracker.Register(this, ScSuiteModule.NQ, Res.B(), base.Instrument != null ? base.Instrument.FullName : Res.B(), tf, Res.B(), null, o => { var q = o as VelneFenNQ; if (q != null) { q.SuiteLicWake(); q.SuiteVisWake(); } });
            } catch {}
        }
        /// <summary>
        /// Null until registration succeeds.
        /// </summary>
        public string SuiteInstanceId { get { var inf = ccInfo; return inf == null ? null : inf.Id; } }

        /// <summary>
        /// Hidden from the property grid and set only through SuiteCk.
        /// </summary>
        [Browsable(false)]
        public string SuiteChartKey { get; set; }

        /// <summary>
        /// Releases the chart key, the registry entry and the tracker registration in turn, each in
        /// its own guard so one failure does not stop the rest.
        /// </summary>
        private void SuiteCcUnregister() {
            try { ModuleListCache.Release(SuiteChartKey, this); } catch {}
            try { ChartRegistry.RemoveOwner(this); } catch {}
            try { var inf = ccInfo; ccInfo = null; if (inf != null) CommandTracker.Unregister(inf.Id); } catch {}
        }
        /// <summary>
        /// The three license properties are hidden and excluded from XML serialization, so they are
        /// not saved with the workspace.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string LicenseId { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public string LicenseKey { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public bool OlvidarLicenciaGuardada { get; set; }

        /// <summary>
        /// Chart label shown for the indicator.
        /// </summary>
        public override string DisplayName { get { return Res.CF(); } }
        [Display(Name="Activar TalsaTecNQ",Description="Interruptor general",Order=1,GroupName="01. Licencia")]public bool Activar{get;set;}
        [Display(Name="Sesión VWAP/OR",Description="Apertura de Nueva York o Trading Hours del gráfico",Order=2,GroupName="Avanzado · 02. General")]public NQ.ScSessionMode ModoSesion{get;set;}
        [Display(Name="Apertura VWAP/OR (hora NY)",Order=3,GroupName="Avanzado · 02. General")]public string InicioSesionNY{get;set;}
        /// <summary>
        /// The Range attributes bound what the property grid accepts; code that assigns these
        /// properties directly is not checked.
        /// </summary>
        [Range(1,120),Display(Name="Minutos del rango de apertura (OR)",Description="5 por defecto, 15 u otro valor",Order=4,GroupName="Avanzado · 02. General")]public int MinutosOpeningRange{get;set;}
        [Display(Name="Señales solo en ventana principal",Order=5,GroupName="Avanzado · 02. General")]public bool SenalesSoloVentana{get;set;}
        [Display(Name="Ventana principal: inicio (hora gráfico)",Order=1,GroupName="Avanzado · 03. Ventana y sesiones")]public string VentanaInicio{get;set;}
        [Display(Name="Ventana principal: fin (hora gráfico)",Order=2,GroupName="Avanzado · 03. Ventana y sesiones")]public string VentanaFin{get;set;}
        [Display(Name="Sombrear ventana principal",Order=3,GroupName="Avanzado · 03. Ventana y sesiones")]public bool MostrarVentana{get;set;}
        [XmlIgnore][Display(Name="Color ventana",Order=4,GroupName="Avanzado · 03. Ventana y sesiones")]public Brush VentanaColor{get;set;}
        /// <summary>
        /// Brush properties are marked XmlIgnore, and each has a hidden string twin that converts
        /// to and from text, so colors survive saving. The same pair pattern repeats for every
        /// color below.
        /// </summary>
        [Browsable(false)]public string VentanaColorSerializable{get{return Serialize.BrushToString(VentanaColor);}set{VentanaColor=Serialize.StringToBrush(value);}}
        [Range(0,100),Display(Name="Transparencia ventana (%)",Order=5,GroupName="Avanzado · 03. Ventana y sesiones")]public int VentanaOpacidad{get;set;}
        [Display(Name="Mostrar separadores de sesión",Order=6,GroupName="Avanzado · 03. Ventana y sesiones")]public bool MostrarSeparadores{get;set;}
        /// <summary>
        /// Format read by ParseSeparators: entries split by ';', each a time followed by an
        /// optional label, with an optional three-character New York prefix.
        /// </summary>
        [Display(Name="Separadores (HH:mm ETIQUETA;...)",Description="Hora del gráfico. Ej.: 00:00 ASIA;09:00 EUROPA;15:30 NY;22:00 CIERRE NY",Order=7,GroupName="Avanzado · 03. Ventana y sesiones")]public string Separadores{get;set;}
        [XmlIgnore][Display(Name="Color separadores",Order=8,GroupName="Avanzado · 03. Ventana y sesiones")]public Brush SeparadorColor{get;set;}
        [Browsable(false)]public string SeparadorColorSerializable{get{return Serialize.BrushToString(SeparadorColor);}set{SeparadorColor=Serialize.StringToBrush(value);}}
        [Display(Name="Estilo separadores",Order=9,GroupName="Avanzado · 03. Ventana y sesiones")]public DashStyleHelper SeparadorEstilo{get;set;}
        [Range(1,10),Display(Name="Grosor separadores",Order=10,GroupName="Avanzado · 03. Ventana y sesiones")]public int SeparadorGrosor{get;set;}
        [Range(0,100),Display(Name="Opacidad separadores (%)",Order=11,GroupName="Avanzado · 03. Ventana y sesiones")]public int SeparadorOpacidad{get;set;}
        [Display(Name="Etiquetas de sesión",Order=12,GroupName="Avanzado · 03. Ventana y sesiones")]public bool MostrarEtiquetasSesion{get;set;}
        [Display(Name="Mostrar VWAP",Order=1,GroupName="06. Visual")]public bool MostrarVwap{get;set;}
        [Display(Name="Mostrar bandas ±1",Order=2,GroupName="06. Visual")]public bool MostrarBandas1{get;set;}
        [Display(Name="Mostrar bandas ±2",Order=3,GroupName="06. Visual")]public bool MostrarBandas2{get;set;}
        [Display(Name="Mostrar bandas ±3",Order=4,GroupName="06. Visual")]public bool MostrarBandas3{get;set;}
        [Range(1,60),Display(Name="Pendiente: velas",Order=5,GroupName="Avanzado · 04. VWAP")]public int SlopeLookback{get;set;}
        [Range(0,100),Display(Name="Pendiente plana si < ticks",Order=6,GroupName="Avanzado · 04. VWAP")]public double SlopeFlatTicks{get;set;}
        [Range(1,30),Display(Name="Recuperación/pérdida: velas previas",Order=7,GroupName="Avanzado · 04. VWAP")]public int ReclaimVelas{get;set;}
        [Range(0,100),Display(Name="Rechazo: tolerancia (ticks)",Order=8,GroupName="Avanzado · 04. VWAP")]public double RechazoTolTicks{get;set;}
        [Range(2,200),Display(Name="Media de volumen (velas)",Order=1,GroupName="Avanzado · 05. Volumen y delta")]public int VolumenPeriodo{get;set;}
        [Range(0.1,10),Display(Name="Volumen ALTO / confirmación desde (x media)",Order=2,GroupName="Avanzado · 05. Volumen y delta")]public double VolumenConfirmacion{get;set;}
        [Range(0.1,20),Display(Name="Volumen MUY ALTO desde (x media)",Order=3,GroupName="Avanzado · 05. Volumen y delta")]public double VolumenMuyAlto{get;set;}
        [Range(0,5),Display(Name="Volumen BAJO por debajo de (x media)",Order=4,GroupName="Avanzado · 05. Volumen y delta")]public double VolumenBajo{get;set;}
        [Display(Name="Usar flujo de órdenes (delta)",Order=5,GroupName="Avanzado · 05. Volumen y delta")]public bool UsarDelta{get;set;}
        [Range(0,100),Display(Name="Umbral delta (% del volumen)",Order=6,GroupName="Avanzado · 05. Volumen y delta")]public double DeltaUmbralPct{get;set;}
        [Display(Name="Mostrar máximo/mínimo del OR",Order=1,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public bool MostrarOR{get;set;}
        [Range(0,100),Display(Name="Margen de ruptura (ticks)",Order=2,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public double BreakoutBufferTicks{get;set;}
        [Range(0,100),Display(Name="Tolerancia retest (ticks)",Order=3,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public double RetestToleranciaTicks{get;set;}
        [Range(1,50),Display(Name="Velas para confirmar el retest",Order=4,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public int RetestConfirmVelas{get;set;}
        [Display(Name="Exigir ruptura + retest",Order=5,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public bool ExigirRetest{get;set;}
        [Range(1,200),Display(Name="Penalización fallo ruptura (velas)",Order=6,GroupName="Avanzado · 06. Rango de apertura y ruptura")]public int FalloRupturaBarras{get;set;}
        [Range(1,20),Display(Name="Fuerza del pivote (velas a cada lado)",Order=1,GroupName="Avanzado · 07. Estructura")]public int PivotFuerza{get;set;}
        [Range(0,500),Display(Name="Distancia mínima entre pivotes (ticks)",Order=2,GroupName="Avanzado · 07. Estructura")]public double SwingMinTicks{get;set;}
        [Range(0,100),Display(Name="Umbral de SETUP",Order=1,GroupName="Avanzado · 08. Motor de confluencias")]public int UmbralSetup{get;set;}
        [Range(0,100),Display(Name="Umbral de VIGILAR",Order=2,GroupName="Avanzado · 08. Motor de confluencias")]public int UmbralWatch{get;set;}
        [Range(1,6),Display(Name="Conflictos que impiden entrar",Order=3,GroupName="Avanzado · 08. Motor de confluencias")]public int ConflictosNoTrade{get;set;}
        [Range(2,100),Display(Name="Atrapado en VWAP: velas",Order=4,GroupName="Avanzado · 08. Motor de confluencias")]public int ChopVelas{get;set;}
        [Range(1,50),Display(Name="Atrapado en VWAP: cruces",Order=5,GroupName="Avanzado · 08. Motor de confluencias")]public int ChopCruces{get;set;}
        [Range(0.5,10),Display(Name="Extensión máx. (desviaciones)",Order=6,GroupName="Avanzado · 08. Motor de confluencias")]public double MaxExtensionSd{get;set;}
        [Range(0,1000),Display(Name="Extensión mínima (ticks)",Order=7,GroupName="Avanzado · 08. Motor de confluencias")]public double MinExtensionTicks{get;set;}
        [Range(1,1000),Display(Name="Distancia máx. a invalidación (ticks)",Order=8,GroupName="Avanzado · 08. Motor de confluencias")]public double MaxRiesgoTicks{get;set;}
        [Range(1,20),Display(Name="Vela extendida (x rango medio)",Order=9,GroupName="Avanzado · 08. Motor de confluencias")]public double VelaExtendidaMult{get;set;}
        [Range(1,500),Display(Name="Vida máxima de un setup (velas)",Order=10,GroupName="Avanzado · 08. Motor de confluencias")]public int SetupVidaVelas{get;set;}
        [Range(0,100),Display(Name="Precio vs VWAP",Order=1,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WPrecioVwap{get;set;}
        [Range(0,100),Display(Name="Pendiente VWAP",Order=2,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WPendiente{get;set;}
        [Range(0,100),Display(Name="Estructura",Order=3,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WEstructura{get;set;}
        [Range(0,100),Display(Name="Rango de apertura",Order=4,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WOpeningRange{get;set;}
        [Range(0,100),Display(Name="Volumen",Order=5,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WVolumen{get;set;}
        [Range(0,100),Display(Name="Delta",Order=6,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WDelta{get;set;}
        [Range(0,100),Display(Name="Retest",Order=7,GroupName="Avanzado · 09. Pesos de la puntuación")]public int WRetest{get;set;}
        [Range(0,100),Display(Name="Penalización VWAP plano",Order=8,GroupName="Avanzado · 09. Pesos de la puntuación")]public int PVwapPlano{get;set;}
        [Range(0,100),Display(Name="Penalización atrapado en VWAP",Order=9,GroupName="Avanzado · 09. Pesos de la puntuación")]public int PChop{get;set;}
        [Range(0,100),Display(Name="Penalización fallo ruptura",Order=10,GroupName="Avanzado · 09. Pesos de la puntuación")]public int PFalloRuptura{get;set;}
        [Range(0,100),Display(Name="Penalización conflicto",Order=11,GroupName="Avanzado · 09. Pesos de la puntuación")]public int PConflicto{get;set;}
        [Range(0,100),Display(Name="Penalización volumen bajo",Order=12,GroupName="Avanzado · 09. Pesos de la puntuación")]public int PVolumenBajo{get;set;}
        [Display(Name="Nivel de invalidación",Order=1,GroupName="Avanzado · 10. Entrada e invalidación")]public NQ.ScInvalidationMode ModoInvalidacion{get;set;}
        [Range(0,100),Display(Name="Margen invalidación (ticks)",Order=2,GroupName="Avanzado · 10. Entrada e invalidación")]public double InvalidacionBufferTicks{get;set;}
        [Display(Name="Mostrar líneas de entrada / invalidación",Order=3,GroupName="Avanzado · 10. Entrada e invalidación")]public bool MostrarEntradaInvalidacion{get;set;}
        [XmlIgnore][Display(Name="Color línea de entrada",Order=4,GroupName="Avanzado · 10. Entrada e invalidación")]public Brush LineaEntradaColor{get;set;}
        [Browsable(false)]public string LineaEntradaColorSerializable{get{return Serialize.BrushToString(LineaEntradaColor);}set{LineaEntradaColor=Serialize.StringToBrush(value);}}
        [XmlIgnore][Display(Name="Color línea de invalidación",Order=5,GroupName="Avanzado · 10. Entrada e invalidación")]public Brush LineaInvalidacionColor{get;set;}
        [Browsable(false)]public string LineaInvalidacionColorSerializable{get{return Serialize.BrushToString(LineaInvalidacionColor);}set{LineaInvalidacionColor=Serialize.StringToBrush(value);}}
        [Range(1,10),Display(Name="Grosor líneas",Order=6,GroupName="Avanzado · 10. Entrada e invalidación")]public int LineasGrosor{get;set;}
        [Display(Name="Mostrar flechas COMPRA/VENTA",Order=1,GroupName="06. Visual")]public bool MostrarFlechas{get;set;}
        [Range(10,80),Display(Name="Tamaño flecha",Order=2,GroupName="Avanzado · 11. Señales")]public int FlechaTamano{get;set;}
        [XmlIgnore][Display(Name="Color COMPRA",Order=3,GroupName="Avanzado · 11. Señales")]public Brush FlechaLongColor{get;set;}
        [Browsable(false)]public string FlechaLongColorSerializable{get{return Serialize.BrushToString(FlechaLongColor);}set{FlechaLongColor=Serialize.StringToBrush(value);}}
        [XmlIgnore][Display(Name="Color VENTA",Order=4,GroupName="Avanzado · 11. Señales")]public Brush FlechaShortColor{get;set;}
        [Browsable(false)]public string FlechaShortColorSerializable{get{return Serialize.BrushToString(FlechaShortColor);}set{FlechaShortColor=Serialize.StringToBrush(value);}}
        [Display(Name="Marca VIGILAR (discreta)",Order=5,GroupName="Avanzado · 11. Señales")]public bool MostrarWatch{get;set;}
        [XmlIgnore][Display(Name="Color VIGILAR",Order=6,GroupName="Avanzado · 11. Señales")]public Brush WatchColor{get;set;}
        [Browsable(false)]public string WatchColorSerializable{get{return Serialize.BrushToString(WatchColor);}set{WatchColor=Serialize.StringToBrush(value);}}
        [Display(Name="Mostrar panel",Order=1,GroupName="06. Visual")]public bool MostrarPanel{get;set;}
        [Display(Name="Posición del panel",Order=2,GroupName="06. Visual")]public TextPosition PanelPosicion{get;set;}
        [Range(7,24),Display(Name="Tamaño de letra",Order=3,GroupName="06. Visual")]public int PanelTamano{get;set;}
        [Range(0,100),Display(Name="Opacidad del fondo (%)",Order=4,GroupName="06. Visual")]public int PanelOpacidad{get;set;}
        [Display(Name="Gráfico limpio (explicaciones solo en el panel)",Description="Sobre las velas solo HH/HL/LH/LL, BREAK, RETEST, FALSE y símbolos. Todo el texto explicativo va al panel. Desactívalo para volver a ver los textos sobre las velas.",Order=5,GroupName="06. Visual")]public bool GraficoLimpio{get;set;}
        [Range(0,20),Display(Name="Eventos recientes en el panel",Description="Cuántos de los últimos eventos (con su hora) se listan en el panel",Order=6,GroupName="06. Visual")]public int EventosEnPanel{get;set;}
        [Display(Name="Alertas activas",Order=1,GroupName="Avanzado · 13. Alertas")]public bool AlertasActivas{get;set;}
        [Display(Name="Sonido",Order=2,GroupName="Avanzado · 13. Alertas")]public bool AlertaSonido{get;set;}
        [Display(Name="Alerta visual (ventana Alerts)",Order=3,GroupName="Avanzado · 13. Alertas")]public bool AlertaVisual{get;set;}
        [Display(Name="Fichero de sonido (carpeta sounds)",Order=4,GroupName="Avanzado · 13. Alertas")]public string SonidoAlerta{get;set;}
        [Display(Name="Registrar setups en CSV",Order=1,GroupName="Avanzado · 14. Registro")]public bool RegistroCsv{get;set;}
        [Display(Name="Registrar también histórico",Order=2,GroupName="Avanzado · 14. Registro")]public bool RegistrarHistorico{get;set;}
        [Range(1,500),Display(Name="Velas para medir resultado",Order=3,GroupName="Avanzado · 14. Registro")]public int BarrasResultado{get;set;}
        [Display(Name="Mostrar estado de tendencia",Order=1,GroupName="03. Anticipación")]public bool MostrarTendencia{get;set;}
        [Range(1,50),Display(Name="Velas sobre el nivel de cambio para confirmar",Order=2,GroupName="03. Anticipación")]public int TendenciaConfirmVelas{get;set;}
        [Display(Name="Marcar cambios de tendencia en el gráfico",Order=3,GroupName="03. Anticipación")]public bool MarcarCambioTendencia{get;set;}
        [Display(Name="Mostrar zonas de interés",Order=1,GroupName="06. Visual")]public bool MostrarZonas{get;set;}
        [Display(Name="Etiquetas de zona",Order=2,GroupName="Avanzado · 16. Zonas de interés")]public bool MostrarEtiquetasZona{get;set;}
        [Range(0,100),Display(Name="Relevancia mínima para mostrar",Order=3,GroupName="Avanzado · 16. Zonas de interés")]public int ZonaRelevanciaMin{get;set;}
        [Range(0,100),Display(Name="Relevancia para aviso de reacción",Order=4,GroupName="Avanzado · 16. Zonas de interés")]public int ZonaAltoInteres{get;set;}
        [Range(1,10),Display(Name="Máx. zonas por lado",Order=5,GroupName="Avanzado · 16. Zonas de interés")]public int ZonasPorLado{get;set;}
        [Range(10,5000),Display(Name="Distancia máx. al precio (ticks)",Order=6,GroupName="Avanzado · 16. Zonas de interés")]public double ZonaDistanciaMax{get;set;}
        [XmlIgnore][Display(Name="Color demanda / OB alcista",Order=7,GroupName="Avanzado · 16. Zonas de interés")]public Brush ZonaDemandaColor{get;set;}
        [Browsable(false)]public string ZonaDemandaColorSerializable{get{return Serialize.BrushToString(ZonaDemandaColor);}set{ZonaDemandaColor=Serialize.StringToBrush(value);}}
        [XmlIgnore][Display(Name="Color oferta / OB bajista",Order=8,GroupName="Avanzado · 16. Zonas de interés")]public Brush ZonaOfertaColor{get;set;}
        [Browsable(false)]public string ZonaOfertaColorSerializable{get{return Serialize.BrushToString(ZonaOfertaColor);}set{ZonaOfertaColor=Serialize.StringToBrush(value);}}
        [XmlIgnore][Display(Name="Color liquidez",Order=9,GroupName="Avanzado · 16. Zonas de interés")]public Brush ZonaLiquidezColor{get;set;}
        [Browsable(false)]public string ZonaLiquidezColorSerializable{get{return Serialize.BrushToString(ZonaLiquidezColor);}set{ZonaLiquidezColor=Serialize.StringToBrush(value);}}
        [Range(1,100),Display(Name="Opacidad de las zonas (%)",Order=10,GroupName="Avanzado · 16. Zonas de interés")]public int ZonaOpacidad{get;set;}
        [Display(Name="Alerta al entrar en zona de alto interés",Order=11,GroupName="Avanzado · 16. Zonas de interés")]public bool AlertaZona{get;set;}
        [Display(Name="Detalles técnicos visibles al cargar",Order=1,GroupName="06. Visual")]public bool MostrarDetalles{get;set;}
        [Display(Name="Botón DETALLES TÉCNICOS en la barra",Order=2,GroupName="06. Visual")]public bool MostrarBotonDetalles{get;set;}
        [Display(Name="Posición de los detalles",Order=3,GroupName="06. Visual")]public TextPosition DetallesPosicion{get;set;}
        [Range(7,24),Display(Name="Tamaño de letra de los detalles",Order=4,GroupName="Avanzado · 17. Detalles técnicos")]public int DetallesTamano{get;set;}
        [Display(Name="Mostrar HH",Order=1,GroupName="05. Estructura")]public bool MostrarHH{get;set;}
        [Display(Name="Mostrar HL",Order=2,GroupName="05. Estructura")]public bool MostrarHL{get;set;}
        [Display(Name="Mostrar LH",Order=3,GroupName="05. Estructura")]public bool MostrarLH{get;set;}
        [Display(Name="Mostrar LL",Order=4,GroupName="05. Estructura")]public bool MostrarLL{get;set;}
        [Range(2,20),Display(Name="Sensibilidad estructural (velas a cada lado)",Description="Más alto = menos swings, menos ruido",Order=5,GroupName="05. Estructura")]public int EstructuraSensibilidad{get;set;}
        [Range(0,400),Display(Name="Tamaño mínimo de swing (ticks)",Order=6,GroupName="05. Estructura")]public double EstructuraMinTicks{get;set;}
        [Display(Name="Avisos anticipativos (debilitamiento / posible cambio)",Order=7,GroupName="03. Anticipación")]public bool AvisosAnticipativos{get;set;}
        [Display(Name="Mostrar nivel de cambio",Order=8,GroupName="03. Anticipación")]public bool MostrarNivelCambio{get;set;}
        [XmlIgnore][Display(Name="Color nivel de cambio",Order=9,GroupName="03. Anticipación")]public Brush NivelCambioColor{get;set;}
        [Browsable(false)]public string NivelCambioColorSerializable{get{return Serialize.BrushToString(NivelCambioColor);}set{NivelCambioColor=Serialize.StringToBrush(value);}}
        [Display(Name="Alertar también debilitamiento / posible cambio",Order=10,GroupName="03. Anticipación")]public bool AlertaAnticipativa{get;set;}
        /// <summary>
        /// Resolved by FindTz, which also tries its alias table.
        /// </summary>
        [Display(Name="Zona horaria de las sesiones",Description="Id de Windows. Ej.: Romance Standard Time (Madrid), Eastern Standard Time (Nueva York). Gestiona el horario de verano/invierno.",Order=1,GroupName="04. Sesiones")]public string ZonaHorariaSesiones{get;set;}
        [Display(Name="Mostrar etiquetas de niveles",Order=2,GroupName="04. Sesiones")]public bool MostrarEtiquetasNiveles{get;set;}
        [Range(0,200),Display(Name="Confluencia: niveles a menos de (ticks)",Order=3,GroupName="Avanzado · 19. Sesiones")]public double ConfluenciaTicks{get;set;}
        [Display(Name="Alertar roturas / false breaks de niveles",Order=4,GroupName="04. Sesiones")]public bool AlertaNiveles{get;set;}
        [Display(Name="Mostrar Asia",Order=1,GroupName="04. Sesiones")]public bool MostrarAsia{get;set;}
        [Display(Name="Asia: hora de inicio",Order=2,GroupName="04. Sesiones")]public string AsiaInicio{get;set;}
        [Display(Name="Asia: hora de fin",Order=3,GroupName="04. Sesiones")]public string AsiaFin{get;set;}
        [Display(Name="Mostrar máximo",Order=4,GroupName="Avanzado · 20. Sesión de Asia")]public bool AsiaMostrarMax{get;set;}
        [Display(Name="Mostrar mínimo",Order=5,GroupName="Avanzado · 20. Sesión de Asia")]public bool AsiaMostrarMin{get;set;}
        [Display(Name="Proyectar niveles",Order=6,GroupName="Avanzado · 20. Sesión de Asia")]public bool AsiaProyectar{get;set;}
        [Display(Name="Mostrar rupturas",Order=7,GroupName="Avanzado · 20. Sesión de Asia")]public bool AsiaRupturas{get;set;}
        [Display(Name="Mostrar retests",Order=8,GroupName="Avanzado · 20. Sesión de Asia")]public bool AsiaRetests{get;set;}
        [XmlIgnore][Display(Name="Color",Order=9,GroupName="Avanzado · 20. Sesión de Asia")]public Brush AsiaColor{get;set;}
        [Browsable(false)]public string AsiaColorSerializable{get{return Serialize.BrushToString(AsiaColor);}set{AsiaColor=Serialize.StringToBrush(value);}}
        [Display(Name="Mostrar Europa",Order=4,GroupName="04. Sesiones")]public bool MostrarEuropa{get;set;}
        [Display(Name="Europa: hora de inicio",Order=5,GroupName="04. Sesiones")]public string EuropaInicio{get;set;}
        [Display(Name="Europa: hora de fin",Order=6,GroupName="04. Sesiones")]public string EuropaFin{get;set;}
        [Display(Name="Mostrar máximo",Order=4,GroupName="Avanzado · 21. Sesión de Europa")]public bool EuropaMostrarMax{get;set;}
        [Display(Name="Mostrar mínimo",Order=5,GroupName="Avanzado · 21. Sesión de Europa")]public bool EuropaMostrarMin{get;set;}
        [Display(Name="Proyectar niveles",Order=6,GroupName="Avanzado · 21. Sesión de Europa")]public bool EuropaProyectar{get;set;}
        [Display(Name="Mostrar rupturas",Order=7,GroupName="Avanzado · 21. Sesión de Europa")]public bool EuropaRupturas{get;set;}
        [Display(Name="Mostrar retests",Order=8,GroupName="Avanzado · 21. Sesión de Europa")]public bool EuropaRetests{get;set;}
        [XmlIgnore][Display(Name="Color",Order=9,GroupName="Avanzado · 21. Sesión de Europa")]public Brush EuropaColor{get;set;}
        [Browsable(false)]public string EuropaColorSerializable{get{return Serialize.BrushToString(EuropaColor);}set{EuropaColor=Serialize.StringToBrush(value);}}
        [Display(Name="Mostrar apertura (OPEN + rango 5M)",Order=7,GroupName="04. Sesiones")]public bool MostrarOR5{get;set;}
        [Display(Name="Apertura: hora de inicio (hora de Nueva York)",Description="09:30 NY = 15:30 en Madrid la mayor parte del año (14:30 cuando los cambios de horario no coinciden).",Order=8,GroupName="04. Sesiones")]public string OR5Inicio{get;set;}
        [Range(1,60),Display(Name="Apertura: duración del rango (min)",Order=9,GroupName="04. Sesiones")]public int OR5Duracion{get;set;}
        [Display(Name="Apertura: proyectar hasta (hora NY)",Order=10,GroupName="04. Sesiones")]public string OR5Fin{get;set;}
        [Display(Name="Mostrar MID",Order=5,GroupName="Avanzado · 22. Opening Range 5M")]public bool OR5Mid{get;set;}
        [Display(Name="Proyectar rango",Order=6,GroupName="Avanzado · 22. Opening Range 5M")]public bool OR5Proyectar{get;set;}
        [Display(Name="Mostrar rupturas",Order=7,GroupName="Avanzado · 22. Opening Range 5M")]public bool OR5Rupturas{get;set;}
        [Display(Name="Mostrar retests",Order=8,GroupName="Avanzado · 22. Opening Range 5M")]public bool OR5Retests{get;set;}
        [XmlIgnore][Display(Name="Color",Order=9,GroupName="Avanzado · 22. Opening Range 5M")]public Brush OR5Color{get;set;}
        [Browsable(false)]public string OR5ColorSerializable{get{return Serialize.BrushToString(OR5Color);}set{OR5Color=Serialize.StringToBrush(value);}}
        [Display(Name="Mostrar Trend Lines",Order=1,GroupName="05. Estructura")]public bool MostrarTrendLines{get;set;}
        [Range(3,200),Display(Name="Sensibilidad: separación mínima entre pivotes (velas)",Order=2,GroupName="05. Estructura")]public int TLSeparacion{get;set;}
        [Display(Name="Proyección",Order=3,GroupName="Avanzado · 23. Trend Lines")]public bool TLProyectar{get;set;}
        [Display(Name="Mostrar ruptura",Order=4,GroupName="Avanzado · 23. Trend Lines")]public bool TLRuptura{get;set;}
        [Display(Name="Mostrar retest",Order=5,GroupName="Avanzado · 23. Trend Lines")]public bool TLRetest{get;set;}
        /// <summary>
        /// Under the default profile, ApplyProfile overwrites many of the settings below at load.
        /// </summary>
        [Display(Name="Perfil",Description="TALSATEC 1M — ANTICIPACIÓN carga siempre la configuración recomendada. Elige 'Personalizado' para usar tus propios valores.",Order=0,GroupName="02. MTF")]public NQ.ScPerfil Perfil{get;set;}
        [Range(1,60),Display(Name="Timeframe de estructura (min)",Description="Estructura intermedia: calidad del movimiento y transición. No genera entradas.",Order=1,GroupName="02. MTF")]public int MtfTfEstructura{get;set;}
        [Range(2,240),Display(Name="Timeframe de contexto (min)",Description="Estructura de fondo y dirección dominante. No genera entradas.",Order=2,GroupName="02. MTF")]public int MtfTfContexto{get;set;}
        [Display(Name="Mostrar estructura 3M",Order=3,GroupName="02. MTF")]public bool MostrarMTF3{get;set;}
        [Display(Name="Mostrar contexto 15M",Order=4,GroupName="02. MTF")]public bool MostrarMTF15{get;set;}
        [Display(Name="Mostrar alineación MTF",Order=5,GroupName="02. MTF")]public bool MostrarAlineacionMTF{get;set;}
        /// <summary>
        /// Read by MtfBlocks together with the 15-minute trend direction.
        /// </summary>
        [Display(Name="Filtro MTF estricto",Description="Si se activa, no se muestran entradas contra la dirección del 15M. Por defecto NO: el 15M solo da contexto.",Order=6,GroupName="02. MTF")]public bool FiltroMTFEstricto{get;set;}
        [Range(0,1000),Display(Name="Swing mínimo 3M (ticks)",Order=7,GroupName="02. MTF")]public double MtfMinTicks3{get;set;}
        [Range(0,2000),Display(Name="Swing mínimo 15M (ticks)",Order=8,GroupName="02. MTF")]public double MtfMinTicks15{get;set;}
        [Display(Name="Modo de confirmación del cambio",Description="Qué hace falta tras romper el nivel de cambio: retest, cierres sostenidos o cualquiera de los dos (o un nuevo HL/LH).",Order=10,GroupName="03. Anticipación")]public ScConfirmMode ModoConfirmacion{get;set;}
        [Display(Name="Exigir VWAP para confirmar",Description="La confirmación pide estar del lado nuevo del VWAP. La anticipación (debilita / transición) nunca lo exige.",Order=11,GroupName="03. Anticipación")]public bool ExigirVwapConfirmar{get;set;}
        [Display(Name="Nivel de cambio siempre visible",Description="Por defecto solo se dibuja durante debilitamiento y transición.",Order=12,GroupName="03. Anticipación")]public bool NivelCambioSiempre{get;set;}
        [Display(Name="Filtro de swing adaptado a la volatilidad",Description="Swing mínimo = máx(tamaño mínimo, multiplicador × ATR). Evita micro-pivotes en días rápidos.",Order=10,GroupName="05. Estructura")]public bool SwingAdaptativo{get;set;}
        [Range(0,10),Display(Name="Multiplicador ATR del swing",Order=11,GroupName="05. Estructura")]public double SwingAtrMult{get;set;}
        [Range(0,400),Display(Name="Trend line: diferencia mínima entre pivotes (ticks)",Order=12,GroupName="05. Estructura")]public double TLMinTicks{get;set;}
        /// <summary>
        /// Divided by 100 to give each session window's CompletionRatio.
        /// </summary>
        [Range(10,100),Display(Name="Cobertura mínima de la sesión (%)",Description="Si faltan datos de Asia/Europa (gráfico sin horario completo), el nivel no se dibuja para no dar un dato falso.",Order=20,GroupName="04. Sesiones")]public int CoberturaMinima{get;set;}
        [Display(Name="Ventana principal en hora de Nueva York",Description="Recomendado: correcta aunque EE. UU. y Europa cambien de horario en fechas distintas.",Order=21,GroupName="04. Sesiones")]public bool VentanaHoraNY{get;set;}
        [Display(Name="Ventana principal: inicio (hora NY)",Order=22,GroupName="04. Sesiones")]public string VentanaInicioNY{get;set;}
        [Display(Name="Ventana principal: fin (hora NY)",Order=23,GroupName="04. Sesiones")]public string VentanaFinNY{get;set;}
        /// <summary>
        /// Exposes the VWAP plot (index 0) to other scripts. Bars before the session start, or
        /// without a VWAP, hold no value.
        /// </summary>
        [XmlIgnore][Browsable(false)]public Series<double> VwapSeries{get{return Values[0];}}
        /// <summary>
        /// Panel mode, stored in suitePanelMode. The no-panel mode draws only a strip, compact and
        /// full draw the panel, and details are drawn only outside the no-panel mode.
        /// </summary>
        [Display(Name="Paneles en el gráfico",Description="Ninguno (por defecto) = solo una franja de estado (versión, estado, SUITE); el panel completo y DETALLES TÉCNICOS están en TalsaTec Suite · Control Center → NQ · Compacto = versión, licencia, MTF, evento y estado · Completo = el panel de siempre. Los dibujos de precio (flechas, VWAP, zonas, OR, sesiones, estructura, líneas) no cambian.",Order=0,GroupName="06. Visual")]
        public ScPanelMode PanelesEnGrafico{get{return suitePanelMode;}set{suitePanelMode=value;}}
        private ScPanelMode suitePanelMode;

        /// <summary>
        /// Control-center registration. While it is null, publishing, wakes and the responsiveness
        /// mark are skipped.
        /// </summary>
        private ScanIdentity ccInfo;
        /// <summary>
        /// Set from the control-center callback and read in OnBarUpdate, hence volatile.
        /// </summary>
        private volatile bool suiteVisDirty;
        /// <summary>
        /// Becomes true after the first real-time visibility pass, so that pass runs even when
        /// nothing else requests it.
        /// </summary>
        private bool suiteVisRt;
        private Button ccBtn; private NinjaTrader.Gui.Chart.Chart ccWin;
    }
}

/*
 * Declares the state of a chart indicator that reads the chart instrument together with up to
 * three other futures markets across 1, 3 and 15 minute timeframes, and drives its NinjaScript
 * lifecycle in Ana_OnStateChange. Configure adds the 1-minute series and records the market behind
 * each BarsInProgress index in seriesName, bipToMarket and seriesMissing, which the later helpers
 * read back. DataLoaded turns the user properties into the analysis engines, profiles and
 * opening-range trackers, then loads the license status. Historical attaches the toolbar, mouse
 * and skin hooks, and Terminated detaches them and writes the trade tracker's results to CSV.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using RectangleF = SharpDX.RectangleF;
using VelneFenLib;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    using global::Licensing;
    using global::Licensing2;
    using global::Trading2;
    using global::Trading3;
    using global::App.Protection;
    using global::Overlays;
    using global::AccountBridge;
    using global::Indicators;
    using global::Analytics;
    using global::Resources;
    using SignalRecord = global::Trading2.SignalRecord;
    using SignalReport = global::Trading3.SignalReport;
    using TradeRecord = global::Trading3.TradeRecord;
    using TradeTracker = global::Trading3.TradeTracker;
    using VolumeProfile2 = global::Trading3.VolumeProfile2;
    using SetupDetector = global::App.Protection.SetupDetector;
    using TradeSetup = global::Trading3.TradeSetup;
    using LicenseManager = global::Licensing.LicenseManager;
    using EntryEngine = global::Trading.EntryEngine;

    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Public const, so any assembly that references it compiles the value in at build time
        /// instead of reading it at run time.
        /// </summary>
        public const string MpVersion = "3.0.0.35";

        /// <summary>
        /// Help text for the action card, in Spanish: only the ENTRAR LONG / ENTRAR SHORT wording
        /// marks an entry, PREPARAR means stay alert, and ESPERAR means a specific condition is
        /// still missing.
        /// </summary>
        private const string TipCard =
            "Lo que toca hacer AHORA. Solo ▲ ENTRAR LONG / ▼ ENTRAR SHORT es una entrada. " +
            "PREPARAR = estar atento, todavía no. ESPERAR = falta algo concreto (se indica debajo).";

        /// <summary>
        /// Category titles for the style property groups; the numeric prefix is part of the text
        /// the user sees.
        /// </summary>
        private const string G30 = "30. Estilo · Perfil de volumen";
        private const string G30Z = "30. Estilo · Zona caliente";
        private const string G31 = "31. Estilo · POC y área de valor";
        private const string G32 = "32. Estilo · VWAP";
        private const string G33 = "33. Estilo · Estructura, niveles y resaltados";
        private const string G34 = "34. Estilo · Etiquetas (confirmación / invalidación / retesteo)";
        private const string G35 = "35. Estilo · Tren";
        private const string G36 = "36. Estilo · Panel flotante";
        private const string G37 = "37. Estilo · Mapa de futuros";
        private const string G38 = "38. Capas";

        /// <summary>
        /// Public message shown in place of a value the connection does not provide.
        /// </summary>
        public const string NdNoItem = "la conexión no da este dato";
        /// <summary>
        /// Titles of the read-only context groups; the account-limits group text says those limits
        /// are shared with the Auto.
        /// </summary>
        private const string M23Group = "21. Contexto ES/CVD · P5 · OSV (solo lectura)";
        private const string M23CtxGroup = "22. Contexto por setup (MCE) · ENTRAR / ESPERAR / DESCARTAR (solo lectura)";
        private const string MRpcGroup = "06c. Límites de la cuenta (MCE · compartidos con el Auto)";
        private const string M2Group = "23. Contexto de mercado v1.2 y mapa sobre el precio";
        private const string GSkin = "45. Capa visual (gráfico limpio)";
        // -------------------------------------------------- motor
        private TrendSignalEngine engine;
        private StrategySettings cfg;
        /// <summary>
        /// Eastern time zone returned by FindEasternTz during DataLoaded.
        /// </summary>
        private TimeZoneInfo etTz;
        // -------------------------------------------------- series de mercados
        private readonly string[] seriesName;
        /// <summary>
        /// Entry 1 is set to market 0 because the first added series is the chart instrument's
        /// 1-minute series. Indices from 2 up are given only to markets that resolved. Example: ES
        /// missing, RTY and YM found gives bip 2 -&gt; market 2 and bip 3 -&gt; market 3.
        /// </summary>
        private readonly int[]    bipToMarket;   // BarsInProgress -> índice de mercado
        /// <summary>
        /// Indexed by market 1..3. Configure sets an entry true when the contract is empty or
        /// cannot be resolved; entry 0 is never set here.
        /// </summary>
        private readonly bool[]   seriesMissing; // mercado sin contrato
        private readonly Dictionary<DateTime, DateTime> nqLocalByEt;
        private readonly List<SnapshotRecord> finishedMc;
        private LicenseRecord license;
        // -------------------------------------------------- agregadores y estructura
        private MarketStateEngine tf1, tf3, tf15;
        /// <summary>
        /// Aggregators that build 3- and 15-minute bars.
        /// </summary>
        private TimeframeAggregator agg3, agg15;
        private RangeDetector range;
        private MomentumEvaluator osc;
        private ZoneAnalyzer zoneEngine;
        private global::Trading3.SignalEngine decision;
        private TradeTracker log;
        private ZoneSet zoneInfo;
        private ExecutionInfo execInfo;
        private ConfluenceResult mtfInfo;
        private MomentumReport oscInfo;
        private RangeSnapshot rangeInfo;
        private SlopeWindow prevBar;
        /// <summary>
        /// Tells whether prevBar holds a real previous value yet.
        /// </summary>
        private bool hasPrev;
        private int idx1;
        private OpeningRangeTracker opening2;
        private SessionState open2Info;
        private SetupDetector patterns;
        private TrainDetector train;
        private SessionVwap vwapNq;
        private MarketStructureTracker struct3;
        private MarketStructure structInfo;
        /// <summary>
        /// poc2 stays null unless MostrarPocSecundario is on, and then it uses the opposite scope
        /// to poc.
        /// </summary>
        private VolumeProfile2 poc, poc2;
        private PocDetector pocWatch;
        private OpeningRangeTracker opening;
        private OpeningRangeSession openRefs;
        private SessionState openInfo;
        /// <summary>
        /// volatile, so a read on another thread sees the latest reference written.
        /// </summary>
        private volatile TrainInfo provTrain;
        private PressureTracker vwapWatch;
        private global::Trading3.VolumeProfile vprofile;
        private TrainInfo trainInfo;
        private TrendMeter pressure;
        private readonly Dictionary<DateTime, double[]> flowBars;
        private readonly object flowLock;
        private double lastTradePrice;
        private int lastTradeSide;
        // -------------------------------------------------- estado de UI
        private volatile string provisional;
        private int previewDir;
        private DateTime previewSinceEt;
        private readonly List<string> oldConfTags;
        private ProjectionData confProj;
        private DateTime confLast;
        private TrendDetector lgTrend;
        private ZoneDetector lgZones;
        private ZoneSignalEngine lgExec;
        private PositionState lgInfo;
        private readonly List<ReportRow> lgFinished;
        private readonly List<TradeRecord> finished;
        // -------------------------------------------------- redibujado
        private volatile SignalReport view;
        private bool detallesVisibles;
        private bool porQueVisible;
        private bool lastLicensed;
        private bool renderErrorLogged;
        private int projSeq;
        private int confSeq;
        private int entryShownDir;
        private ProjectionData drawnProj;
        private string confTag;
        private DateTime projStartLocal;
        private DateTime confStartLocal;
        /// <summary>
        /// The instrument's point value, or 20 when reading it threw.
        /// </summary>
        private double pointValue;
        private readonly Dictionary<string, Action> drawCache;
        private readonly HashSet<string> drawIsText;
        private readonly object drawLock;
        private bool capaAnalisis;
        private bool capaEtiquetas;
        private bool panelFijo;
        private volatile bool layersDirty;
        private DateTime prepSinceLocal;
        private int prepKindDrawn;
        private string sigShown;
        private string trbLabel;
        private DateTime trbTime;
        private double trbY;
        private bool trbUp;
        private readonly HashSet<string> stTags;
        private readonly HashSet<string> zoneTags;
        private string lastAlertKey;
        private DateTime lastAlertEt;
        // panel flotante
        private float panOffX, panOffY;
        private bool panelMin;
        private volatile List<HitArea> hits;
        private List<HitArea> hitsBuild;
        private float mouseX, mouseY;
        private int hoverIdx;
        private bool dragging;
        private float dragSX, dragSY, dragOX, dragOY;
        private RectangleF headRect;
        private RectangleF btnMinR;
        private RectangleF btnResetR;
        private RectangleF btnUpdR;
        private volatile string updVersion;
        private volatile string updMsg;
        private bool versionEnPanelOperativa;
        private bool drawPass;
        /// <summary>
        /// Panel scale, right edge and the floating-panel and map rectangles, declared together on
        /// one line.
        /// </summary>
        private float uiScale, panelRight; RectangleF floatRect, mapRect;
        private bool sideDrawn;
        private float panelH;
        private System.Windows.Controls.Button detallesBtn;
        private System.Windows.Controls.Button porQueBtn;
        private Chart chartWindow;
        // -------------------------------------------------- licencia y mercado
        private PositionManager core;
        private OrderLine model;
        private OverlayRenderer overlay;
        private OrderPanel Controller;
        private AccountGateway adapter;
        private TradePanel panel;
        private Account acct;
        private string acctName;
        private bool licensed;
        private bool liveFeature;
        private string licReason;
        private DateTime nextLicCheck;
        private LicenseStatus licInfo;
        // -------------------------------------------------- registro
        private string journalPath, auditDir, mainName, otherFull;
        private int bipOther, primarySeriesBip;
        // -------------------------------------------------- cuenta de operativa
        private double lastPx, lastBid, lastAsk;
        private volatile bool dirty, acctEvent;
        private double cashValue;
        private readonly List<string> auditBuf;
        private readonly object ioLock;
        private TimeZoneInfo newYorkTimeZone;
        private bool reconciled;
        private DateTime lastRepaint;
        private bool connLogged;
        private string lockKey, lockOwner;
        private string instanceBlock;
        private readonly List<Type> sourceTypes;
        private EntryEngine mceSource;
        private bool analysisRenderErrorLogged;
        private FlagSet layers;
        private string layersFile;
        private readonly Queue<double[]> recentBars;
        private string[] pairNames;
        private string sibName;
        private OverlayPlacement panelLayout;
        private string panelLayoutFile;
        private Instrument mainInstr;
        private Instrument otherInstr;
        /// <summary>
        /// XmlIgnore keeps this out of the saved workspace XML and Browsable(false) hides it from
        /// the property grid; the other T_ fields are marked the same way.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public List<string> T_AccountLog;
        private readonly object opLock;
        private FvgDetector fvgBook;
        private CartScheduler cartera;
        private ZoneReporter izeInfo;
        private global::App.Protection.SignalEngine b7Os;
        private TrailingTracker b7R2;
        private readonly List<double[]> r2Mirror;
        private PanelSettings prefs;
        private string prefsFile;
        private readonly ConfirmationChallenge realConfirm;
        private VelneFenLib.MCEPro.MpOrderKind orderKind;
        private bool b7RealGate;
        private readonly object b7Lock;
        private bool b7ErrLogged, b7RenderErrLogged;
        [Browsable(false), XmlIgnore]
        public int T_B7Bars;
        private List<string> b7ForceReal, b7ForceEval;
        private string b7ForceRealSrc, b7ForceEvalSrc;
        private VelneFenLib.MCEPro.MpAcctClass b7AcctClass;
        private SharpDX.Direct2D1.RenderTarget b7Rt;
        /// <summary>
        /// Direct2D brushes, DirectWrite text formats and stroke styles cached by integer key.
        /// </summary>
        private readonly Dictionary<uint, SharpDX.Direct2D1.SolidColorBrush> b7Brushes;
        private readonly Dictionary<int, SharpDX.DirectWrite.TextFormat> b7Formats;
        private readonly Dictionary<int, SharpDX.Direct2D1.StrokeStyle> b7Strokes;
        private List<B7Hit> b7Hits;
        private readonly List<WeightedRect> b7Rects;
        private WeightedRect b7LastCard;
        [Browsable(false), XmlIgnore]
        public int T_FvgDrawn;
        [XmlIgnore, Browsable(false)]
        public int T_ZonesDrawn;
        private readonly object b7DxLock;
        private volatile bool b7Gone;
        private bool b7Evict;
        private string licSrc, vaultMsg;
        private RectangleF detRect, detHeadRect, porQueRect;
        [Browsable(false), XmlIgnore]
        public string T_FiguresAccount;
        private VelneFenLib.ScPanelMode suitePanelMode;
        private long licSeqSeen;
        private volatile bool licWake;
        private ScanIdentity ccInfo;
        private DateTime ccLastIdleUtc;
        private string ccLastMsg, ccLastAcct;
        private SymbolFilter suiteVis;
        private long suiteVisSeen;
        private volatile bool suiteVisDirty;
        private bool suiteVisRt;
        private System.Windows.Controls.Button ccBtn;
        private System.Windows.Controls.Button opBtn;
        private Chart ccWin;
        private SignalEngine2 gate;
        private string m23DecTxt;
        private Holding rpc;
        private string m23RpcBlock;
        private string m23GuardTxt;
        private System.DateTime m23GuardUtc;
        private AccountReader m23RpcAcct;
        private global::Trading2.SignalEngine context;
        private P5Session p5;
        private OsvSession osv;
        private SignalRecord last, now;
        private SignalResult m23P5Last;
        private TradeSetup m23P5Base;
        private string contextError;
        private int m23Errors;
        private readonly Dictionary<string, SignalRecord> m23Seen;
        private int m23LastDecDir;
        private VelneFenLib.MpExec m23LastState;
        private DataFeedMonitor liquidityEngine;
        private int esBarIndex;
        private string m2EsName;
        private string m2Err;
        private string m2MatrixErr;
        private int m2Errors;
        private Dictionary<string, EntryPolicy> m2Matrix;
        private readonly object m2Lock;
        private ProfileSnapshot m2Exec;
        private List<DepthEvent> m2Depth;
        private List<ZoneSignal> m2Zones;
        private DateTime m2PrepUtc;
        private string m2SendNote;
        private DateTime m2SendUtc;
        private SessionAnalyzer skinSes;
        private SignalOverlayRenderer skinPainter;
        private readonly OverlaySettings skinStyle;
        private bool skinJoined;
        private bool skinColors;
        private Chart skinWin;

        /// <summary>
        /// Handles each NinjaScript state transition by branching on State; states other than the
        /// five handled here do nothing.
        /// </summary>
        private void Ana_OnStateChange()
        {
            // SetDefaults only assigns property defaults and the plot. Instrument data is not read
            // until Configure and DataLoaded.
            if (State == State.SetDefaults)
            {
                Description = StringResources.bdr();
                Name = StringResources.Yb();
                // Only a starting value: Configure overwrites Calculate from AvisoProvisional, and
                // since that defaults to true the effective default is OnPriceChange.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = true;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                Mce23Defaults();
                Mce2Defaults();
                // Keeps the indicator processing while its chart is not the active view.
                IsSuspendedWhileInactive = false;
                // Keeps every bar's value reachable in the series rather than a bounded recent
                // window.
                MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
                LicenseId = StringResources.B();
                LicenseKey = StringResources.B();
                Activar = true;
                Modo = MpModo.Principiante;
                ContratoES = StringResources.B();
                ContratoRTY = StringResources.B();
                ContratoYM = StringResources.B();
                InicioSesionNY = StringResources.aQh();
                FinSesionNY = StringResources.ati();
                SoloEnSesion = true;
                RetrasoApertura = 5;
                LecturaMultitemporal = true;
                // The three timeframe weights default to 45/35/20, which sums to 100.
                Peso15 = 45;
                Peso3 = 35;
                Peso1 = 20;
                Anticipacion = MpNivel.Alta;
                SensibilidadCambio = MpNivel.Alta;
                RsiPeriodo = 14;
                // Default oscillator thresholds nest as 20 < 30 < 70 < 80, strong levels outside
                // the normal ones.
                Sobrecompra = 70d;
                Sobreventa = 30d;
                SobrecompraFuerte = 80d;
                SobreventaFuerte = 20d;
                ExtensionAtr = 1.5;
                ExtensionMuyAtr = 2.5;
                AtrPeriodo = 14;
                BloqueoExtendido = true;
                DetectorRango = true;
                ConfirmacionRuptura = true;
                RangoVelas = 20;
                RangoAnchoMaxAtr = 5d;
                RangoEstrechoAtr = 2d;
                ConfluenciaMercados = true;
                BloqueoContradiccion = true;
                MinConfirmaciones = 2;
                MostrarZonas = true;
                MostrarEtiquetasZona = true;
                ZonaRelevanciaMin = 55;
                ZonaAltoInteres = 70;
                ZonasPorLado = 2;
                ZonaDistanciaMax = 240d;
                ZonaOpacidad = 16;
                ZonaCercaAtr = 1d;
                ReaccionVelas = 10;
                ConfirmadoVelas = 45;
                Proyeccion = true;
                Objetivos = 2;
                RbMinimo = 1.5;
                RbPreferente = 2d;
                RiesgoMaxAtr = 2d;
                StopMargenTicks = 2;
                MostrarLineas = true;
                MostrarDinero = false;
                Contratos = 1;
                MostrarPanel = true;
                PanelEscala = 90;
                PanelOpacidad = 85;
                MapaFuturos = true;
                MostrarBotonDetalles = true;
                MostrarVwapNq = true;
                MostrarMarcas = true;
                MarcaTamano = 20;
                ColorComprar = Brushes.Lime;
                ColorVender = Brushes.Red;
                MostrarRango = true;
                ZonaDemandaColor = Brushes.SeaGreen;
                ZonaOfertaColor = Brushes.IndianRed;
                ZonaObColor = Brushes.DodgerBlue;
                ZonaVolumenColor = Brushes.Gold;
                ZonaRechazoColor = Brushes.DarkOrange;
                ZonaLiquidezColor = Brushes.MediumPurple;
                AlertasActivas = true;
                AlertaSonido = true;
                AlertaVisual = true;
                AlertaAvisoTemprano = false;
                SonidoAlerta = StringResources.bdS();
                RegistroCsv = true;
                RegistrarHistorico = false;
                BarrasResultado = 60;
                MostrarTren = true;
                MostrarTrenLogica = true;
                TrenOpacidad = 12;
                AvisoProvisional = true;
                MostrarHeatmap = true;
                MostrarZonaCaliente = true;
                AnclajeVwap = MpAnclajeVwap.Automatico;
                TodasLasSesiones = true;
                Setup1Modalidad = MpModalidadRuptura.Confirmacion;
                Setup1VelasRuptura = 5;
                Setup2Modalidad = MpModalidadRuptura.Retest;
                MostrarPatrones = true;
                PatronesNyHasta = StringResources.aQf();
                PanelOffsetX = 0;
                PanelOffsetY = 0;
                PanelAncho = 27;
                MostrarEstructura = true;
                EstructuraEn15m = false;
                FiltroEstructura3m = true;
                MostrarApertura = true;
                AperturaVelas = 5;
                AperturaNivel = MpOpenLevel.PrimeraVela;
                AperturaHasta = StringResources.aQH();
                AperturaHora = StringResources.aQh();
                PerfilAncho = 18;
                MostrarVaVal = true;
                MostrarPocSecundario = false;
                MostrarPoc = true;
                PerfilAmbito = MpPerfilAmbito.Sesion;
                MostrarAyudas = true;
                AlertaPreparar = true;
                MostrarBotonPorQue = true;
                StyleDefaults();
                SkinDefaults();
                // The indicator's single plot, a 2-pixel gold line.
                AddPlot(new Stroke(Brushes.Gold, 2f), PlotStyle.Line, StringResources.bds());
            }
            else if (State == State.Configure)
            {
                // Chosen here rather than in SetDefaults because the user's AvisoProvisional
                // setting is known by now; provisional warnings need updates on every price
                // change, not only at bar close.
                Calculate = AvisoProvisional ? Calculate.OnPriceChange : Calculate.OnBarClose;
                // Added series are numbered after the primary series 0, so this 1-minute series of
                // the chart instrument becomes BarsInProgress 1.
                AddDataSeries(BarsPeriodType.Minute, 1);
                bipToMarket[1] = 0;
                // Falls back to a resource string when no instrument is attached.
                seriesName[0] = Instrument != null ? Instrument.FullName : StringResources.CF();

                // The null in slot 0 keeps contracts[market] aligned with markets 1..3; the loop
                // never reads slot 0.
                string[] contracts = { null, ContratoES, ContratoRTY, ContratoYM };
                int nextBip = 2;
                for (int market = 1; market < 4; market++)
                {
                    // A blank setting asks AutoContract for a name derived from the chart
                    // instrument; a null result ends up marked unavailable below.
                    string contract = string.IsNullOrWhiteSpace(contracts[market])
                        ? AutoContract(market)
                        : contracts[market].Trim();
                    seriesName[market] = contract;

                    bool available;
                    // Any exception from the instrument lookup is treated the same as an unknown
                    // contract.
                    try
                    {
                        available = !string.IsNullOrEmpty(contract)
                            && NinjaTrader.Cbi.Instrument.GetInstrument(contract, false) != null;
                    }
                    catch
                    {
                        available = false;
                    }

                    // A missing market gets no data series and no BarsInProgress slot, so each
                    // later market's index moves down by one.
                    if (!available)
                    {
                        seriesMissing[market] = true;
                    }
                    else
                    {
                        AddDataSeries(contract, BarsPeriodType.Minute, 1);
                        // nextBip advances only when a series is really added, so it always equals
                        // the index NinjaTrader will give the next added series.
                        bipToMarket[nextBip++] = market;
                    }
                }
                // Passed by ref so series added there keep the same numbering and the counter
                // stays correct afterwards.
                Mce2Configure(ref nextBip);
            }
            else if (State == State.DataLoaded)
            {
                // TickSize is reliable from here on, so every engine below is built with it.
                double tick = TickSize;
                // Values go in by position, whatever the names: the tick size feeds PullbackRatio,
                // SoloEnSesion feeds UseVolumeFilter, TodasLasSesiones feeds ReverseSignals,
                // RetrasoApertura feeds MinSignalsPerDay and MinConfirmaciones feeds CooldownBars.
                // The session times pass 9:30 and 16:00 to ParseTime as fallbacks.
                cfg = new StrategySettings
                {
                    PullbackRatio = tick,
                    SessionStart = ParseTime(InicioSesionNY, new TimeSpan(9, 30, 0)),
                    SessionEnd = ParseTime(FinSesionNY, new TimeSpan(16, 0, 0)),
                    UseVolumeFilter = SoloEnSesion,
                    ReverseSignals = TodasLasSesiones,
                    MinSignalsPerDay = RetrasoApertura,
                    AtrPeriod = AtrPeriodo,
                    CooldownBars = MinConfirmaciones
                };
                engine = new TrendSignalEngine(cfg, null);
                etTz = FindEasternTz();

                // Alta gives 2 confirmation bars, Media 3 and any other level 4; tf1 additionally
                // takes the larger of this and 2.
                int confirmBars = SensibilidadCambio == MpNivel.Alta ? 2
                    : SensibilidadCambio == MpNivel.Media ? 3 : 4;

                tf1 = new MarketStateEngine(1, new AnalyzerSettings
                {
                    MinBodyRatio = tick,
                    MinConfirmBars = Math.Max(2, confirmBars),
                    ZoneWidthLimit = 20d,
                    AtrPeriod = AtrPeriodo
                }, 20, AtrPeriodo, RsiPeriodo, 30);
                tf3 = new MarketStateEngine(3, new AnalyzerSettings
                {
                    MinBodyRatio = tick,
                    MinConfirmBars = confirmBars,
                    ZoneWidthLimit = 30d,
                    AtrPeriod = AtrPeriodo
                }, 20, AtrPeriodo, RsiPeriodo, 25);
                tf15 = new MarketStateEngine(15, new AnalyzerSettings
                {
                    MinBodyRatio = tick,
                    MinConfirmBars = confirmBars,
                    ZoneWidthLimit = 60d,
                    AtrPeriod = AtrPeriodo
                }, 20, AtrPeriodo, RsiPeriodo, 22);
                agg3 = new TimeframeAggregator(3);
                agg15 = new TimeframeAggregator(15);

                range = new RangeDetector
                {
                    LookbackBars = RangoVelas,
                    MaxWidthAtr = RangoAnchoMaxAtr,
                    NarrowWidthAtr = RangoEstrechoAtr
                };
                osc = new MomentumEvaluator
                {
                    OverboughtLevel = Sobrecompra,
                    OversoldLevel = Sobreventa,
                    StrongOverboughtLevel = SobrecompraFuerte,
                    StrongOversoldLevel = SobreventaFuerte,
                    NearEmaThreshold = ExtensionAtr,
                    FarEmaThreshold = ExtensionMuyAtr
                };
                zoneEngine = new ZoneAnalyzer(new StrategySettings2
                {
                    EntryRatio = tick,
                    LowScore = ZonaRelevanciaMin,
                    HighScore = ZonaAltoInteres,
                    MaxOppositeSignals = ZonasPorLado,
                    MaxAgeBars = ZonaDistanciaMax
                });

                // Stays 20 if reading the point value throws, for example with no master
                // instrument; the empty catch keeps that default.
                double instrumentPointValue = 20d;
                try
                {
                    instrumentPointValue = Instrument.MasterInstrument.PointValue;
                }
                catch
                {
                }

                // Properties again map by position, for example the tick size into RangeRatio and
                // the point value into MinRangeWidth. SessionStart reuses cfg.SessionStart, so
                // both engines start the session at the same parsed time.
                decision = new global::Trading3.SignalEngine(new DetectorSettings
                {
                    RangeRatio = tick,
                    MinRangeWidth = instrumentPointValue,
                    RiskLevel = Anticipacion,
                    MinLevel = SensibilidadCambio,
                    ConfirmOnClose = DetectorRango,
                    UseTrendFilter = ConfirmacionRuptura,
                    UseVolumeFilter = ConfluenciaMercados,
                    UseSpreadFilter = BloqueoContradiccion,
                    UseTimeFilter = BloqueoExtendido,
                    MinBarsInRange = MinConfirmaciones,
                    UpperLimit = Sobrecompra,
                    LowerLimit = Sobreventa,
                    MaxLimit = SobrecompraFuerte,
                    MinLimit = SobreventaFuerte,
                    MinScore = ZonaCercaAtr,
                    WarmupBars = ReaccionVelas,
                    CooldownMinutes = ConfirmadoVelas,
                    AllowRetest = Proyeccion,
                    ConfirmBars = Objetivos,
                    StopMultiplier = RbMinimo,
                    TargetMultiplier = RbPreferente,
                    TrailMultiplier = RiesgoMaxAtr,
                    ExitMultiplier = StopMargenTicks,
                    UseSessionFilter = FiltroEstructura3m,
                    AlertsEnabled = MostrarDinero,
                    LotSize = Contratos,
                    TimeoutBars = BarrasResultado,
                    ReentryBars = RetrasoApertura,
                    SessionStart = cfg.SessionStart,
                    IsActive = TodasLasSesiones
                });
                // Same point value the engine received, kept for money calculations.
                pointValue = instrumentPointValue;

                // Regular-session open used as the anchor for the VWAP, both volume profiles and
                // the opening references.
                TimeSpan rthOpen = new TimeSpan(9, 30, 0);
                // Only the RTH_0930 anchor turns the overnight session off; Automatico and
                // ETH_1800 both keep it on.
                bool overnight = AnclajeVwap != MpAnclajeVwap.RTH_0930;

                train = new TrainDetector();
                // IsAfterHours is true only for the ETH_1800 anchor, and UsesSubSessions only for
                // Automatico.
                vwapNq = new SessionVwap
                {
                    IsAfterHours = AnclajeVwap == MpAnclajeVwap.ETH_1800,
                    UsesSubSessions = AnclajeVwap == MpAnclajeVwap.Automatico,
                    SessionOpen = rthOpen
                };
                struct3 = new MarketStructureTracker();
                poc = new VolumeProfile2
                {
                    TickSize = tick,
                    IsOvernightSession = overnight,
                    SessionStart = rthOpen,
                    Scope = PerfilAmbito
                };
                // The secondary profile takes the other scope: Sesion becomes Dia, and any other
                // scope becomes Sesion.
                poc2 = MostrarPocSecundario
                    ? new VolumeProfile2
                    {
                        TickSize = tick,
                        IsOvernightSession = overnight,
                        SessionStart = rthOpen,
                        Scope = PerfilAmbito == MpPerfilAmbito.Sesion ? MpPerfilAmbito.Dia : MpPerfilAmbito.Sesion
                    }
                    : null;

                // Tracker for setup 1: it levels off the first candle and uses Setup1VelasRuptura
                // as its invalidation limit. The window runs from AperturaHora (9:30 fallback) to
                // AperturaHasta (11:00 fallback).
                opening = new OpeningRangeTracker
                {
                    MinTick = tick,
                    SessionStart = ParseTime(AperturaHora, rthOpen),
                    OpeningBarCount = AperturaVelas,
                    SessionEnd = ParseTime(AperturaHasta, new TimeSpan(11, 0, 0)),
                    LevelMode = MpOpenLevel.PrimeraVela,
                    UseStrictContinuation = Setup1Modalidad == MpModalidadRuptura.Confirmacion,
                    InvalidationBarLimit = Setup1VelasRuptura,
                    Anticipation = MpAnticipacion.Normal
                };
                // Tracker for setup 2: same window and bar count, but range level mode with range
                // forming checked, and no invalidation bar limit set.
                opening2 = new OpeningRangeTracker
                {
                    MinTick = tick,
                    SessionStart = ParseTime(AperturaHora, rthOpen),
                    OpeningBarCount = AperturaVelas,
                    SessionEnd = ParseTime(AperturaHasta, new TimeSpan(11, 0, 0)),
                    LevelMode = MpOpenLevel.Rango,
                    CheckRangeForming = true,
                    UseStrictContinuation = Setup2Modalidad == MpModalidadRuptura.Confirmacion,
                    Anticipation = MpAnticipacion.Normal
                };
                // Setup detector cut off at PatronesNyHasta, with 12:00 as the fallback.
                patterns = new SetupDetector
                {
                    TickSize = tick,
                    MiddayCutoff = ParseTime(PatronesNyHasta, new TimeSpan(12, 0, 0))
                };

                // Runs after the core engines exist and before the panel position is loaded.
                Mce23Setup(tick);
                Mce2Setup(tick);
                LoadPanelPos();

                openRefs = new OpeningRangeSession(tick, rthOpen);
                pocWatch = new PocDetector();
                vwapWatch = new PressureTracker();
                // Bins eight instrument ticks wide; with a 0.25 tick each bin spans 2.0 points.
                vprofile = new global::Trading3.VolumeProfile { TickSize = 8d * tick };
                pressure = new TrendMeter();
                // Uses the same bar count as the signal engine's TimeoutBars (BarrasResultado, 60
                // by default).
                log = new TradeTracker { MaxBars = BarrasResultado };

                lgTrend = new TrendDetector(new SignalParameters { SlopeThreshold = tick, ConfirmBarCount = 3 });
                lgZones = new ZoneDetector(new DetectorOptions { ZoneWidthFactor = tick, ConfirmBars = 3 });
                lgExec = new ZoneSignalEngine(new ZoneThresholds { TickSize = tick, PivotRadius = 2 });

                // The details section starts open only in Avanzado mode.
                detallesVisibles = Modo == MpModo.Avanzado;
                // Layer and panel-pin settings copied into fields when data loads.
                capaAnalisis = CapaAnalisis;
                capaEtiquetas = CapaEtiquetas;
                panelFijo = FijarPanel;

                // Order matters here: the version is set and SuiteRoot() runs before the cache
                // directory is taken from SuiteStorage.SuiteDir, and only then is the license
                // status read.
                LicenseManager.ProductVersion = StringResources.UR();
                SuiteRoot();
                LicenseManager.CacheDirectory = SuiteStorage.SuiteDir;
                license = SuiteLicStatus();
                // Logs the licensee, every series name and the list of missing markets.
                Print(StringResources.bdT() + license.Licensee + StringResources.aQp()
                    + string.Join(StringResources.Bt(), seriesName) + MissingText());
            }
            else if (State == State.Historical)
            {
                // The toolbar button is added only when at least one of the two buttons is
                // enabled; mouse and skin hooks are always attached.
                if (MostrarBotonDetalles || MostrarBotonPorQue)
                    AddToolbarButton();
                AttachMouse();
                SkinStart();
            }
            else if (State == State.Terminated)
            {
                // log is only created in DataLoaded, so an instance terminated before then skips
                // the flush and the CSV write.
                RemoveToolbarButton();
                DetachMouse();
                SkinStop();
                if (log != null)
                {
                    // Moves the tracker's results into finished before WriteCsv writes them.
                    log.Flush(finished);
                    WriteCsv();
                }
            }
        }

        /// <summary>
        /// Builds a contract name for market 1..3 from the chart's master instrument root. It picks
        /// the alternate table when the root starts with a given prefix and is longer than two
        /// characters, and appends the formatted expiry when the chart contract has one. Any
        /// exception returns null, which Configure treats as unavailable.
        /// </summary>
        private string AutoContract(int market)
        {
            try
            {
                string root = Instrument.MasterInstrument.Name ?? StringResources.CF();
                bool useAlternate = root.StartsWith(StringResources.RR(), StringComparison.OrdinalIgnoreCase) && root.Length > 2;
                // Both tables are indexed 0..3 like the markets; callers pass only 1..3.
                string[] standardRoots = { StringResources.CF(), StringResources.Cf(), StringResources.CG(), StringResources.Cg() };
                string[] alternateRoots = { StringResources.PY(), StringResources.xp(), StringResources.xq(), StringResources.xQ() };
                string contract = useAlternate ? alternateRoots[market] : standardRoots[market];

                // An instrument with no expiry (DateTime.MinValue) gets the bare root name.
                if (Instrument.Expiry == DateTime.MinValue)
                    return contract;

                return contract + StringResources.Bs()
                    + Instrument.Expiry.ToString(StringResources.aUs(), CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one line listing each missing market: its default symbol from TrendSignalEngine,
        /// then the contract tried, with a fallback when that name is null. When nothing is missing
        /// it returns the resource string instead.
        /// </summary>
        private string MissingText()
        {
            List<string> missing = new List<string>();
            for (int market = 1; market < 4; market++)
            {
                if (seriesMissing[market])
                    missing.Add(TrendSignalEngine.DefaultSymbols[market] + StringResources.aM()
                        + (seriesName[market] ?? StringResources.Ce()) + StringResources.aN());
            }
            if (missing.Count == 0)
                return StringResources.B();
            return StringResources.avd() + string.Join(StringResources.Bt(), missing.ToArray());
        }

        /// <summary>
        /// Counts missing markets among 1..3, so the result is 0 to 3.
        /// </summary>
        private int MissingCount()
        {
            int count = 0;
            for (int market = 1; market < 4; market++)
            {
                if (seriesMissing[market])
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Minute charts get a text built from the minute value, with 15 minutes given its own
        /// text; other bar types use BarsPeriod.ToString(). Any exception returns the fallback
        /// resource string.
        /// </summary>
        private string ChartTfText()
        {
            try
            {
                if (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute)
                {
                    int minutes = BarsPeriod.Value;
                    if (minutes == 15)
                        return StringResources.bdt();
                    return StringResources.aAi() + minutes + StringResources.bj();
                }
                return StringResources.aAi() + BarsPeriod.ToString() + StringResources.bdU();
            }
            catch
            {
                return StringResources.B();
            }
        }
    }
}

using System;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using Trading3;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        // ---- motores creados en DataLoaded ----
        private global::Licensing.StrategySettings StrategyConfig;
        private global::Licensing.TrendSignalEngine engine;
        private AnchoredVwapEngine brain;
        private global::App.Trading.Zones.LevelTracker levels;
        private global::App.Trading.Zones.BreakoutEngine ChartLevelState;
        private global::App.Trading.Zones.ChartReportBuilder VisualLayer;
        private global::App.Trading.Zones.PositionManager ForwardTest2;
        private MarketSchedule ForwardTestSchedule;
        private global::App.Trading.Zones.TradeSimulator izeRec;
        private global::App.Guard.SweepEngine Lr1Engine2;
        private global::App.Guard.MarketReporter MieEngine;
        private global::App.Guard.OpeningRangeAnalyzer radio;
        private global::App.Guard.SignalDetector Stage7Profile;
        private global::Trading2.OsvSession OsvFeed;
        private global::Trading2.P5Session P5VwapFeed;
        private global::Trading2.PositionTracker osvTheo;
        private global::Trading2.SignalEngine ctx;
        private global::Trading2.SignalEngine2 ctxGate;
        private global::Trading2.SignalRecord ctxNow, ctxLast;
        private global::Indicators.DataFeedMonitor ContextV2;
        private EventCalendar histCal;
        private TimeZoneInfo etTimeZone;
        private Instrument mainInst;
        private SessionIterator sessIt, sessItNext;

        // ---- ultima lectura y licencia ----
        private volatile SessionContext last;
        private SessionContext anaLast;
        private global::Licensing.LicenseRecord LicenseInfo;
        private bool licensed, liveFeature, vaultDone, updPrinted;
        private bool acctBlocked, registered;
        private double lastTradePrice;
        private int lastTradeSide;

        // ---- cuenta de la suite y Control Center ----
        private string suiteAcct, suiteInstBlock;
        private bool suiteLockHeld, suiteVisRt;
        private VelneFenLib.ScPanelMode suitePanelMode;
        private global::App.Protection.ScanIdentity ccInfo;
        private System.Threading.Timer ccBeat;
        private int AutoIgnored, AutoTransitions;

        // ---- panel del grafico y botones ----
        private const string ShortVer = "3.0.0.35";
        private volatile int panelColor;
        private Row profitRow;
        private TradePosition profitTm;
        private string foreignText;
        private bool foreignLogged;
        private bool collapsed, btnValid, dragging, mouseHooked, skinColors, skinJoined;
        private float panOffX, panOffY, dragSX, dragSY, dragOX, dragOY;
        private SharpDX.RectangleF headRect, btnAuto, btnClose, btnConfirm, btnDet, btnFold, btnReset, btnUpd, btnCc, cardRect;
        private Closed cardTrade;
        private SharpDX.Direct2D1.StrokeStyle dxDash, dxDot;
        private System.Windows.Controls.Button bClose, bStop, bConfirm, bRep;
        private NinjaTrader.Gui.Chart.Chart win;
        private global::App.Trading.Zones.TradeLog visFrame;
        private int VisRenderCount, stepErrors;

        // ---- radiografia, informe de mercado y modulos ----
        private bool radDead, mieDead;
        private RadView radView;
        private VelneFenLib.Market.ScGestionVar gVar;
        private VelneFenLib.Market.ScGraficoModo grafModo;
        private VelneFenLib.Market.ScRadRouting radRouting;
        private double gFrom;
        private bool s7Plus, dynSizing, e2Opera, e3Opera, mceOpera, o5Opera, r3mOpera;
        private int modoRegN, usErrors, c23Errors, ctx2Errors;
        private int anaBlock, anaChk, anaFail, anaNoData;

        // ---- fondeo ----
        private double fundStart, fundDd, fundDay, fundEval, fundKnown;
        private VelneFenLib.ScDrawdownMode fundMode;
        private global::Analysis.LimitResult fundLast;
        private string fundLoggedText;
        private bool fundCloseSent;

        // ---- forward test ----
        private bool ftArmed, ftForcedDone;
        private int ftFaseSeq;
        private global::App.Trading.Zones.ReportRow ftRealT;
        private int ftRealLeft, ftRealQty;
        private double ftRealFill, ftRealPnl, ftSimDayPnl;
        private DateTime ftRealInLocal;

        // ---- recuperacion ----
        // Timeout in ms for the account lock; also the fallback grey channel and the key-cache cap.
        private const byte RecLockMs = 200;
        private global::App.Guard.TradeOrder recRec, recOrphanJ;
        private TradePosition recT;
        private Order recStop, recTarget, recExitOrd, recProtOrd;
        private VelneFenLib.Auto.ScRecState recState = VelneFenLib.Auto.ScRecState.NONE;
        private VelneFenLib.MpTradePhase recPhaseOk;
        private string recCritical, recSnapSig;
        private bool recStarted, recSawOrders, recConnLost, recReconnect, recExiting, recChangePending;
        private bool recOrphanSent, recOrphanFailed, recProtFailed, recCommKnown;
        private int recNoStop, recSyncFails;
        private double recPnl, recComm;
    }
}

/*
 * Keeps the strategy's shared state and draws the session overlay, or "skin", on the chart. On
 * each primary-series bar, SkinOnBar hands a completed bar to the session analyzer. SkinAutoStatus
 * turns the automation engine's state into a SignalInfo snapshot held in the volatile skinSt
 * field. SkinRender, on the render pass, publishes that snapshot to ChartRegistry and builds the
 * style through SkinStyleNow. It then paints the analyzer's frame and reports back the level the
 * painter returns. The nested Closed class writes closed-trade records to delimited text lines and
 * parses tab-split lines back into records.
 */
using System;
using Analytics;
using App.Guard;
using App.Protection;
using App.Trading.Zones;
using Indicators;
using Licensing;
using Licensing2;
using Resources;
using Trading2;
using Trading3;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using VelneFenLib;
using VelneFenLib.Auto;
using VelneFenLib.Market;
using System.Collections.Generic;
using System.Globalization;
using SD = global::SharpDX.Direct2D1;
using DW = global::SharpDX.DirectWrite;
using Bar = Indicators.Bar;
using SignalRecord = Trading2.SignalRecord;
using TradeSetup = Trading3.TradeSetup;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        private readonly string[] seriesName = new string[4];
        /// <summary>
        /// Six slots, all starting at -1, while the two arrays around it are sized four.
        /// </summary>
        private readonly int[] bipToMarket = { -1, -1, -1, -1, -1, -1 };
        private readonly bool[] seriesMissing = new bool[4];
        /// <summary>
        /// Keyed by DateTime; a lookup for an absent key throws, so callers must use TryGetValue or
        /// ContainsKey.
        /// </summary>
        private readonly Dictionary<DateTime, DateTime> nqLocalByEt = new Dictionary<DateTime, DateTime>();
        private readonly List<SnapshotRecord> finishedMc = new List<SnapshotRecord>();
        private readonly Dictionary<DateTime, double[]> flowBars = new Dictionary<DateTime, double[]>();
        /// <summary>
        /// Dedicated object for lock statements, kept private so no outside code can take the same
        /// lock.
        /// </summary>
        private readonly object flowLock = new object();
        private string licId = string.Empty, licSrc = string.Empty, vaultMsg = string.Empty;
        private string registeredAcct = string.Empty;
        private SetupAnalysis.ProtectionOptions portfolio = new SetupAnalysis.ProtectionOptions();
        private readonly List<KeyValuePair<DateTime, TradeSetup>> izePend = new List<KeyValuePair<DateTime, TradeSetup>>();
        private string lastIzeRoute = string.Empty;
        private string lastO5 = string.Empty;
        private string lastSel = string.Empty;
        private DateTime nextCalFetchUtc = DateTime.MinValue;
        private string calMsg = string.Empty;
        private DateTime sessEndLocal = DateTime.MinValue;
        private string lastPrinted = string.Empty;
        private readonly Dictionary<string, Order> entryOrders = new Dictionary<string, Order>();
        private readonly Dictionary<string, Live> live = new Dictionary<string, Live>();
        private readonly Dictionary<string, double> entryComm = new Dictionary<string, double>();
        /// <summary>
        /// Per-instance tag: the first 8 characters of a new GUID in "N" format, which has no
        /// hyphens, so it is 8 hex digits that differ for each strategy instance.
        /// </summary>
        private readonly string suiteInst = Guid.NewGuid().ToString("N").Substring(0, 8);
        private DateTime profitRefreshUtc = DateTime.MinValue;
        private DateTime forcedLastWarnUtc = DateTime.MinValue;
        private readonly HashSet<string> targetNames = new HashSet<string>();
        private readonly Dictionary<string, int> stopRetries = new Dictionary<string, int>();
        private string lastChain = string.Empty;
        /// <summary>
        /// Volatile fields like this one are swapped whole rather than edited in place. A reader on
        /// another thread, such as the render pass, then sees either the old or the new reference,
        /// never a half-written one.
        /// </summary>
        private volatile Row[] rows = new Row[0];
        private volatile string panelResult = string.Empty;
        private volatile string panelMotive = string.Empty;
        private volatile string panelHead = string.Empty;
        private volatile string updVersion = string.Empty, updMsg = string.Empty;
        private readonly Dictionary<long, SD.SolidColorBrush> dxBrushes = new Dictionary<long, SD.SolidColorBrush>();
        private readonly Dictionary<int, DW.TextFormat> dxFonts = new Dictionary<int, DW.TextFormat>();
        private readonly List<Closed> closedList = new List<Closed>();
        private readonly List<KeyValuePair<SharpDX.RectangleF, Closed>> markHits = new List<KeyValuePair<SharpDX.RectangleF, Closed>>();
        private DateTime lastChartToggleUtc = DateTime.MinValue;
        private int mnqPositionIndex = -1;
        private string ftMnqName = string.Empty, ftRealName = string.Empty;
        private int ftRealBip = -1;
        private string ftRealExit = string.Empty;
        private List<string> ftDiffs = new List<string>();
        private DateTime ftDecDay = DateTime.MinValue;
        private readonly Dictionary<string, int[]> ftSes = new Dictionary<string, int[]>();
        private DateTime ftSimDay = DateTime.MinValue;
        private string ftPhase = string.Empty;
        private string riskSaved = string.Empty;
        private DateTime lastStatus = DateTime.MinValue;
        private string modoLastTxt = string.Empty;
        /// <summary>
        /// The first six setups default to REAL and the four on the next line to REGISTRO.
        /// </summary>
        private ScModoSetup os1Setup = ScModoSetup.REAL, s7Setup = ScModoSetup.REAL, p1r2Setup = ScModoSetup.REAL, s4r2Setup = ScModoSetup.REAL;
        private ScModoSetup p4sSetup = ScModoSetup.REAL, o5Setup = ScModoSetup.REAL, izeSetup = ScModoSetup.REGISTRO, lr1Setup = ScModoSetup.REGISTRO, osvE1Setup = ScModoSetup.REGISTRO, osvE2Setup = ScModoSetup.REGISTRO;
        private DateTime ccLastBuildUtc = DateTime.MinValue, ccBeatTraceUtc = DateTime.MinValue;
        private SymbolFilter suiteVis = SymbolFilter.Empty;
        private long suiteVisSeen = -1;
        private long licSeqSeen = -1;
        private bool mieEnabled = true;
        private DateTime mieLastBarTime = DateTime.MinValue;
        private RadMode radModo = RadMode.SHADOW;
        /// <summary>
        /// Every gate mode starts at SHADOW.
        /// </summary>
        private RadMode gReg = RadMode.SHADOW, poiGate = RadMode.SHADOW, gStr = RadMode.SHADOW, orderFlowGate = RadMode.SHADOW, gNews = RadMode.SHADOW;
        private int managementPct = 50;
        private bool radGraf = true;
        private string recText = string.Empty, recLogged = string.Empty;
        private string recFamCache = string.Empty;
        private bool recPending = true;
        private DateTime recRtUtc = DateTime.MinValue;
        private DateTime recStableUtc = DateTime.MinValue;
        private DateTime recPumpUtc = DateTime.MinValue;
        private double recChangeAsk = double.NaN;
        private DateTime recCancelUtc = DateTime.MinValue;
        private DateTime recChangeUtc = DateTime.MinValue;
        private string recExitWhy = string.Empty;
        private string recLastFill = string.Empty;
        private readonly HashSet<string> recExecSeen = new HashSet<string>();
        private readonly List<Order> recStops = new List<Order>();
        private readonly List<Order> recTargets = new List<Order>();
        private readonly List<Order> recOrphans = new List<Order>();
        private DateTime recOrphanUtc = DateTime.MinValue;
        private bool fundClose = true;
        private DateTime fundTickUtc = DateTime.MinValue;
        private string lastCtxDecTxt = string.Empty;
        private DateTime rpcAtUtc = DateTime.MinValue, rpcGuardUtc = DateTime.MinValue;
        private double rpcPx = double.NaN;
        private string rpcGuardTxt = string.Empty, rpcSrcNote = string.Empty;
        private string c23Err = string.Empty;
        private string lastOsvTxt = string.Empty, lastP5vTxt = string.Empty;
        private readonly Dictionary<string, OsvPosition> osvByKey = new Dictionary<string, OsvPosition>();
        private readonly Dictionary<string, SignalRecord> ctxByKey = new Dictionary<string, SignalRecord>();
        private readonly Dictionary<string, string> c23Pending = new Dictionary<string, string>();
        private readonly HashSet<string> ctxSeen = new HashSet<string>();
        private string anaLastTxt = string.Empty;
        private int ctx2EsBip = -1;
        private string ctx2EsName = string.Empty;
        private string ctx2Err = string.Empty;
        private string ctx2MatrixErr = string.Empty;
        private string ctx2LastTxt = string.Empty;
        /// <summary>
        /// Keys compare case-insensitively, so ids differing only in letter case hit the same
        /// policy.
        /// </summary>
        private Dictionary<string, EntryPolicy> ctx2Matrix = new Dictionary<string, EntryPolicy>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DecisionRecord> ctx2ByKey = new Dictionary<string, DecisionRecord>();
        private readonly Dictionary<string, string> ctx2Claims = new Dictionary<string, string>();
        private DateTime lastCtx2Te = DateTime.MinValue;
        private readonly List<Bar> usBuf = new List<Bar>();
        private long usSeq = -1;
        private string usErr = string.Empty;
        private readonly Dictionary<string, string> usKeyOf = new Dictionary<string, string>();
        private readonly Dictionary<string, string> usPending = new Dictionary<string, string>();
        private readonly Dictionary<string, string> usLastDec = new Dictionary<string, string>();
        private DateTime usWriteUtc = DateTime.MinValue;
        private string usFolderNote = string.Empty;
        private readonly OverlaySettings skinStyle = new OverlaySettings();
        /// <summary>
        /// Written by SkinAutoStatus and read by SkinRender. SignalInfo.Empty is the value whenever
        /// there is no engine or the status build throws.
        /// </summary>
        private volatile SignalInfo skinSt = SignalInfo.Empty;
        /// <summary>
        /// The four command kinds this module handles, in a fixed order.
        /// </summary>
        private static readonly ScSuiteCommandKind[] CcCommands = { ScSuiteCommandKind.AutoOn, ScSuiteCommandKind.AutoOff, ScSuiteCommandKind.ClosePosition, ScSuiteCommandKind.StopAutomation };
        private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
        public VelneFenAuto() { }

        /// <summary>
        /// Feeds one finished bar of series 0 into the analyzer. The bar is read once per bar and
        /// only when the analyzer exists.
        /// </summary>
        private void SkinOnBar()
        {
            SessionAnalyzer ses = skinSes;
            // The analyzer reference is copied to a local first, so a concurrent swap of skinSes
            // cannot null it between the check and the call.
            if (ses == null || BarsInProgress != 0) return;
            try
            {
                int bar;
                // Outside OnBarClose in realtime, index 0 is the still-forming bar. So work waits
                // for the first tick of a new bar and then reads index 1, the bar that just
                // closed. That needs at least three bars, hence CurrentBars[0] < 2 returns.
                if (State == State.Realtime && Calculate != Calculate.OnBarClose)
                {
                    if (!IsFirstTickOfBar || CurrentBars[0] < 2) return;
                    bar = 1;
                }
                else
                {
                    // Historically or with OnBarClose, index 0 is already a closed bar; -1 means
                    // no bars are loaded yet.
                    if (CurrentBars[0] < 0) return;
                    bar = 0;
                }
                // Minute charts pass their period, floored at 1; any other bar type passes 1. A
                // 5-minute chart gives 5, a tick chart gives 1.
                int minutes = BarsPeriod != null && BarsPeriod.BarsPeriodType == BarsPeriodType.Minute ? Math.Max(1, BarsPeriod.Value) : 1;
                // Time is converted to exchange time before analysis; any failure is swallowed so
                // bar processing never stops the strategy.
                ses.ProcessBar(ChartHelpers.ToExchangeTime(Times[0][bar]), Opens[0][bar], Highs[0][bar], Lows[0][bar], Closes[0][bar], Volumes[0][bar], minutes);
            }
            catch { }
        }

        /// <summary>
        /// Maps the engine's state to a skin status. The three in-trade or pending states report
        /// Activo. Otherwise the status comes from setups that are still building.
        /// </summary>
        private void SkinAutoStatus()
        {
            try
            {
                if (auto == null) { skinSt = SignalInfo.Empty; return; }
                switch (auto.AutoState)
                {
                    case MpAutoEstado.EnOperacion:
                        // Direction comes from the open trade's side, or 0 if the trade object is
                        // missing.
                        skinSt = SignalInfo.Create(ScSkinState.Activo, auto.Trade != null ? auto.Trade.Side : 0, StringResources.BCR());
                        return;
                    case MpAutoEstado.PendienteEntrada:
                        skinSt = SignalInfo.Create(ScSkinState.Activo, auto.PendingEntry != null ? auto.PendingEntry.Index : 0, StringResources.FE());
                        return;
                    case MpAutoEstado.PendienteConfirmacion:
                        skinSt = SignalInfo.Create(ScSkinState.Activo, auto.ConfirmationOrder != null ? auto.ConfirmationOrder.Index : 0, StringResources.BCr());
                        return;
                    default:
                        int buys = 0, sells = 0;
                        string label = StringResources.B();
                        // Walks every setup kind in enum order. An exception on one kind only
                        // skips that kind.
                        foreach (MpSetupKind kind in Enum.GetValues(typeof(MpSetupKind)))
                        {
                            try
                            {
                                SetupDescriptor desc = auto.SetupBook.setupsByKind[kind];
                                // Skips missing descriptors, ones whose description equals the MM
                                // resource, and rank 0, which has no direction.
                                if (desc == null || desc.Description == StringResources.MM() || desc.Rank == 0) continue;
                                if (desc.Phase != MpSetupPhase.Preparando && desc.Phase != MpSetupPhase.Confirmado) continue;
                                // Positive rank counts as a buy, negative as a sell. Ranks +2 and
                                // +1 give buys = 2 and sells = 0.
                                if (desc.Rank > 0) buys++; else sells++;
                                // The label is filled only while it has zero length, so the first
                                // qualifying kind keeps it over later ones.
                                if (label.Length == 0)
                                    label = ShortName(kind) + (!string.IsNullOrEmpty(desc.Caption) ? StringResources.BCS() + desc.Caption : StringResources.B());
                            }
                            catch { }
                        }
                        // One-sided counts give PosibleCompra (+1) or PosibleVenta (-1). Mixed
                        // counts, or none at all, give Neutral with a mixed or stopped text. In
                        // the last case the stopped text appears only when the engine is Detenido.
                        if (buys > 0 && sells == 0) skinSt = SignalInfo.Create(ScSkinState.PosibleCompra, 1, label);
                        else if (sells > 0 && buys == 0) skinSt = SignalInfo.Create(ScSkinState.PosibleVenta, -1, label);
                        else skinSt = SignalInfo.Create(ScSkinState.Neutral, 0, buys > 0 && sells > 0 ? StringResources.BCT() : auto.AutoState == MpAutoEstado.Detenido ? StringResources.BCs() : StringResources.B());
                        return;
                }
            }
            catch { skinSt = SignalInfo.Empty; }
        }

        /// <summary>
        /// Returns the one shared skinStyle instance, mutated in place rather than copied.
        /// </summary>
        private OverlaySettings SkinStyleNow()
        {
            OverlaySettings style = skinStyle;
            // Colors and sizes are read from the properties only once, guarded by skinColors.
            // Property changes after the first render are not picked up.
            if (!skinColors)
            {
                skinColors = true;
                style.PurpleColor = ChartHelpers.BrushToFloats(CapaColorAsia, 0.62f, 0.42f, 0.95f);
                style.BlueColor = ChartHelpers.BrushToFloats(CapaColorEuropa, 0.25f, 0.55f, 1f);
                style.GreenColor = ChartHelpers.BrushToFloats(CapaColorAmerica, 0.2f, 0.8f, 0.42f);
                // The opacity percent is clamped to 0–40 and scaled to a fraction: 55 becomes 40,
                // giving 0.4.
                style.FillOpacity = Math.Max(0, Math.Min(40, CapaOpacidadFondo)) / 100f;
                style.SecondaryLineScale = (float)Math.Max(1d, Math.Min(4d, CapaGrosorNiveles));
                // Text percent is clamped to 70–160. A value of 200 gives 1.6 and 50 gives 0.7.
                style.ScaleMultiplier = Math.Max(70, Math.Min(160, CapaTextoPct)) / 100f;
            }
            // Visibility toggles are re-read on every call, unlike the colors above.
            style.ShowFills = SkinVis(StringResources.Vd());
            style.ShowLabels = SkinVis(StringResources.VF());
            style.ShowSignalLines = SkinVis(StringResources.VG());
            style.IncludeHidden = SkinVis(StringResources.ul());
            style.ShowValueLabels = SkinVis(StringResources.Vh());
            style.ShowSubtitle = SkinVis(StringResources.Vi());
            style.ShowHeader = SkinVis(StringResources.Vl());
            style.ShowUnconfirmed = SkinVis(StringResources.Vj());
            style.ShowMarkers = SkinVis(StringResources.Vk());
            return style;
        }

        /// <summary>
        /// Runs on the render pass. Any exception aborts only this frame's overlay.
        /// </summary>
        private void SkinRender(ChartControl cc, ChartScale cs)
        {
            try
            {
                if (cc == null || RenderTarget == null || ChartPanel == null) return;
                // Registers with ChartRegistry once per instance. Later calls only update that
                // registration.
                if (!skinJoined)
                {
                    skinJoined = true;
                    ChartRegistry.Register(this, cc, ScSuiteModule.Auto);
                }
                // The status is pushed before the display check, so the registry holds it even
                // when this module does not draw.
                ChartRegistry.SetChart(cc, skinSt);
                if (!ChartRegistry.CanDisplay(this, cc, ScSuiteModule.Auto)) return;
                SessionAnalyzer ses = skinSes;
                // When hidden for this chart or with no analyzer, the level is reset to 0 with
                // lines off, so no stale level stays published.
                if (ProtectionState.IsHiddenFor(cc) || ses == null)
                {
                    ChartRegistry.SetLevel(cc, 0f, false);
                    return;
                }
                OverlaySettings style = SkinStyleNow();
                // The painter is created lazily on the first drawable frame and reused after that.
                if (skinPainter == null) skinPainter = new SignalOverlayRenderer();
                // The status is passed as null when the header is off, so the painter draws no
                // header.
                float level = skinPainter.Render(RenderTarget, cc, cs, ChartPanel, ChartBars, ses.Frame, style.ShowHeader ? skinSt : null, style, 1f, 20f);
                ChartRegistry.SetLevel(cc, level, style.ShowSignalLines);
            }
            catch { }
        }

        /// <summary>
        /// Returns a tag only when ChartLevelState exists, its signal is raised and the trade's
        /// note matches the amh resource. In every other case it returns null.
        /// </summary>
        private string GateTradeTag(TradePosition t, SessionContext ob)
        {
            if (ChartLevelState == null || !ChartLevelState.SignalRaised || !(t.StatusNote == StringResources.amh())) return null;
            return StringResources.BCt();
        }
        private static bool IsTradeOfKind(TradePosition x) { return x.StatusNote == StringResources.amh(); }
        private static bool IsEnterCommand(TradeCommand x) { return x.Kind == MpCmdKind.Enter; }
        private void SetUpdateMessage(string m) { updMsg=m; try{ base.Print("[VelneFen] "+m);}catch{} }   // siempre al Output
        private void OnChartToggleClicked(object o) { ChartToggle(); }
        private void OnClientCloseClicked(object o) { ClientClose(); }
        private void OnClientConfirmClicked(object o) { ClientConfirm(); }
        private void OnPanelRefreshClicked(object o) { UpdatePanel(last, IsSimAccount()); }
        /// <summary>
        /// Publishes the command-center state with force, then re-applies visibility, in that
        /// order.
        /// </summary>
        private void OnSuiteSyncClicked(object o) { SuiteCcPublish(true); SuiteVisApply(true); }
        private void OnSuiteDrainClicked(object o) { SuiteCcDrain(); SuiteLicWake(); }
        private void OnSuiteVisOff(object o) { SuiteVisApply(false); }
        /// <summary>
        /// A null input is replaced by a resource string before the substitution, so the result is
        /// never null.
        /// </summary>
        private static string SanitizeText(string z) { return (z ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()); }
        /// <summary>
        /// Needs at least five entries with r[4] non-null. The r[2]/r[1] section is added only when
        /// r[3] equals the BcI resource. r[4] is appended between two resource strings only when it
        /// has text.
        /// </summary>
        private static string FormatStatusLine(string[] r)
        {
            return r[0] + StringResources.azk() + r[1] + (r[3] == StringResources.BcI() ? StringResources.Bci() + r[2] + StringResources.bV() + r[1] + StringResources.aps() : StringResources.B()) + (r[4].Length > 0 ? StringResources.aM() + r[4] + StringResources.aN() : StringResources.B());
        }
        private double[] ReadBrainValues() { return ChartValueReader.ReadLevels(brain); }
        private void DrawLr1Levels(TradeLog f, DateTime te)
        {
            PullbackVisualizer.AddPullbackVisuals(f, te, Lr1Engine2, VisLR1, Lr1VisMaxNiveles, VisualLayer);
        }
        private SignalRecord GetContextResult(DateTime t, int d)
        {
            return ctx.BuildRecord(t, d, StringResources.asu(), string.Empty, GetInstrumentName(), CtxModo, DateTime.UtcNow);
        }
        /// <summary>
        /// If evaluation throws, the error goes to C23Fail and the signal is passed as true instead
        /// of blocked.
        /// </summary>
        private bool PassesContextGate(TradeSetup sg) { try { return ctxGate.EvaluateSignal(sg); } catch (Exception e) { C23Fail(StringResources.azN(), e); return true; } }
        /// <summary>
        /// Returns REGISTRO for every id.
        /// </summary>
        private static ScCtxCapa CapaOf(string id) { return ScCtxCapa.REGISTRO; }
        /// <summary>
        /// Exceptions from UsTrade are reported through UsFail and are not thrown back to the
        /// caller.
        /// </summary>
        private void SafeUsTrade(TradePosition t, TradeCommand c) { try { UsTrade(t, c); } catch (Exception e) { UsFail(StringResources.BcJ(), e); } }

        /// <summary>
        /// Per-position record for an open position. It defaults to Bip 1 and a point value of 20.
        /// </summary>
        private sealed class Live
        {
            public int Dir;
            public int Qty;
            public int Left;
            public double Entry;
            public double Pnl;
            public string Group;
            public bool Manual;
            public double Commission;
            public bool CommissionKnown;
            public DateTime EntryTime;
            public int Bip = 1;
            public double Pv = 20d;
            public string Exit = StringResources.B();
        }

        private sealed class Row
        {
            public string L;
            public string V;
            public int C;
        }

        /// <summary>
        /// One finished trade, kept for the closed list and the chart markers, and stored as one
        /// text line.
        /// </summary>
        private sealed class Closed
        {
            private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
            public DateTime InLocal;
            public DateTime OutLocal;
            public int Dir;
            public int Qty;
            public int Tranches;
            public double Entry;
            public double ExitPx;
            public double InitStop;
            public double Pnl;
            public double Points;
            public string Setup = StringResources.B();
            public string EventId = StringResources.B();
            public string Exit = StringResources.B();
            public string Be = StringResources.It();
            public string Lock = StringResources.It();
            public string Trail = StringResources.It();

            /// <summary>
            /// Writes the 16 fields in the fixed order Parse reads them. Times are written as raw
            /// ticks and numbers with invariant culture, so the text does not depend on the
            /// machine's locale.
            /// </summary>
            public string ToLine()
            {
                string fmt = StringResources.Ll();
                return string.Join(StringResources.uK(), new string[]
                {
                    InLocal.Ticks.ToString(IC), OutLocal.Ticks.ToString(IC),
                    Clean(Setup), Clean(EventId), Clean(Exit), Clean(Be), Clean(Lock), Clean(Trail),
                    Dir.ToString(IC), Qty.ToString(IC), Tranches.ToString(IC),
                    Entry.ToString(fmt, IC), ExitPx.ToString(fmt, IC), InitStop.ToString(fmt, IC), Pnl.ToString(fmt, IC), Points.ToString(fmt, IC)
                });
            }

            /// <summary>
            /// Replaces the join separator and two other resource strings inside text fields, so a
            /// field's text cannot add extra fields to the line.
            /// </summary>
            private static string Clean(string x)
            {
                return (x ?? StringResources.B()).Replace(StringResources.uK(), StringResources.Bs()).Replace(StringResources.uj(), StringResources.Bs()).Replace(StringResources.BL(), StringResources.Bs());
            }

            /// <summary>
            /// The inverse of ToLine for tab-split lines. Parsing runs without a catch, so a
            /// malformed number or tick count throws to the caller.
            /// </summary>
            public static Closed Parse(string l)
            {
                string[] p = l.Split('\t');
                // Lines with fewer than 16 fields return null. Extra fields after the 16th are
                // ignored.
                if (p.Length < 16) return null;
                return new Closed
                {
                    InLocal = new DateTime(long.Parse(p[0], IC)),
                    OutLocal = new DateTime(long.Parse(p[1], IC)),
                    Setup = p[2],
                    EventId = p[3],
                    Exit = p[4],
                    Be = p[5],
                    Lock = p[6],
                    Trail = p[7],
                    Dir = int.Parse(p[8], IC),
                    Qty = int.Parse(p[9], IC),
                    Tranches = int.Parse(p[10], IC),
                    Entry = double.Parse(p[11], IC),
                    ExitPx = double.Parse(p[12], IC),
                    InitStop = double.Parse(p[13], IC),
                    Pnl = double.Parse(p[14], IC),
                    Points = double.Parse(p[15], IC)
                };
            }
        }
    }
}

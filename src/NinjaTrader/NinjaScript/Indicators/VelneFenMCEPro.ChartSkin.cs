/*
 * Partial class members that draw a session and signal overlay on a NinjaTrader chart and set up
 * the indicator's fields. SkinDefaults seeds the session colours, hours and sizes. SkinStart
 * builds a SessionAnalyzer from those hours and attaches to the chart window on the chart's
 * dispatcher. SkinOnBar and SkinDelta then feed bar and sample data into that analyzer, and
 * SkinRender combines SkinStyleNow and SkinStatus with the analyzer's frame to drive a
 * SignalOverlayRenderer. SkinStop reverses SkinStart, and most steps catch and drop their own
 * exceptions so one failing step does not stop the others.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    using global::Licensing;
    using SignalRecord = global::Trading2.SignalRecord;
    using SignalReport = global::Trading3.SignalReport;
    using TradeRecord = global::Trading3.TradeRecord;
    using global::Trading3;
    using global::Licensing2;
    using global::App.Protection;
    using global::Overlays;
    using global::Indicators;
    using global::Resources;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.Data;
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Threading;
    using global::Trading2;
    using global::Analytics;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using SharpDX;
    using SharpDX.DirectWrite;
    using SharpDX.Direct2D1;
    using VelneFenLib;
    using VelneFenLib.MCEPro;

    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Text scale in percent. The Range attribute limits property-grid input to 70–160, and
        /// SkinStyleNow clamps to the same range before dividing by 100, so 100 becomes a
        /// multiplier of 1.0.
        /// </summary>
        [Display(Name = "Tama\u00F1o del texto (%)", Order = 9,
                 GroupName = "45. Capa visual (gr\u00E1fico limpio)"), Range(70, 160)]
        public int CapaTextoPct { get; set; }

        /// <summary>
        /// Seeds the visual-layer properties: RGB session colours, a fill opacity of 8 percent,
        /// session hour strings from resources, a level line thickness of 1.3 and a text size of
        /// 100 percent.
        /// </summary>
        private void SkinDefaults()
        {
            CapaColorAsia = ChartHelpers.CreateSolidBrush(158, 107, 242);
            CapaColorEuropa = ChartHelpers.CreateSolidBrush(64, 140, 255);
            CapaColorAmerica = ChartHelpers.CreateSolidBrush(51, 204, 107);
            // Stored as a percent. SkinStyleNow clamps it to 0–40 and divides by 100, so 8 becomes
            // 0.08.
            CapaOpacidadFondo = 8;
            CapaHorarioAsia = StringResources.asiaHours();
            CapaHorarioEuropa = StringResources.europeHours();
            CapaHorarioAmerica = StringResources.americaHours();
            CapaGrosorNiveles = 1.3;
            CapaTextoPct = 100;
        }

        private bool SkinAllow(string key)
        {
            return ChartRegistry.IsVisible(ScSuiteModule.MCEPro, key, ChartControl);
        }

        /// <summary>
        /// Returns true as soon as VisOn accepts the key. Otherwise it returns true only when
        /// ProtectionState.Dedup is set, the chart is not hidden for this control and the registry
        /// filters pass. Any exception from those checks counts as not visible.
        /// </summary>
        private bool SkinVis(string k)
        {
            if (VisOn(k)) return true;
            try
            {
                return ProtectionState.Dedup && !ProtectionState.IsHiddenFor(ChartControl) && ChartRegistry.RunFilters(this, ChartControl, k);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds and configures the analyzer before publishing it to skinSes. SkinOnBar, SkinDelta
        /// and SkinRender all treat a null skinSes as nothing to do, so they only pick it up once
        /// its session windows are set.
        /// </summary>
        private void SkinStart()
        {
            try
            {
                ProtectionState.LoadSettings();
                SessionAnalyzer s = new SessionAnalyzer
                {
                    TickSize = TickSize > 0 ? TickSize : 0.25
                };
                // Session windows are indexed 0, 1 and 2 for the Asia, Europe and America hour
                // strings.
                s.SetSessionWindow(0, CapaHorarioAsia);
                s.SetSessionWindow(1, CapaHorarioEuropa);
                s.SetSessionWindow(2, CapaHorarioAmerica);
                skinSes = s;
                ChartControl cc = ChartControl;
                if (cc != null)
                {
                    // The window lookup, group registration and button setup touch WPF objects, so
                    // they are queued asynchronously on the chart control's dispatcher, using the
                    // captured cc.
                    cc.Dispatcher.InvokeAsync(delegate
                    {
                        try
                        {
                            skinWin = Window.GetWindow(cc.Parent) as NinjaTrader.Gui.Chart.Chart;
                            ChartRegistry.SetGroup(cc, skinWin);
                            ChartButtons.AddButtons(skinWin);
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Tears down in reverse: it leaves the chart registry, disposes the overlay renderer and
        /// then removes the chart-window buttons. Each step has its own try block, so an exception
        /// in one does not skip the rest.
        /// </summary>
        private void SkinStop()
        {
            try { ChartRegistry.RemoveOwner(this); } catch { }
            try
            {
                lock (b7DxLock)
                {
                    // The field is copied and cleared before Dispose. The next SkinRender then
                    // finds null and creates a new renderer instead of reusing the disposed one.
                    SignalOverlayRenderer z = skinPainter;
                    skinPainter = null;
                    if (z != null) z.Dispose();
                }
            }
            catch { }
            try
            {
                // The window reference is cleared at once, but button removal runs later on that
                // window's own dispatcher, because WPF elements are touched from their owning
                // thread.
                NinjaTrader.Gui.Chart.Chart w = skinWin;
                skinWin = null;
                if (w != null)
                {
                    w.Dispatcher.InvokeAsync(delegate
                    {
                        ChartButtons.RemoveButtons(w);
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Passes one sample (time, flag, value, close) to the analyzer if SkinStart has created
        /// it. Errors are ignored.
        /// </summary>
        private void SkinDelta(DateTime te, bool ok, double d, double cls)
        {
            try
            {
                SessionAnalyzer s = skinSes;
                if (s != null) s.StoreRsiSample(te, ok, d, cls);
            }
            catch { }
        }

        /// <summary>
        /// Feeds one closed bar of the primary series to the analyzer. idx is a bars-ago index into
        /// the primary series; a negative idx, or one larger than CurrentBars[0], means there is no
        /// such bar yet, so nothing is sent.
        /// </summary>
        private void SkinOnBar()
        {
            SessionAnalyzer s = skinSes;
            // Only BarsInProgress 0 drives the analyzer; updates from secondary series return
            // immediately.
            if (s == null || BarsInProgress != 0) return;
            try
            {
                int idx = ClosedBarOffset(0);
                if (idx < 0 || CurrentBars[0] < idx) return;
                // Bar length argument: for minute bars it is the period value with a floor of 1,
                // so a 5-minute chart passes 5; every other bar type passes 1.
                int h = BarsPeriod != null && BarsPeriod.BarsPeriodType == BarsPeriodType.Minute
                    ? Math.Max(1, BarsPeriod.Value) : 1;
                s.ProcessBar(ChartHelpers.ToExchangeTime(Times[0][idx]), Opens[0][idx], Highs[0][idx], Lows[0][idx], Closes[0][idx], Volumes[0][idx], h);
            }
            catch { }
        }

        /// <summary>
        /// Reuses the single skinStyle instance. Each colour goes through BrushToFloats with its
        /// own fallback triple, and the clamps give opacity 0–0.40, line scale 1–4 and text scale
        /// 0.70–1.60. For example, CapaGrosorNiveles 0.5 becomes 1.0 and CapaTextoPct 200 becomes
        /// 1.6.
        /// </summary>
        private OverlaySettings SkinStyleNow()
        {
            OverlaySettings s = skinStyle;
            // Colors and sizes are copied once; visibility flags are refreshed on every call.
            if (!skinColors)
            {
                skinColors = true;
                s.PurpleColor = ChartHelpers.BrushToFloats(CapaColorAsia, 0.62f, 0.42f, 0.95f);
                s.BlueColor = ChartHelpers.BrushToFloats(CapaColorEuropa, 0.25f, 0.55f, 1f);
                s.GreenColor = ChartHelpers.BrushToFloats(CapaColorAmerica, 0.2f, 0.8f, 0.42f);
                // Dividing by 100f keeps the fraction; 8 gives 0.08, and 55 is clamped to 40 and
                // gives 0.40.
                s.FillOpacity = Math.Max(0, Math.Min(40, CapaOpacidadFondo)) / 100f;
                s.SecondaryLineScale = (float)Math.Max(1.0, Math.Min(4.0, CapaGrosorNiveles));
                s.ScaleMultiplier = Math.Max(70, Math.Min(160, CapaTextoPct)) / 100f;
            }
            // Each display flag comes from SkinVis on a resource key, so a visibility change is
            // seen on the next render.
            s.ShowFills = SkinVis(StringResources.sessionAsiaBox());
            s.ShowLabels = SkinVis(StringResources.sessionEuroBox());
            s.ShowSignalLines = SkinVis(StringResources.sessionUsBox());
            s.IncludeHidden = SkinVis(StringResources.pdhh());
            s.ShowValueLabels = SkinVis(StringResources.pdhm());
            s.ShowSubtitle = SkinVis(StringResources.pdlh());
            s.ShowHeader = SkinVis(StringResources.pdlm());
            s.ShowUnconfirmed = SkinVis(StringResources.pmhh());
            s.ShowMarkers = SkinVis(StringResources.pmlh());
            return s;
        }

        /// <summary>
        /// Chooses the header status in priority order. First comes a registry signal for this
        /// chart with a nonzero count, then waiting when there is no report or Activar is off, then
        /// a rule marker with nonzero EntryMode. Next is long or short for a nonzero ExecDepth in
        /// one of the listed execution states, and otherwise waiting with the report caption.
        /// </summary>
        private SignalInfo SkinStatus()
        {
            SignalInfo og = ChartRegistry.GetChart(ChartControl);
            if (og != null && og.State == ScSkinState.Senal && og.Count != 0)
            {
                return SignalInfo.Create(ScSkinState.Senal, og.Count, StringResources.societyBadgeSignal() + og.Message);
            }
            SignalReport v = view;
            if (v == null || !Activar) return SignalInfo.Create(ScSkinState.Esperar, 0, StringResources.replayWaiting());
            Rule ex = v.Marker;
            if (ex != null && ex.EntryMode != 0)
            {
                return SignalInfo.Create(ScSkinState.Senal, ex.EntryMode,
                    (ex.Pattern ?? StringResources.blank()) + (!string.IsNullOrEmpty(ex.Details) ? StringResources.mxnrSep() + ex.Details : StringResources.blank()));
            }
            MpExec s = v.ExecState;
            int dir = v.ExecDepth;
            // A nonzero direction alone is not enough. ExecDepth 1 with a state outside this list
            // falls through to the final waiting result.
            bool entry = dir != 0 && (s == MpExec.PrepararLong || s == MpExec.PrepararShort ||
                                       s == MpExec.LongConfirmado || s == MpExec.ShortConfirmado ||
                                       s == MpExec.EsperarReaccion || s == MpExec.EsperarConfirmacion ||
                                       s == MpExec.RupturaEnFormacion || s == MpExec.RupturaConfirmada || s == MpExec.EsperarRetesteo);
            string reason = v.RawTitle ?? StringResources.blank();
            // When the title starts with the resource prefix, its first seven characters are
            // replaced by another resource string.
            if (reason.StartsWith(StringResources.mpLocaleMxlu(), StringComparison.Ordinal)) reason = StringResources.goReady() + reason.Substring(7);
            if (entry)
            {
                ScSkinState state = dir > 0 ? ScSkinState.Long : ScSkinState.Short;
                int sig = dir;
                // The signal value is ExecDepth itself, sign included, and an empty reason falls
                // back to the caption.
                return SignalInfo.Create(state, sig, (reason.Length > 0 ? reason : (v.Caption ?? StringResources.blank())));
            }
            return SignalInfo.Create(ScSkinState.Esperar, 0, v.Caption ?? StringResources.blank());
        }

        /// <summary>
        /// Per-frame overlay draw. It registers with the chart registry on the first call only and
        /// returns when CanDisplay refuses. When the chart is hidden, the analyzer is missing or
        /// lastLicensed is false, it reports level 0 with lines off and draws nothing. Otherwise it
        /// draws the analyzer frame and reports the renderer's returned ceiling and the
        /// signal-lines flag to the registry.
        /// </summary>
        private void SkinRender(NinjaTrader.Gui.Chart.ChartControl cc, ChartScale cs)
        {
            try
            {
                if (cc == null || RenderTarget == null || ChartPanel == null) return;
                if (!skinJoined)
                {
                    skinJoined = true;
                    ChartRegistry.Register(this, cc, ScSuiteModule.MCEPro);
                }
                if (!ChartRegistry.CanDisplay(this, cc, ScSuiteModule.MCEPro)) return;
                SessionAnalyzer s = skinSes;
                if (ProtectionState.IsHiddenFor(cc) || s == null || !lastLicensed)
                {
                    ChartRegistry.SetLevel(cc, 0f, false);
                    return;
                }
                OverlaySettings st = SkinStyleNow();
                if (skinPainter == null) skinPainter = new SignalOverlayRenderer();
                // The header height defaults to 20. When the suite panel mode has its default
                // value, it is 6 + (34 with a non-empty second strip line, else 19) × max(0.9,
                // uiScale) + 4. For example, one line at scale 1 gives 6 + 19 + 4 = 29.
                float hdr = 20f;
                string[] st3p = null;
                try
                {
                    if (suitePanelMode == default(VelneFenLib.ScPanelMode))
                    {
                        st3p = StripTexts();
                        hdr = 6f + ((st3p != null && st3p.Length > 1 && st3p[1].Length > 0) ? 34f : 19f)
                            * Math.Max(0.9f, uiScale) + 4f;
                    }
                }
                catch { }
                // The status is computed only when the header is shown; otherwise null is passed.
                float ceil = skinPainter.Render(RenderTarget, cc, cs, ChartPanel, ChartBars, s.Frame, st.ShowHeader ? SkinStatus() : null, st, 1f, hdr);
                ChartRegistry.SetLevel(cc, ceil, st.ShowSignalLines);
            }
            catch { }
        }

        // Nearest visible zone above and below the last price; a zone that holds
        // the price counts as the one above.
        private void B7DrawNearest(NinjaTrader.Gui.Chart.ChartControl cc, ChartScale cs, float s, float x0, float xr, float yTop, float yBot)
        {
            // Nothing is drawn until a last price exists (lastPx starts as NaN) and fvgBook is
            // set.
            double px = lastPx;
            if (double.IsNaN(px) || fvgBook == null) return;
            object up = null;
            object dn = null;
            double dUp = double.MaxValue;
            double dDn = double.MaxValue;
            // Keeps the closest candidate on each side of the price. A range containing the price
            // takes the upper slot at distance 0, and later containing ranges do not replace it. A
            // range above is measured from its bottom and a range below from its top. For example,
            // price 100 with 102–104 and 95–98 picks both at distance 2.
            Action<object, double, double> consider = (o, hi, lo) =>
            {
                if (lo <= px && hi >= px)
                {
                    if (dUp > 0d)
                    {
                        dUp = 0d;
                        up = o;
                    }
                    return;
                }
                if (lo > px)
                {
                    double dist = lo - px;
                    if (dist < dUp)
                    {
                        dUp = dist;
                        up = o;
                    }
                }
                else
                {
                    double dist = px - hi;
                    if (dist < dDn)
                    {
                        dDn = dist;
                        dn = o;
                    }
                }
            };
            if (ZonasVisibles && VisOn(StringResources.zonesKey()))
            {
                // The minimum grade maps to a character; any value other than A or B is treated as
                // C.
                char grade = ZonasNotaMinima == MpZonaNota.A ? 'A' : ZonasNotaMinima == MpZonaNota.B ? 'B' : 'C';
                foreach (OrderBlock zone in fvgBook.SelectZones(grade, Math.Max(1, ZonasMax)))
                {
                    // A zone is a candidate when its Sequence is at least ChartMinutes() or at
                    // least 15, and it is not mitigated.
                    if (zone.Sequence >= ChartMinutes() || zone.Sequence >= 15)
                    {
                        if (zone.State != MpZoneState.Mitigada)
                        {
                            consider(zone, zone.Top, zone.Bottom);
                        }
                    }
                }
            }
            if (FvgVisible && VisOn(StringResources.fvgKey()))
            {
                // Gaps are gathered from whichever of the 1, 5 and 15 timeframes TfOn enables, and
                // only gaps still extending are considered.
                foreach (int tf in new int[] { 1, 5, 15 })
                {
                    if (!TfOn(tf)) continue;
                    foreach (FairValueGap gap in fvgBook.SelectGaps(tf, FvgSoloRelevantes, FvgRelevantesAtr, Math.Max(1, FvgMaxPorTf)))
                    {
                        if (gap.Extending)
                        {
                            consider(gap, gap.Top, gap.Bottom);
                        }
                    }
                }
            }
            // The lower candidate is drawn before the upper one, each with the drawing routine for
            // its runtime type.
            foreach (object o in new object[] { dn, up })
            {
                if (o == null) continue;
                OrderBlock zone = o as OrderBlock;
                if (zone != null)
                {
                    DrawZone(cc, cs, zone, s, x0, xr, yTop, yBot);
                }
                else
                {
                    FairValueGap gap = o as FairValueGap;
                    if (gap != null)
                    {
                        DrawFvg(cc, cs, gap, s, x0, xr, yTop, yBot);
                    }
                }
            }
        }

        /// <summary>
        /// Sets collections, locks and starting values. NaN prices mean no quote yet, -1 indexes
        /// mean no series mapped, DateTime.MinValue means an event has not happened, and blank
        /// strings come from the resource table.
        /// </summary>
        public VelneFenMCEPro()
        {
            seriesName = new string[4];
            bipToMarket = new int[] { -1, -1, -1, -1, -1, -1 };
            seriesMissing = new bool[4];
            nqLocalByEt = new Dictionary<DateTime, DateTime>();
            finishedMc = new List<SnapshotRecord>();
            flowBars = new Dictionary<DateTime, double[]>();
            flowLock = new object();
            provisional = StringResources.blank();
            previewSinceEt = DateTime.MinValue;
            oldConfTags = new List<string>();
            lgFinished = new List<ReportRow>();
            finished = new List<TradeRecord>();
            pointValue = 20d;
            drawCache = new Dictionary<string, Action>();
            drawIsText = new HashSet<string>();
            drawLock = new object();
            capaAnalisis = true;
            capaEtiquetas = true;
            prepSinceLocal = DateTime.MinValue;
            prepKindDrawn = -9;
            sigShown = StringResources.blank();
            trbLabel = StringResources.blank();
            stTags = new HashSet<string>();
            zoneTags = new HashSet<string>();
            lastAlertKey = StringResources.blank();
            lastAlertEt = DateTime.MinValue;
            hits = new List<HitArea>();
            hitsBuild = new List<HitArea>();
            mouseX = -1f;
            mouseY = -1f;
            hoverIdx = -1;
            updVersion = StringResources.blank();
            updMsg = StringResources.blank();
            uiScale = 1f;
            panelH = 600f;
            acctName = StringResources.blank();
            licReason = StringResources.blank();
            nextLicCheck = DateTime.MinValue;
            licInfo = new LicenseStatus();
            journalPath = StringResources.blank();
            auditDir = StringResources.blank();
            mainName = StringResources.mainSymbol();
            otherFull = StringResources.blank();
            bipOther = -1;
            primarySeriesBip = -1;
            lastPx = double.NaN;
            lastBid = double.NaN;
            lastAsk = double.NaN;
            cashValue = double.NaN;
            auditBuf = new List<string>();
            ioLock = new object();
            lastRepaint = DateTime.MinValue;
            // Each instance gets its own GUID, formatted with a resource format string.
            lockOwner = Guid.NewGuid().ToString(StringResources.guidFormat());
            sourceTypes = new List<Type>();
            layers = new FlagSet();
            layersFile = StringResources.blank();
            recentBars = new Queue<double[]>();
            pairNames = new string[] { StringResources.mainSymbol(), StringResources.pairSymbol() };
            panelLayout = new OverlayPlacement();
            panelLayoutFile = StringResources.blank();
            T_AccountLog = new List<string>();
            opLock = new object();
            r2Mirror = new List<double[]>();
            prefs = new PanelSettings();
            prefsFile = StringResources.blank();
            realConfirm = new ConfirmationChallenge();
            b7Lock = new object();
            b7ForceReal = new List<string>();
            b7ForceEval = new List<string>();
            b7AcctClass = MpAcctClass.Otra;
            b7Brushes = new Dictionary<uint, SharpDX.Direct2D1.SolidColorBrush>();
            b7Formats = new Dictionary<int, TextFormat>();
            b7Strokes = new Dictionary<int, StrokeStyle>();
            b7Hits = new List<B7Hit>();
            b7Rects = new List<WeightedRect>();
            b7LastCard = new WeightedRect(0f, 0f, 0f, 0f);
            b7DxLock = new object();
            licSrc = StringResources.defaultLicSource();
            vaultMsg = StringResources.blank();
            T_FiguresAccount = StringResources.blank();
            licSeqSeen = -1L;
            ccLastIdleUtc = DateTime.MinValue;
            ccLastMsg = StringResources.blank();
            ccLastAcct = StringResources.blank();
            suiteVis = SymbolFilter.Empty;
            suiteVisSeen = -1L;
            m23DecTxt = StringResources.blank();
            m23GuardTxt = StringResources.blank();
            m23GuardUtc = DateTime.MinValue;
            contextError = StringResources.blank();
            m23Seen = new Dictionary<string, SignalRecord>();
            esBarIndex = -1;
            m2EsName = StringResources.blank();
            m2Err = StringResources.blank();
            m2MatrixErr = StringResources.blank();
            // Policy keys are compared case-insensitively and ordinally.
            m2Matrix = new Dictionary<string, EntryPolicy>(StringComparer.OrdinalIgnoreCase);
            m2Lock = new object();
            m2Depth = new List<DepthEvent>();
            m2Zones = new List<ZoneSignal>();
            m2PrepUtc = DateTime.MinValue;
            m2SendNote = StringResources.blank();
            m2SendUtc = DateTime.MinValue;
            skinStyle = new OverlaySettings();
        }

        /// <summary>
        /// Uses the culture-sensitive StartsWith(string) overload; a null argument throws.
        /// </summary>
        private static bool HasPrefix(string b0)
        {
            return b0.StartsWith(StringResources.prefixTag());
        }

        private static bool IsMarked(Threshold m0)
        {
            return m0.UseTrailing;
        }

        private void PrintLine(string m)
        {
            Print(StringResources.logPrefix() + m);
        }

        private string GetAccountName()
        {
            return acctName;
        }

        private void MarkAccountEvent()
        {
            acctEvent = true;
        }

        private void SetCashValue(double v)
        {
            cashValue = v;
        }

        private DateTime ToNewYorkTime(DateTime utc)
        {
            return TimeZoneHelper.ConvertToZone(utc, newYorkTimeZone);
        }

        private void MarkDirty()
        {
            dirty = true;
        }

        private void PrintNote(string m)
        {
            Print(StringResources.logPrefix() + m);
        }

        /// <summary>
        /// Holds model.SyncRoot for the whole call and dispatches pending adapter events both
        /// before and after running the action under the command-source reason.
        /// </summary>
        private void RunLocked(Action a)
        {
            lock (model.SyncRoot)
            {
                adapter.DispatchEvents();
                core.RunWithReason(StringResources.commandSource(), a);
                adapter.DispatchEvents();
            }
        }

        /// <summary>
        /// A null reason leaves the status unchanged. Otherwise the canonical form of the reason is
        /// stored as the controller status under the model lock.
        /// </summary>
        private void SetControlReason(ChangeRecord req, string why)
        {
            if (why == null) return;
            lock (model.SyncRoot)
            {
                Controller.StatusMessage = ValueFormatter.CanonicalName(why);
            }
        }

        private void SendPrimaryCommand()
        {
            Command(StringResources.primaryCommand());
        }

        private void SendSecondaryCommand()
        {
            Command(StringResources.secondaryCommand());
        }

        private bool GetControlFlag()
        {
            lock (model.SyncRoot)
            {
                return Controller.EntryArmed;
            }
        }

        /// <summary>
        /// The price is formatted with the invariant culture, so the decimal separator is a dot
        /// whatever the machine locale.
        /// </summary>
        private void SendPriceCommand(double px)
        {
            Command(StringResources.priceCommandPrefix() + px.ToString(StringResources.priceFormat(), CultureInfo.InvariantCulture), StringResources.commandSource());
        }

        private void SendTertiaryCommand()
        {
            Command(StringResources.tertiaryCommand(), StringResources.commandSource());
        }

        private void SendQuaternaryCommand()
        {
            Command(StringResources.quaternaryCommand(), StringResources.commandSource());
        }

        private void OnSuiteVisChanged(object o)
        {
            SuiteVisApply(false);
        }

        private void DrainSuiteCc()
        {
            SuiteCcDrain();
        }

        /// <summary>
        /// 9 is checked before the sign tests and returns blank, so it is not reported as up.
        /// Positive, negative and zero map to the up, down and flat strings.
        /// </summary>
        private static string DescribeSign(int x)
        {
            return x == 9 ? StringResources.blank()
                : x > 0 ? StringResources.signUp()
                : x < 0 ? StringResources.signDown()
                : StringResources.signFlat();
        }

        /// <summary>
        /// RGBA components in the 0–1 range, all fully opaque.
        /// </summary>
        private static readonly float[] CWhite = new float[] { 0.95f, 0.96f, 0.97f, 1f };
        private static readonly float[] CMuted = new float[] { 0.62f, 0.65f, 0.7f, 1f };
        private static readonly float[] CGreen = new float[] { 0.16f, 0.78f, 0.44f, 1f };
        private static readonly float[] CRed = new float[] { 0.93f, 0.3f, 0.3f, 1f };
        private static readonly float[] CYellow = new float[] { 0.97f, 0.77f, 0.2f, 1f };
        private static readonly float[] CBlue = new float[] { 0.25f, 0.6f, 0.98f, 1f };
        private static readonly float[] CGray = new float[] { 0.45f, 0.47f, 0.52f, 1f };
        private static readonly float[] COrange = new float[] { 0.98f, 0.55f, 0.18f, 1f };
        private static readonly float[] CGold = new float[] { 1f, 0.8f, 0.2f, 1f };

        /// <summary>
        /// Eleven row strings read from resources once, when the type is initialised.
        /// </summary>
        private static readonly string[] CtxSetupRows = new string[]
        {
            StringResources.ctxSetupRow1(),
            StringResources.ctxSetupRow2(),
            StringResources.ctxSetupRow3(),
            StringResources.ctxSetupRow4(),
            StringResources.ctxSetupRow5(),
            StringResources.ctxSetupRow6(),
            StringResources.ctxSetupRow7(),
            StringResources.ctxSetupRow8(),
            StringResources.ctxSetupRow9(),
            StringResources.ctxSetupRow10(),
            StringResources.ctxSetupRow11()
        };

        private sealed class HitArea
        {
            public SharpDX.RectangleF Bounds;
            public string Text;
        }

        private sealed class B7Hit
        {
            public SharpDX.RectangleF Bounds;
            public string Cmd;
        }

        private sealed class B7Row
        {
            public float[] LeftColors;
            public float[] RightColors;
            public bool Bold;
            public bool Head;
            public string LeftText = StringResources.blank();
            public string RightText = StringResources.blank();
        }

        /// <summary>
        /// Layout state for a two-column panel: labels start at OriginX + pad, and values start
        /// LabelWidth further right.
        /// </summary>
        private sealed class PanelContext
        {
            public float pad;
            public float InnerWidth;
            public float LabelWidth;
            public TextFormat LabelFormat;
            public TextFormat fRow;
            public float CursorY;
            public VelneFenMCEPro Owner;
            public float Scale;
            public float OriginX;
            public SharpDX.Direct2D1.SolidColorBrush muted;

            /// <summary>
            /// Draws one label and value row at CursorY and advances the cursor. The height is the
            /// wrapped value height in the remaining width, with a floor of 16 × Scale, and a hit
            /// area is added only when drawPass is set. For example, at Scale 1 a value 14 high
            /// gives h = 16 and moves the cursor by 20.
            /// </summary>
            public float AddRow(string lbl, string val, SharpDX.Direct2D1.SolidColorBrush col, string tip)
            {
                float h = Math.Max(16f * Scale, Owner.TxtH(val, fRow, InnerWidth - LabelWidth));
                Owner.Txt(lbl, OriginX + pad, CursorY + 1f * Scale, LabelWidth, 16f * Scale, LabelFormat, muted);
                Owner.Txt(val, OriginX + pad + LabelWidth, CursorY, InnerWidth - LabelWidth, h + 2f, fRow, col);
                if (Owner.drawPass)
                {
                    Owner.Hit(OriginX + pad, CursorY, InnerWidth, h, tip);
                }
                CursorY += h + 4f * Scale;
                return h;
            }
        }

        private sealed class AuditWriter
        {
            public string AccountName;
            public VelneFenMCEPro Owner;

            /// <summary>
            /// Adds to the owner's auditBuf under ioLock, the same lock the owner holds for its I/O
            /// buffer, so concurrent writers append one at a time.
            /// </summary>
            public void WriteRow(Dictionary<string, string> row)
            {
                lock (Owner.ioLock)
                {
                    Owner.auditBuf.Add(StateKeys.BuildKey(AccountName, row));
                }
            }
        }
    }
}

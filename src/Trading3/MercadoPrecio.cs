/*
 * Tracks whether a bar series is moving sideways inside a price range and follows that range
 * through pressure, compression, a possible breakout, a confirmed breakout, a pullback phase or a
 * failed breakout. RangeDetector keeps its own bar history and one live RangeSnapshot. The Update
 * overload taking a BarAnalysis adds the bar to history and runs the full state machine. The
 * overload taking only an ATR value adds nothing to history; it can only move an in-range state to
 * a possible breakout, setting a flag that the next full Update reads. Each call ends in
 * BuildSnapshot, which fills display text and bias for the state and hands back a detached copy;
 * the remaining classes are data holders for settings, projections, position state and order
 * execution details.
 */
using System;
using System.Collections.Generic;
using VelneFenLib;
using Licensing;
using Resources;

namespace Trading3
{
    /// <summary>
    /// Holds the current range state plus the bounds, touch counts and text built for it;
    /// RangeDetector mutates one instance and returns copies of it.
    /// </summary>
    public sealed class RangeSnapshot
    {
        public VelneFenLib.MpRangeState State;
        /// <summary>
        /// True for the five states in which price is still treated as inside the range, including
        /// a possible or failed breakout; NoRango and the two broken states are excluded.
        /// </summary>
        public bool InRange { get { return State == VelneFenLib.MpRangeState.Rango || State == VelneFenLib.MpRangeState.Compresion || State == VelneFenLib.MpRangeState.Presion || State == VelneFenLib.MpRangeState.PosibleRuptura || State == VelneFenLib.MpRangeState.RupturaFallida; } }
        public bool Broken { get { return State == VelneFenLib.MpRangeState.RupturaConfirmada || State == VelneFenLib.MpRangeState.PrepararRetroceso; } }
        /// <summary>
        /// NaN while High and Low keep their NaN defaults, which they do until a range is first
        /// detected.
        /// </summary>
        public double Width { get { return High - this.Low; } }
        public double High = double.NaN;
        public double Low = double.NaN;
        public bool IsNarrow;
        public int UpperTouches;
        public int LowerTouches;
        public int Direction;
        public string Headline = StringResources.B();
        public string Detail = StringResources.B();
        public string Reason = StringResources.B();
        public int Bias = 0;
        public System.DateTime RangeStart;
    }

    /// <summary>
    /// Thresholds are public fields; those ending in Atr are multiplied by the current ATR value,
    /// while TouchTolerance is multiplied by the range width.
    /// </summary>
    public sealed class RangeDetector
    {
        public int LookbackBars = 20;
        public double MaxVolatilityRatio = 0.3;
        public double MaxDriftRatio = 0.06;
        public double MaxWidthAtr = 5.0;
        public double NarrowWidthAtr = 2.0;
        public double TouchTolerance = 0.2;
        public double BreakoutMargin = 0.1;
        public int MinTouches = 2;
        public int MaxStateBars = 80;
        public int MaxBrokenBars = 20;
        /// <summary>
        /// Capped in Update: once it passes 300 entries the oldest 100 are dropped, leaving 201.
        /// </summary>
        private readonly List<SlopeWindow> history = new List<SlopeWindow>();
        /// <summary>
        /// Live, mutable state shared by both Update overloads and BuildSnapshot; callers receive
        /// copies from BuildSnapshot.
        /// </summary>
        public RangeSnapshot current = new RangeSnapshot();
        /// <summary>
        /// Counts full Update calls since a range was detected and is reset only when a new Rango
        /// begins, so MaxStateBars limits the whole range episode rather than one sub-state.
        /// </summary>
        private int barsInState;
        private int breakoutBar;
        private int barsSinceBreak;
        /// <summary>
        /// Set by the ATR-only Update when it raises PosibleRuptura and cleared by the next full
        /// Update that breaks in the same direction, so that bar is not itself taken as the
        /// confirming bar.
        /// </summary>
        private bool previewBreak;
        /// <summary>
        /// Counts separate visits to a band around a level rather than bars, so a run of
        /// consecutive touching bars counts once. Upper touches need Secondary at least level minus
        /// tolerance; lower touches need Tertiary at most level plus tolerance. Example: touching
        /// pattern yes, yes, no, yes gives 2.
        /// </summary>
        private static int CountTouches(List<SlopeWindow> bars, int start, bool upper, double level, double tolerance)
        {
            int count = 0;
            bool wasTouching = false;
            for (int i = start; i < bars.Count; i++) {
                bool touching = upper ? bars[i].Secondary >= level - tolerance : bars[i].Tertiary <= level + tolerance;
                if (touching && !wasTouching)
                    count++;
                wasTouching = touching;
            }
            return count;
        }
        /// <summary>
        /// With a NaN or non-positive ATR, or fewer than LookbackBars + 1 bars in history, it only
        /// rebuilds the snapshot and leaves the state as it is.
        /// </summary>
        public RangeSnapshot Update(SlopeWindow bar, BarAnalysis analysis)
        {
            history.Add(bar);
            if (history.Count > 300)
                history.RemoveRange(0, 100);
            RangeSnapshot snap = current;
            // Reset on every call so Reason only carries text for a transition made on this bar.
            snap.Reason = StringResources.B();
            double atr = analysis.AtrValue;
            if (double.IsNaN(atr) || atr <= 0.0 || history.Count < LookbackBars + 1)
                return BuildSnapshot();

            // Example: BreakoutMargin 0.1 and ATR 2 give a margin of 0.2 beyond High or Low.
            double margin = this.BreakoutMargin * atr;
            // Detection only runs from NoRango, over the last LookbackBars bars.
            if (snap.State == VelneFenLib.MpRangeState.NoRango) {
                int start = history.Count - LookbackBars;
                double high = double.MinValue; double low = double.MaxValue;
                for (int i = start; i < history.Count; i++) {
                    high = Math.Max(high, history[i].Secondary);
                    low = Math.Min(low, history[i].Tertiary);
                }
                double width = high - low;
                double tolerance = TouchTolerance * width;
                int upperTouches = CountTouches(history, start, true, high, tolerance);
                int lowerTouches = CountTouches(history, start, false, low, tolerance);
                // All five tests must pass. Example with ATR 2: width 8 is within 5 × 2 = 10, so
                // it qualifies if the other tests pass. It is not narrow, since 8 exceeds 2 × 2 =
                // 4.
                if (analysis.Efficiency < MaxVolatilityRatio && Math.Abs(analysis.Slope) < this.MaxDriftRatio && width <= this.MaxWidthAtr * atr && upperTouches >= MinTouches && lowerTouches >= MinTouches) {
                    snap.State = VelneFenLib.MpRangeState.Rango; snap.High = high; snap.Low = low; snap.UpperTouches = upperTouches; snap.LowerTouches = lowerTouches;
                    snap.IsNarrow = width <= NarrowWidthAtr * atr;
                    snap.Direction = 0;
                    barsInState = 0;
                    // RangeStart comes from the first bar of the lookback window, not from the bar
                    // on which detection succeeded.
                    snap.RangeStart = history[start].StartStamp;
                    snap.Reason = StringResources.Fj();
                }
                return BuildSnapshot();
            }

            // Incremented before any transition, so a confirmed breakout stores this count in
            // breakoutBar.
            barsInState++;
            double rangeWidth = snap.Width;
            if (snap.InRange) {
                // +1 when Quaternary is above High plus margin, -1 when below Low minus margin, 0
                // otherwise.
                int breakDir = bar.Quaternary > snap.High + margin ? 1 : (bar.Quaternary < snap.Low - margin ? -1 : 0);
                if (breakDir != 0) {
                    // A second full-bar break in the same direction after a possible breakout
                    // confirms it. If that possible breakout came from the ATR-only Update, this
                    // bar only clears the flag and stays PosibleRuptura.
                    if (snap.State == VelneFenLib.MpRangeState.PosibleRuptura && snap.Direction == breakDir && !previewBreak) {
                        snap.State = VelneFenLib.MpRangeState.RupturaConfirmada;
                        breakoutBar = barsInState;
                        barsSinceBreak = 0;
                        snap.Reason = StringResources.FK();
                    } else if (snap.State == VelneFenLib.MpRangeState.PosibleRuptura && snap.Direction == breakDir && previewBreak) {
                        snap.State = VelneFenLib.MpRangeState.PosibleRuptura;
                        previewBreak = false;
                        snap.Reason = StringResources.Fk();
                    } else {
                        // Any other break, including one against the current direction, starts a
                        // new possible breakout in the new direction.
                        snap.State = VelneFenLib.MpRangeState.PosibleRuptura;
                        snap.Direction = breakDir;
                        previewBreak = false;
                        snap.Reason = StringResources.FL();
                    }
                    if (snap.State == VelneFenLib.MpRangeState.PosibleRuptura) {
                        // Confirms at once on a strong bar: it ends at least 0.6 ATR past the
                        // broken edge and Quaternary minus Primary has the break's sign. Example:
                        // ATR 2, High 110, Quaternary 111.5, Primary 110.5 gives 1.5 ≥ 1.2 with
                        // sign +1, so the upward break confirms.
                        if (Math.Abs(bar.Quaternary - (breakDir > 0 ? snap.High : snap.Low)) >= 0.6 * atr && bar.Quaternary != bar.Primary && Math.Sign(bar.Quaternary - bar.Primary) == breakDir) {
                            snap.State = VelneFenLib.MpRangeState.RupturaConfirmada;
                            breakoutBar = barsInState;
                            barsSinceBreak = 0;
                            snap.Reason = StringResources.FK();
                        }
                    }
                } else {
                    // Coming back inside after a possible breakout marks it failed. RupturaFallida
                    // still counts as in range, so later bars re-evaluate from here.
                    if (snap.State == VelneFenLib.MpRangeState.PosibleRuptura) {
                        snap.State = VelneFenLib.MpRangeState.RupturaFallida;
                        snap.Reason = StringResources.Fl();
                    } else {
                        // The last five bars, or fewer if history is shorter, give the span used
                        // for the compression test.
                        int recentStart = Math.Max(0, history.Count - 5);
                        double recentHigh = double.MinValue; double recentLow = double.MaxValue;
                        for (int i = recentStart; i < history.Count; i++) {
                            recentHigh = Math.Max(recentHigh, history[i].Secondary);
                            recentLow = Math.Min(recentLow, history[i].Tertiary);
                        }
                        int count = 0, upperCount = 0, lowerCount = 0;
                        for (int k = Math.Max(0, history.Count - 3); k < history.Count; k++) {
                            count++;
                            // Places Quaternary on a scale from 0 at Low to 1 at High; the 1e-9
                            // floor avoids dividing by zero for a zero-width range. Example: Low
                            // 100, width 10, Quaternary 107.5 gives 0.75, counted as upper.
                            double position = (history[k].Quaternary - snap.Low) / Math.Max(1e-9, rangeWidth);
                            if (position >= 0.7) upperCount++;
                            if (position <= 0.3) lowerCount++;
                        }
                        VelneFenLib.MpRangeState nextState = VelneFenLib.MpRangeState.Rango;
                        int nextDir = 0;
                        // Pressure needs all three latest bars in the top or bottom 30% of the
                        // range. Otherwise the range is compressed when the last five bars span at
                        // most 45% of its width (4.5 for width 10), and is plain Rango if neither
                        // holds.
                        if (upperCount == count && upperCount == 3) { nextState = VelneFenLib.MpRangeState.Presion; nextDir = 1; }
                        else if (lowerCount == count && lowerCount == 3) { nextState = VelneFenLib.MpRangeState.Presion; nextDir = -1; }
                        else if (recentHigh - recentLow <= 0.45 * rangeWidth) nextState = VelneFenLib.MpRangeState.Compresion;
                        // Reason is set only when state or direction changes, so a repeated
                        // sub-state keeps the Reason set at the start of the call.
                        if (nextState != snap.State || nextDir != snap.Direction)
                            snap.Reason = nextState == VelneFenLib.MpRangeState.Presion ? (nextDir > 0 ? StringResources.FN() : StringResources.Fm()) : nextState == VelneFenLib.MpRangeState.Compresion ? StringResources.FM() : StringResources.B();
                        snap.State = nextState; snap.Direction = nextDir;
                    }
                    // The window covers the bars since detection plus the lookback, capped at the
                    // history length, so after trimming it can start later than the range did.
                    // Touches are recounted each bar and can fall below MinTouches.
                    int touchStart = Math.Max(0, history.Count - Math.Min(barsInState + LookbackBars, history.Count));
                    snap.UpperTouches = CountTouches(history, touchStart, true, snap.High, this.TouchTolerance * rangeWidth);
                    snap.LowerTouches = CountTouches(history, touchStart, false, snap.Low, this.TouchTolerance * rangeWidth);
                    // Exceeding MaxStateBars drops the range even without a break; the next full
                    // Update then searches for a fresh one.
                    if (barsInState > MaxStateBars) { snap.State = VelneFenLib.MpRangeState.NoRango; snap.Reason = StringResources.Fn(); }
                }
            } else if (snap.Broken) {
                // barsSinceBreak was zeroed at confirmation, so it is at least 1 after this
                // increment.
                barsSinceBreak++;
                int dir = snap.Direction;
                double edge = dir > 0 ? snap.High : snap.Low;
                // Checked in order. A move back inside past the margin fails the breakout.
                // Otherwise, a move at least the larger of range width and 1.5 ATR past the edge
                // (10 for width 10, ATR 2), or more than MaxBrokenBars bars, ends the range.
                // Otherwise a confirmed breakout becomes PrepararRetroceso on the first later bar.
                if (dir > 0 ? bar.Quaternary < snap.High - margin : bar.Quaternary > snap.Low + margin) { snap.State = VelneFenLib.MpRangeState.RupturaFallida; snap.Reason = StringResources.Fl(); }
                else if (Math.Abs(bar.Quaternary - edge) >= Math.Max(rangeWidth, 1.5 * atr) || barsSinceBreak > MaxBrokenBars) { snap.State = VelneFenLib.MpRangeState.NoRango; snap.Reason = StringResources.FO(); }
                else if (snap.State == VelneFenLib.MpRangeState.RupturaConfirmada && barsSinceBreak >= 1) { snap.State = VelneFenLib.MpRangeState.PrepararRetroceso; snap.Reason = StringResources.Fo(); }
            }
            return BuildSnapshot();
        }
        /// <summary>
        /// Needs a positive, non-NaN ATR and leaves history and barsInState untouched. It only
        /// moves an in-range state other than PosibleRuptura into PosibleRuptura when Quaternary is
        /// past High or Low by the margin, and sets previewBreak for the next full Update.
        /// </summary>
        public RangeSnapshot Update(SlopeWindow bar, double atr)
        {
            RangeSnapshot snap = current;
            snap.Reason = StringResources.B();
            if (!snap.InRange || snap.State == VelneFenLib.MpRangeState.PosibleRuptura || double.IsNaN(atr) || atr <= 0.0)
                return BuildSnapshot();
            double margin = this.BreakoutMargin * atr;
            int breakDir = bar.Quaternary > snap.High + margin ? 1 : (bar.Quaternary < snap.Low - margin ? -1 : 0);
            if (breakDir != 0) {
                snap.State = VelneFenLib.MpRangeState.PosibleRuptura;
                snap.Direction = breakDir;
                previewBreak = true;
                snap.Reason = StringResources.FP();
            }
            return BuildSnapshot();
        }
        /// <summary>
        /// Fills Headline, Detail and Bias on the live state from State and Direction, then returns
        /// a field-by-field copy, so later updates do not alter snapshots already handed out.
        /// </summary>
        private RangeSnapshot BuildSnapshot()
        {
            RangeSnapshot state = current;
            switch (state.State) {
            case VelneFenLib.MpRangeState.NoRango: state.Headline = StringResources.B(); state.Detail = StringResources.B(); break;
            case VelneFenLib.MpRangeState.Rango:
                // Narrow ranges get Bias 1 before the touch test is considered; a wide range with
                // enough touches on both sides gets 2, otherwise 0.
                if (state.IsNarrow) { state.Headline = StringResources.Fp(); state.Bias = 1; }
                else if (state.UpperTouches >= MinTouches && state.LowerTouches >= MinTouches) { state.Headline = StringResources.FQ(); state.Bias = 2; }
                else { state.Headline = StringResources.DV(); state.Bias = 0; }
                state.Detail = StringResources.Fq(); break;
            case VelneFenLib.MpRangeState.Compresion: state.Headline = StringResources.FR(); state.Detail = StringResources.Fr(); state.Bias = 0; break;
            case VelneFenLib.MpRangeState.Presion: state.Headline = state.Direction > 0 ? StringResources.Fs() : StringResources.FS(); state.Detail = StringResources.FT(); state.Bias = 2; break;
            case VelneFenLib.MpRangeState.PosibleRuptura: state.Headline = StringResources.Ft() + (state.Direction > 0 ? StringResources.Fu() : StringResources.FU()) + StringResources.FV(); state.Detail = StringResources.Fv(); state.Bias = 2; break;
            // Both broken states carry a signed Bias: +3 for an upward and -3 for a downward
            // direction.
            case VelneFenLib.MpRangeState.RupturaConfirmada: state.Headline = StringResources.FW() + (state.Direction > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.Fw(); state.Detail = StringResources.Fo(); state.Bias = state.Direction > 0 ? 3 : -3; break;
            case VelneFenLib.MpRangeState.PrepararRetroceso: state.Headline = StringResources.FW() + (state.Direction > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.FX(); state.Detail = StringResources.Fx(); state.Bias = state.Direction > 0 ? 3 : -3; break;
            case VelneFenLib.MpRangeState.RupturaFallida: state.Headline = StringResources.FY(); state.Detail = StringResources.Fq(); state.Bias = 1; break;
            }
            // Width, InRange and Broken are computed from the copied fields, so the copy reports
            // the same values as the live state.
            RangeSnapshot copy = new RangeSnapshot
            {
                State = state.State,
                High = state.High,
                Low = state.Low,
                IsNarrow = state.IsNarrow,
                UpperTouches = state.UpperTouches,
                LowerTouches = state.LowerTouches,
                Direction = state.Direction,
                Headline = state.Headline,
                Detail = state.Detail,
                Reason = state.Reason,
                Bias = state.Bias,
                RangeStart = state.RangeStart
            };
            // Runs after the copy is taken. A failed breakout with a null or empty Reason is put
            // back to Rango on the live state only, so the returned snapshot still shows
            // RupturaFallida while the next update starts from Rango.
            if (state.State == VelneFenLib.MpRangeState.RupturaFallida && string.IsNullOrEmpty(state.Reason))
                state.State = VelneFenLib.MpRangeState.Rango;
            return copy;
        }
    }

    /// <summary>
    /// Holds settings as public fields; Threshold is the only member that derives a value.
    /// </summary>
    public sealed class DetectorSettings
    {
        public double RangeRatio = 0.25;
        public double MinRangeWidth = 20.0;
        public bool UseSessionFilter = true;
        public VelneFenLib.MpNivel RiskLevel = VelneFenLib.MpNivel.Alta;
        public VelneFenLib.MpNivel MinLevel = VelneFenLib.MpNivel.Alta;
        public bool ConfirmOnClose = true;
        public bool UseTrendFilter = true;
        public bool UseVolumeFilter = true;
        public bool UseSpreadFilter = true;
        public bool UseTimeFilter = true;
        public int MinBarsInRange = 2;
        public double UpperLimit = 70.0;
        public double LowerLimit = 30.0;
        public double MaxLimit = 80.0;
        public double MinLimit = 20.0;
        public double MinScore = 1.0;
        public int WarmupBars = 10;
        public int CooldownMinutes = 45;
        public bool AllowRetest = true;
        public int ConfirmBars = 2;
        public double StopMultiplier = 1.5;
        public double TargetMultiplier = 2.0;
        public double TrailMultiplier = 2.0;
        public double ExitMultiplier = 2.0;
        public bool AlertsEnabled;
        public int LotSize = 1;
        public int TimeoutBars = 60;
        public int ReentryBars = 5;
        public TimeSpan SessionStart = new TimeSpan(9, 30, 0);
        public bool IsActive;
        /// <summary>
        /// Alta gives 2, Media gives 3, and any other RiskLevel gives 4.
        /// </summary>
        public int Threshold { get { return RiskLevel == VelneFenLib.MpNivel.Alta ? 2 : (RiskLevel == VelneFenLib.MpNivel.Media ? 3 : 4); } }
    }

    public sealed class ProjectionData
    {
        public double OpenPrice = double.NaN;
        public double HighPrice = double.NaN;
        public double LowPrice = double.NaN;
        public double ClosePrice = double.NaN;
        public int Index;
        public double EntryPrice;
        public double StopPrice;
        public double TargetPrice;
        public double TrailPrice;
        public double RiskAmount;
        public string StatusText = StringResources.B();
        public string ActionText = StringResources.B();
        public string ReasonText = StringResources.B();
        public bool IsLocked;
        public string DetailText = StringResources.B();
        public VelneFenLib.MpProj Projection;
        public string WarningText = StringResources.B();
        public System.DateTime Timestamp;
        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields are duplicated, while reference
        /// fields are shared with the original.
        /// </summary>
        public ProjectionData Clone() { return (ProjectionData)MemberwiseClone(); }
    }

    public sealed class LabeledValue
    {
        public double Value;
        public string Label;
        public LabeledValue(double value, string label) { Value = value; Label = label; }
    }

    /// <summary>
    /// Holds mutable per-position state: bars, prices, signal lists and display text. Price fields
    /// start as NaN until assigned.
    /// </summary>
    public sealed class PocketState
    {
        public SignalState Execution;
        public SlopeWindow CurrentBar;
        public SlopeWindow PreviousBar;
        public System.DateTime EntryTime;
        public double StopLoss = double.NaN, TakeProfit = double.NaN, OpenPrice = double.NaN, PositionSize = 1.0;
        public ConfluenceResult Range;
        public MomentumReport Breakout;
        public string Note = StringResources.B();
        public RangeSnapshot Snapshot;
        public double MaxPrice = double.NaN, MinPrice = double.NaN;
        public ZoneSet Quote;
        public int ZoneCount;
        /// <summary>
        /// Both lists start as null; nothing in this class creates them.
        /// </summary>
        public System.Collections.Generic.List<ZoneTouch> Signals, PendingSignals;
        public int LastSignalBar = -9;
        public string EventText = StringResources.B(), BodyText = StringResources.B(), FooterText = StringResources.B();
        public double AverageVolume = double.NaN;
        public TrainInfo Flow;
        public bool IsOpen;
        public int BarsHeld;
        public bool HasStop;
        public int Attempts;
        public double Score;
        public bool IsLong;
        public MarketStructure Context;
        public bool IsFilled;
        public bool IsClosed, IsReversed, IsPaused;
        public string TitleText = StringResources.B(), HeaderText = StringResources.B(), TimeText = StringResources.B();
        public VelneFenLib.MpPocState PocState;
        public int Revision;
    }

    /// <summary>
    /// Holds order and execution details; Tags, Warnings, Errors and Flags are created with the
    /// object, and the string fields start from StringResources.B().
    /// </summary>
    public sealed class ExecutionInfo
    {
        public string Account = StringResources.B();
        public VelneFenLib.MpExec Mode;
        public string Broker = StringResources.B(), Exchange = StringResources.B(), Symbol = StringResources.B(), Currency = StringResources.B();
        public int OrderCount;
        public bool IsSent;
        public System.Collections.Generic.List<string> Tags = new System.Collections.Generic.List<string>();
        public int FillCount;
        public int RetryCount;
        public int MaxRetries;
        public int TicksSlipped;
        public int Priority;
        public int Quantity;
        public int Counter;
        public int ErrorCode;
        public string OrderId = StringResources.B(), ClientId = StringResources.B(), Venue = StringResources.B(), Route = StringResources.B(), Reference = StringResources.B(), ErrorText = StringResources.B();
        public ProjectionData Projection;
        public string StatusMessage = StringResources.B(), ReasonCode = StringResources.B(), LinkedId = StringResources.B(), LabelText = StringResources.B(), GroupName = StringResources.B(), SourceText = StringResources.B(), TargetText = StringResources.B();
        public int Sequence;
        public bool IsCancelled;
        public double LimitPrice;
        public bool IsMarket, IsFilledFully;
        public double Bid = double.NaN, Ask = double.NaN;
        public int LastBar = -9;
        public double Notional = double.NaN, Commission = double.NaN, NetPnl = double.NaN;
        public string ChannelName = StringResources.B(), UserNote = StringResources.B();
        public double AveragePrice;
        public bool IsRejected;
        /// <summary>
        /// Fixed at six entries when the object is created.
        /// </summary>
        public bool[] Flags = new bool[6];
        public int SelectedIndex = -1;
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public string Tooltip = StringResources.B();
        public System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
    }
}

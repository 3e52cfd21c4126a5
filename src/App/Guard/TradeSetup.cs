/*
 * Follows one price level through a bar-by-bar trade setup: a sweep beyond the level, a close back
 * across it, a displacement that breaks a prior swing, a gap zone between bars, a pullback into
 * one of three zones with a reaction bar, a confirming break, and a risk check that builds an
 * order. Sweep starts the machine and may run several stages on the sweep bar itself. OnBar then
 * advances it once per new bar index, and ApplyRiskResult settles the final outcome. Each stage
 * either moves State forward through SetState, which logs and counts the stage on the shared
 * SweepEngine, or calls Invalidate, which ends the setup. Direction makes every price comparison
 * symmetric through IsBeyond and DistanceBeyond, while thresholds come from Context.Config.
 */
namespace App.Guard
{
    public sealed class TradeSetup
    {
        /// <summary>
        /// The watched level, fixed at construction; its Price, Dir, Label, Symbol, Timeframe and
        /// Strategy feed the checks and messages.
        /// </summary>
        public readonly SetupInfo Level;
        public readonly SweepEngine Context;
        /// <summary>
        /// Copied from Level.Dir. When positive, the sweep is measured on bar lows and the setup
        /// needs closes above the level; otherwise highs and closes below. DistanceBeyond and the
        /// stop offset are multiplied by it, so its magnitude scales them as well.
        /// </summary>
        public int Direction;
        /// <summary>
        /// InProgress compares this by enum order, so the relative order of the stage values
        /// matters.
        /// </summary>
        public VelneFenLib.Auto.MpLr1State State;
        /// <summary>
        /// Set only in CheckRisk when the reward ratio falls short of RiskRewardMin but reaches
        /// RiskRewardTarget; Invalidate passes it to RecordBlockedEvent.
        /// </summary>
        public bool InRiskBand;
        /// <summary>
        /// Latched by the first bar after the reclaim whose body moves in Direction and fills at
        /// least MaxRetraceRatio of its range; it is never cleared here.
        /// </summary>
        public bool ExtensionReached;
        /// <summary>
        /// Latched once a close goes beyond RetestLevel; after that, FindPriorSwing is no longer
        /// consulted.
        /// </summary>
        public bool SecondaryLevelHit;
        /// <summary>
        /// Trend value handed to Sweep; together with structureTrend it chooses SetupTag.
        /// </summary>
        private int sweepTrend;
        /// <summary>
        /// Counts bars that miss all three zones while waiting for the first pullback.
        /// FindFairValueGap resets it, and it is compared with MaxHoldMinutes as a bar count.
        /// </summary>
        public int BarsAwayFromZone;
        /// <summary>
        /// Counts bars spent in FIRST_PULLBACK_ACTIVE. It is reset on every entry to that stage and
        /// compared with MaxTrades.
        /// </summary>
        public int ActiveBars;
        /// <summary>
        /// The three touch flags map to zone indexes 0 (gap zone), 1 (level price) and 2 (extension
        /// bar) in that order. MarkTouches sets them, and nothing here clears them.
        /// </summary>
        public bool ZoneOneTouched;
        public bool ZoneTwoTouched;
        public bool ZoneThreeTouched;
        /// <summary>
        /// Records whether the latest reaction bar closed in Direction relative to its open.
        /// </summary>
        public bool ClosedWithTrend;
        /// <summary>
        /// Shown in the risk-check message when positive; ApplyRiskResult overwrites it with
        /// command.Lots.
        /// </summary>
        public int RiskCode;
        /// <summary>
        /// Built only in CheckRisk, once every risk rule has passed.
        /// </summary>
        public global::Trading3.TradeSetup Order;
        public bool WasExecuted;
        public bool WasOverridden;
        /// <summary>
        /// Snapshot of the structure tracker's trend taken at the reclaim, or 0 when there is no
        /// tracker.
        /// </summary>
        private int structureTrend;
        public string LastEvent = Resources.StringResources.B();
        public string LastMessage = Resources.StringResources.B();
        public string Title = Resources.StringResources.B();
        /// <summary>
        /// The time, index and price fields start at MinValue, -1 or NaN, meaning the stage that
        /// fills them has not run yet. FormatPrice prints a placeholder for NaN.
        /// </summary>
        public System.DateTime SweepTime = System.DateTime.MinValue;
        public int SweepBarIndex = -1;
        /// <summary>
        /// The sweep bar's own extreme, kept unchanged while BestExtreme follows any deeper move.
        /// </summary>
        public double InitialExtreme = double.NaN;
        /// <summary>
        /// Deepest point reached beyond the level (lowest low for positive Direction). It is
        /// deepened while waiting for the reclaim and during displacement, and it anchors the depth
        /// check, the retracement span and the stop check.
        /// </summary>
        public double BestExtreme = double.NaN;
        /// <summary>
        /// Sweep depth in ticks, rounded to 2 decimals. Example: level 100, extreme 99.5, tick 0.25
        /// gives 2.00.
        /// </summary>
        public double RelativeDepth = double.NaN;
        public double SweepVolatility = double.NaN;
        public System.DateTime ReclaimTime = System.DateTime.MinValue;
        public int ReclaimBarIndex = -1;
        public int BarsToReclaim = -1;
        public double ReclaimClose = double.NaN;
        public double ReclaimVolatility = double.NaN;
        public int ExtensionBarIndex = -1;
        public double ExtensionRatio = double.NaN;
        public double ExtensionStart = double.NaN;
        public double ExtensionEnd = double.NaN;
        /// <summary>
        /// Largest close distance beyond the level seen during displacement. ReferenceRange and
        /// ExcursionRatio are captured at the same bar.
        /// </summary>
        public double MaxExcursion = double.NaN;
        public double ExcursionRatio = double.NaN;
        public double ReferenceRange = double.NaN;
        public double ExtensionVolatility = double.NaN;
        /// <summary>
        /// Price of the prior swing found by FindPriorSwing; a close beyond it sets
        /// SecondaryLevelHit.
        /// </summary>
        public double RetestLevel = double.NaN;
        public System.DateTime RetestTime = System.DateTime.MinValue;
        public System.DateTime RetestBrokenTime = System.DateTime.MinValue;
        public string SetupTag = Resources.StringResources.B();
        public string ZoneSummary = Resources.StringResources.B();
        /// <summary>
        /// Gap zone bounds set by FindFairValueGap, with ZoneLow below ZoneHigh for either
        /// direction.
        /// </summary>
        public double ZoneHigh = double.NaN;
        public double ZoneLow = double.NaN;
        public System.DateTime ZoneStartTime = System.DateTime.MinValue;
        public System.DateTime ZoneEndTime = System.DateTime.MinValue;
        public int ZoneEndIndex = -1;
        /// <summary>
        /// Furthest point in Direction from the reclaim bar onward; it is the far end of the
        /// retracement span.
        /// </summary>
        public double PullbackExtreme = double.NaN;
        /// <summary>
        /// Furthest counter-direction point since the first zone touch; it is reset to NaN when
        /// that touch begins.
        /// </summary>
        public double RunningExtreme = double.NaN;
        /// <summary>
        /// How far price has retraced the BestExtreme-to-PullbackExtreme span, in percent, as
        /// computed by RetracementPercent.
        /// </summary>
        public double ReactionPercent = double.NaN;
        public System.DateTime FirstPullbackTime = System.DateTime.MinValue;
        public int FirstPullbackIndex = -1;
        public double ReactionHigh = double.NaN;
        public double ReactionLow = double.NaN;
        public int ReactionBarIndex = -1;
        public System.DateTime ReactionTime = System.DateTime.MinValue;
        public System.DateTime ConfirmTime = System.DateTime.MinValue;
        public int ConfirmBarIndex = -1;
        public double SignalClose = double.NaN;
        public double StopPrice = double.NaN;
        public double ExternalForecast = double.NaN;
        public double RiskRatio = double.NaN;
        public double ConfirmVolatility = double.NaN;
        public string RiskNote = Resources.StringResources.B();
        public string ChannelNote = Resources.StringResources.B();
        public string ChannelTag = Resources.StringResources.B();
        public string ChannelLabel = Resources.StringResources.B();
        public string RiskTier = Resources.StringResources.B();
        public double ExpectedRatio = double.NaN;
        public string OrderKey = Resources.StringResources.B();
        public string ExecutionNote = Resources.StringResources.B();
        public string RejectReason = Resources.StringResources.B();
        public string ExecutionTag = Resources.StringResources.B();
        public System.DateTime StateTime = System.DateTime.MinValue;
        /// <summary>
        /// Highest bar index processed. Sweep sets it to the sweep bar, so OnBar skips that bar and
        /// any repeated or older index.
        /// </summary>
        private int lastBarIndex = -1;

        /// <summary>
        /// State is not set here, so it keeps the enum's default until ArmLiquidity, Sweep or
        /// ResetToIdle changes it.
        /// </summary>
        public TradeSetup(SweepEngine context, SetupInfo level)
        {
            Context = context;
            Level = level;
            Direction = level.Dir;
            Title = Resources.StringResources.BjQ() + level.Symbol;
        }

        /// <summary>
        /// Covers every stage whose enum value lies between SWEPT and RISK_CHECK inclusive, so it
        /// depends on how the enum is ordered.
        /// </summary>
        public bool InProgress
        {
            get
            {
                return State >= VelneFenLib.Auto.MpLr1State.SWEPT && State <= VelneFenLib.Auto.MpLr1State.RISK_CHECK;
            }
        }

        /// <summary>
        /// IDLE counts as finished, so OnBar and Invalidate both ignore a setup that has been reset
        /// to idle.
        /// </summary>
        public bool Finished
        {
            get
            {
                return State == VelneFenLib.Auto.MpLr1State.EXECUTED || State == VelneFenLib.Auto.MpLr1State.INVALIDATED || State == VelneFenLib.Auto.MpLr1State.IDLE;
            }
        }

        /// <summary>
        /// Lists the touched zones in index order joined by a separator; with no touches
        /// string.Join returns an empty string.
        /// </summary>
        public string ZoneText
        {
            get
            {
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                if (ZoneOneTouched) parts.Add(Resources.StringResources.aoK());
                if (ZoneTwoTouched) parts.Add(Resources.StringResources.qd());
                if (ZoneThreeTouched) parts.Add(Resources.StringResources.Qn());
                return string.Join(Resources.StringResources.HK(), parts.ToArray());
            }
        }

        private double TickSize
        {
            get
            {
                return Context.TickSize;
            }
        }

        private DetectorSettings Settings
        {
            get
            {
                return Context.Config;
            }
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal separator does not vary with the machine
        /// locale; NaN becomes a placeholder text.
        /// </summary>
        private static string FormatPrice(double value)
        {
            return !double.IsNaN(value) ? value.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) : Resources.StringResources.It();
        }

        /// <summary>
        /// Every forward stage change goes through here: it logs the stage name with the bar's time
        /// and bumps that stage's event counter. It does not update StateTime, and bar must not be
        /// null.
        /// </summary>
        private void SetState(Candle bar, VelneFenLib.Auto.MpLr1State state, string message)
        {
            State = state;
            LastMessage = message ?? Resources.StringResources.B();
            Context.LogTradeEvent(this, bar.Time, state.ToString(), LastMessage, Resources.StringResources.B());
            Context.IncrementEventCount(state.ToString());
        }

        /// <summary>
        /// Returns at once when already finished, so the first reason to end a setup is the one
        /// logged and counted. Ending also reports the blocked event with InRiskBand and registers
        /// the level as used at that time.
        /// </summary>
        public void Invalidate(System.DateTime time, string reason, string message)
        {
            if (Finished) return;
            State = VelneFenLib.Auto.MpLr1State.INVALIDATED;
            LastEvent = reason;
            LastMessage = message ?? Resources.StringResources.B();
            StateTime = time;
            Context.LogTradeEvent(this, time, Resources.StringResources.Bjq() + reason, LastMessage, reason);
            Context.RecordBlockedEvent(reason, InRiskBand);
            Context.RegisterLevelUse(Level, time);
            State = VelneFenLib.Auto.MpLr1State.INVALIDATED;
        }

        /// <summary>
        /// Arms the setup without a bar, so it cannot use SetState; it logs the level's label and
        /// timeframe instead and leaves StateTime untouched.
        /// </summary>
        public void ArmLiquidity(System.DateTime time)
        {
            State = VelneFenLib.Auto.MpLr1State.LIQUIDITY_ARMED;
            Context.LogTradeEvent(this, time, Resources.StringResources.awT(), Level.Label + Resources.StringResources.a() + Level.Timeframe, Resources.StringResources.B());
            Context.IncrementEventCount(Resources.StringResources.awT());
        }

        /// <summary>
        /// IDLE makes Finished true. With log false nothing is written to the log, but the reset is
        /// still counted under a separate event name.
        /// </summary>
        public void ResetToIdle(System.DateTime time, string message, bool log = true)
        {
            State = VelneFenLib.Auto.MpLr1State.IDLE;
            StateTime = time;
            LastMessage = message;
            if (log) Context.LogTradeEvent(this, time, Resources.StringResources.awt(), message, Resources.StringResources.B());
            Context.IncrementEventCount(log ? Resources.StringResources.awt() : Resources.StringResources.BjR());
        }

        /// <summary>
        /// Strict test with a 1e-9 tolerance. Example: Direction +1, price 100 and reference 100
        /// gives 0, which is not beyond. Direction -1, price 99 and reference 100 gives (-1)(-1)=1,
        /// which is beyond.
        /// </summary>
        private bool IsBeyond(double price, double reference)
        {
            return (price - reference) * Direction > 1e-09;
        }

        /// <summary>
        /// Signed distance: positive when price lies on the Direction side of reference, negative
        /// when it lies behind.
        /// </summary>
        private double DistanceBeyond(double price, double reference)
        {
            return (price - reference) * Direction;
        }

        /// <summary>
        /// Entry point for a new sweep bar. It records the sweep, checks depth, moves to
        /// WAITING_RECLAIM and tests the reclaim on this same bar, so a sweep bar that already
        /// closes back across the level can pass through several stages in one call.
        /// </summary>
        public void Sweep(Candle bar, int trend)
        {
            this.SweepTime = bar.Time;
            this.SweepBarIndex = bar.Index;
            this.BestExtreme = Direction > 0 ? bar.Low : bar.High;
            this.InitialExtreme = this.BestExtreme;
            this.sweepTrend = trend;
            this.lastBarIndex = bar.Index;
            this.Title = Resources.StringResources.Bjr() + bar.Time.ToString(Resources.StringResources.nC(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Ba() + Level.Symbol;
            // Computed here for the SWEPT message; CheckSweepDepth recomputes the same value just
            // after.
            this.RelativeDepth = System.Math.Round(System.Math.Abs(Level.Price - this.BestExtreme) / this.TickSize, 2);
            this.SweepVolatility = Context.VolumeRatio;
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.SWEPT, Resources.StringResources.BjS() + Level.Label + Resources.StringResources.BBP() + this.RelativeDepth.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Bjs() + FormatPrice(this.BestExtreme) + Resources.StringResources.aN());
            // Stops here if the sweep went too deep, because the setup is then already
            // invalidated.
            if (!this.CheckSweepDepth(bar)) return;
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.WAITING_RECLAIM, Resources.StringResources.BjT() + (Direction > 0 ? Resources.StringResources.Ew() : Resources.StringResources.EW()) + Resources.StringResources.gx() + FormatPrice(Level.Price) + Resources.StringResources.Bjt() + this.Settings.MaxPullbackBars + Resources.StringResources.bB());
            this.CheckReclaim(bar);
        }

        /// <summary>
        /// Rejects a sweep that went more than PullbackRatio times the current ATR past the level,
        /// refreshing RelativeDepth along the way. Example: ratio 0.5 and ATR 4 allow 2 points; an
        /// extreme 2.5 beyond the level invalidates. It returns false in that case so callers stop.
        /// </summary>
        private bool CheckSweepDepth(Candle bar)
        {
            double depth = System.Math.Abs(Level.Price - this.BestExtreme);
            double maxDepth = this.Settings.PullbackRatio * Context.currentAtr;
            this.RelativeDepth = System.Math.Round(depth / this.TickSize, 2);
            if (depth > maxDepth + 1e-09)
            {
                this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BjU() + this.RelativeDepth.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Bju() + this.Settings.PullbackRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BjV() + FormatPrice(Context.currentAtr) + Resources.StringResources.Bjv());
                return false;
            }
            return true;
        }

        /// <summary>
        /// A close beyond the level records the reclaim, snapshots the structure trend and passes
        /// the same bar on to CheckDisplacement. Otherwise, once MaxPullbackBars bars have passed
        /// since the sweep, the setup ends. Example: sweep at bar 100 with a limit of 3 lets bars
        /// 100 to 103 reclaim, and a non-reclaiming close at 103 invalidates.
        /// </summary>
        private void CheckReclaim(Candle bar)
        {
            if (this.IsBeyond(bar.Close, Level.Price))
            {
                this.ReclaimTime = bar.Time;
                this.ReclaimBarIndex = bar.Index;
                this.BarsToReclaim = bar.Index - this.SweepBarIndex;
                this.ReclaimClose = bar.Close;
                this.ReclaimVolatility = Context.VolumeRatio;
                this.SetState(bar, VelneFenLib.Auto.MpLr1State.RECLAIMED, Resources.StringResources.aMo() + FormatPrice(bar.Close) + Resources.StringResources.BjW() + FormatPrice(Level.Price) + Resources.StringResources.aDC() + this.BarsToReclaim + Resources.StringResources.Bjw());
                // The trend is read at the reclaim moment and is later compared with -Direction
                // when choosing SetupTag.
                global::App.Protection.StructureTracker tracker = Context.DepthBook;
                this.structureTrend = tracker != null ? tracker.trend : 0;
                this.SetState(bar, VelneFenLib.Auto.MpLr1State.WAITING_DISPLACEMENT, Resources.StringResources.BjX() + this.Settings.MinRetraceRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Bjx() + this.Settings.MinBarsBetween + Resources.StringResources.cu());
                this.CheckDisplacement(bar);
            }
            else if (bar.Index - this.SweepBarIndex >= this.Settings.MaxPullbackBars)
            {
                this.Invalidate(bar.Time, Resources.StringResources.Bjc(), Resources.StringResources.BjY() + this.Settings.MaxPullbackBars + Resources.StringResources.Bjy());
            }
        }

        /// <summary>
        /// Walks the tracker's swing points from the last entry backward and returns the first one
        /// with the same Direction, earlier than ReclaimTime and lying beyond the level. It returns
        /// NaN, with swingTime left at MinValue, when there is no tracker or no match.
        /// </summary>
        private double FindPriorSwing(out System.DateTime swingTime)
        {
            swingTime = System.DateTime.MinValue;
            global::App.Protection.StructureTracker tracker = Context.DepthBook;
            if (tracker == null) return double.NaN;
            for (int index = tracker.swingPoints.Count - 1; index >= 0; index--)
            {
                global::App.Protection.SwingPoint point = tracker.swingPoints[index];
                if (point.Direction != Direction || point.Time >= this.ReclaimTime) continue;
                if (!this.IsBeyond(point.Price, Level.Price)) continue;
                swingTime = point.Time;
                return point.Price;
            }

            return double.NaN;
        }

        /// <summary>
        /// Runs on the reclaim bar and each later bar until displacement and a swing break are both
        /// seen, or until MinBarsBetween bars have passed since the reclaim.
        /// </summary>
        private void CheckDisplacement(Candle bar)
        {
            int barsSinceReclaim = bar.Index - this.ReclaimBarIndex;
            // The reclaim bar itself skips these checks, since its close has just been shown to be
            // beyond the level.
            if (barsSinceReclaim > 0)
            {
                // A deeper probe still counts toward the sweep depth, so the depth limit is
                // checked again.
                if (Direction > 0 ? bar.Low < this.BestExtreme : bar.High > this.BestExtreme)
                {
                    this.BestExtreme = Direction > 0 ? bar.Low : bar.High;
                    if (!this.CheckSweepDepth(bar)) return;
                }

                // Any close back at or behind the level ends the setup during displacement.
                if (!this.IsBeyond(bar.Close, Level.Price))
                {
                    this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.aMo() + FormatPrice(bar.Close) + Resources.StringResources.BjZ() + FormatPrice(Level.Price) + Resources.StringResources.Bjz());
                    return;
                }
            }

            double range = bar.High - bar.Low;
            double body = System.Math.Abs(bar.Close - bar.Open);
            // The first strong bar in Direction: its body must be at least MaxRetraceRatio of its
            // range. A zero-range bar is skipped to avoid dividing by zero.
            if (!this.ExtensionReached && this.DistanceBeyond(bar.Close, bar.Open) > 0 && range > 0 && body / range >= this.Settings.MaxRetraceRatio - 1e-09)
            {
                this.ExtensionReached = true;
                this.ExtensionBarIndex = bar.Index;
                this.ExtensionRatio = body / range;
                // The stored start and end bound the extension range that zone index 2 uses.
                this.ExtensionStart = Direction > 0 ? bar.Low : bar.Open;
                this.ExtensionEnd = Direction > 0 ? bar.Open : bar.High;
                this.ExtensionVolatility = Context.VolumeRatio;
            }

            double excursion = this.DistanceBeyond(bar.Close, Level.Price);
            // Keeps the largest close distance beyond the level and captures the ATR at that bar.
            // The ratio is NaN when the ATR is not positive.
            if (double.IsNaN(this.MaxExcursion) || excursion > this.MaxExcursion)
            {
                this.MaxExcursion = excursion;
                this.ReferenceRange = Context.currentAtr;
                this.ExcursionRatio = this.ReferenceRange > 0 ? excursion / this.ReferenceRange : double.NaN;
            }

            // Displacement needs the strong bar plus enough excursion. Example: MinRetraceRatio
            // 1.5 and ATR 2 require a close at least 3 beyond the level.
            bool displaced = this.ExtensionReached && this.MaxExcursion >= this.Settings.MinRetraceRatio * this.ReferenceRange - 1e-09;
            if (!this.SecondaryLevelHit)
            {
                System.DateTime swingTime;
                // The retest level is refreshed on every bar until it breaks, so a newer
                // qualifying swing replaces an older one.
                double swingPrice = this.FindPriorSwing(out swingTime);
                if (!double.IsNaN(swingPrice))
                {
                    this.RetestLevel = swingPrice;
                    this.RetestTime = swingTime;
                }

                if (!double.IsNaN(this.RetestLevel) && this.IsBeyond(bar.Close, this.RetestLevel))
                {
                    this.SecondaryLevelHit = true;
                    this.RetestBrokenTime = bar.Time;
                    // One tag is chosen when either the sweep trend or the structure trend opposed
                    // Direction, and the other tag otherwise.
                    this.SetupTag = this.sweepTrend == -Direction || this.structureTrend == -Direction ? Resources.StringResources.Qy() : Resources.StringResources.sd();
                }
            }

            if (displaced && this.SecondaryLevelHit)
            {
                // MSS_CONFIRMED is set, and the gap search then runs on this same bar.
                this.SetState(bar, VelneFenLib.Auto.MpLr1State.MSS_CONFIRMED, this.SetupTag + Resources.StringResources.BKA() + FormatPrice(this.RetestLevel) + Resources.StringResources.BKa() + FormatPrice(this.MaxExcursion) + Resources.StringResources.aPa() + this.ExcursionRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKB() + (this.ExtensionRatio * 100).ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.aWJ());
                this.FindFairValueGap(bar);
                return;
            }

            // At the deadline the reason tells the two failures apart: no displacement at all, or
            // displacement without a break of the retest level.
            if (barsSinceReclaim >= this.Settings.MinBarsBetween)
            {
                if (!displaced)
                {
                    this.Invalidate(bar.Time, Resources.StringResources.BjD(), (this.ExtensionReached ? Resources.StringResources.B() : Resources.StringResources.BKb() + (this.Settings.MaxRetraceRatio * 100).ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKC()) + Resources.StringResources.BKc() + FormatPrice(this.MaxExcursion) + Resources.StringResources.ih() + (double.IsNaN(this.ExcursionRatio) ? Resources.StringResources.It() : this.ExcursionRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture)) + Resources.StringResources.BKD() + this.Settings.MinBarsBetween + Resources.StringResources.cu());
                    return;
                }

                this.Invalidate(bar.Time, Resources.StringResources.Bjd(), double.IsNaN(this.RetestLevel) ? Resources.StringResources.BKE() : Resources.StringResources.BKd() + FormatPrice(this.RetestLevel));
            }
        }

        /// <summary>
        /// Searches middle bars from the reclaim up to MinBarsBetween bars later, excluding the
        /// current bar because its successor is needed, for the widest gap between the bar before
        /// and the bar after. A candidate must be at least TolerancePct ticks wide and strictly
        /// wider than the best so far, so the earliest bar wins a tie.
        /// </summary>
        private void FindFairValueGap(Candle bar)
        {
            int lastIndex = this.ReclaimBarIndex + this.Settings.MinBarsBetween;
            Candle before = null, after = null;
            double bestGap = 0;
            for (int index = this.ReclaimBarIndex; index <= System.Math.Min(lastIndex, bar.Index - 1); index++)
            {
                Candle previous = Context.GetBarFromEnd(index - 1);
                Candle next = Context.GetBarFromEnd(index + 1);
                if (previous == null || next == null) continue;
                // Example for Direction +1: previous high 100 and next low 101 give a gap of 1.
                // With tick 0.25 and TolerancePct 2 the minimum is 0.5, so the bar qualifies.
                double gap = Direction > 0 ? next.Low - previous.High : previous.Low - next.High;
                if (gap < this.Settings.TolerancePct * this.TickSize - 1e-09 || gap <= bestGap + 1e-09) continue;
                bestGap = gap;
                before = previous;
                after = next;
            }

            // With no gap yet, the setup stays in MSS_CONFIRMED and OnBar retries on later bars.
            // It ends only once the current bar is past the search window.
            if (before == null)
            {
                if (bar.Index >= lastIndex + 1)
                {
                    this.Invalidate(bar.Time, Resources.StringResources.BjD(), Resources.StringResources.BKe() + this.Settings.TolerancePct + Resources.StringResources.BKF());
                }
                return;
            }

            // The zone spans from the earlier bar's edge to the later bar's edge, which gives
            // ZoneLow below ZoneHigh in both directions.
            this.ZoneHigh = Direction > 0 ? after.Low : before.Low;
            this.ZoneLow = Direction > 0 ? before.High : after.High;
            this.ZoneStartTime = before.Time;
            this.ZoneEndTime = after.Time;
            this.ZoneEndIndex = after.Index;
            this.ZoneSummary = Resources.StringResources.BKf() + after.Time.ToString(Resources.StringResources.nC(), System.Globalization.CultureInfo.InvariantCulture) + (Direction > 0 ? Resources.StringResources.BKg() : Resources.StringResources.BKG());
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.FVG_CREATED, this.ZoneSummary + Resources.StringResources.Bs() + FormatPrice(this.ZoneLow) + Resources.StringResources.dr() + FormatPrice(this.ZoneHigh) + Resources.StringResources.aM() + (bestGap / this.TickSize).ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.cp());
            // If any bar after the zone's last bar has already traded into the zone's entry edge,
            // the zone counts as used and the setup ends.
            for (int index = this.ZoneEndIndex + 1; index <= bar.Index; index++)
            {
                Candle later = Context.GetBarFromEnd(index);
                if (later == null) continue;
                if (Direction > 0 ? later.Low <= this.ZoneHigh : later.High >= this.ZoneLow)
                {
                    this.Invalidate(bar.Time, Resources.StringResources.BjE(), Resources.StringResources.BKH() + later.Time.ToString(Resources.StringResources.IF(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKh());
                    return;
                }
            }

            this.PullbackExtreme = double.NaN;
            // Seeds PullbackExtreme with the furthest Direction-side price from the reclaim bar
            // through the current bar.
            for (int index = this.ReclaimBarIndex; index <= bar.Index; index++)
            {
                Candle candle = Context.GetBarFromEnd(index);
                if (candle == null) continue;
                this.PullbackExtreme = double.IsNaN(this.PullbackExtreme) ? Direction > 0 ? candle.High : candle.Low : Direction > 0 ? System.Math.Max(this.PullbackExtreme, candle.High) : System.Math.Min(this.PullbackExtreme, candle.Low);
            }

            this.BarsAwayFromZone = 0;
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.WAITING_FIRST_PULLBACK, Resources.StringResources.BKI() + FormatPrice(this.ZoneLow) + Resources.StringResources.dr() + FormatPrice(this.ZoneHigh) + Resources.StringResources.BKi() + FormatPrice(Level.Price) + Resources.StringResources.BFy() + FormatPrice(Direction > 0 ? this.ExtensionEnd : this.ExtensionStart));
        }

        /// <summary>
        /// Returns the edge price reaches first when pulling back: zone 0 is the gap edge nearest
        /// price, zone 1 is the level itself, and any other index is the extension bar's edge.
        /// </summary>
        private double ZoneEntryLevel(int zone)
        {
            switch (zone)
            {
                case 1:
                    return Level.Price;
                case 0:
                    return Direction > 0 ? this.ZoneHigh : this.ZoneLow;
                default:
                    return Direction > 0 ? this.ExtensionEnd : this.ExtensionStart;
            }
        }

        /// <summary>
        /// Returns the opposite edge of each zone; the level zone has one price, so both edges
        /// coincide.
        /// </summary>
        private double ZoneFarLevel(int zone)
        {
            switch (zone)
            {
                case 1:
                    return Level.Price;
                case 0:
                    return Direction > 0 ? this.ZoneLow : this.ZoneHigh;
                default:
                    return Direction > 0 ? this.ExtensionStart : this.ExtensionEnd;
            }
        }

        /// <summary>
        /// For positive Direction a bar touches when its low reaches the entry edge, within 1e-9. A
        /// NaN edge never counts as a touch.
        /// </summary>
        private bool TouchesZone(Candle bar, int zone)
        {
            double level = this.ZoneEntryLevel(zone);
            if (!double.IsNaN(level))
            {
                return Direction > 0 ? bar.Low <= level + 1e-09 : bar.High >= level - 1e-09;
            }

            return false;
        }

        /// <summary>
        /// Returns the deepest far edge among the touched zones (lowest for positive Direction), or
        /// NaN when none are touched.
        /// </summary>
        private double TouchedFarBound()
        {
            double bound = double.NaN;
            bool[] touched = new bool[] { this.ZoneOneTouched, this.ZoneTwoTouched, this.ZoneThreeTouched };
            for (int zone = 0; zone < 3; zone++)
            {
                if (!touched[zone]) continue;
                double level = this.ZoneFarLevel(zone);
                if (double.IsNaN(level)) continue;
                bound = double.IsNaN(bound) ? level : Direction > 0 ? System.Math.Min(bound, level) : System.Math.Max(bound, level);
            }

            return bound;
        }

        /// <summary>
        /// Same as TouchedFarBound but over all three zones, whether touched or not; used as the
        /// hard invalidation line for pullbacks.
        /// </summary>
        private double OverallFarBound()
        {
            double bound = double.NaN;
            for (int zone = 0; zone < 3; zone++)
            {
                double level = this.ZoneFarLevel(zone);
                if (double.IsNaN(level)) continue;
                bound = double.IsNaN(bound) ? level : Direction > 0 ? System.Math.Min(bound, level) : System.Math.Max(bound, level);
            }

            return bound;
        }

        /// <summary>
        /// Example for Direction +1: BestExtreme 95, PullbackExtreme 105 and RunningExtreme 100
        /// give span 10 and depth 5, so 50 percent. The result is NaN when the span is not
        /// positive, and a NaN RunningExtreme carries through.
        /// </summary>
        private double RetracementPercent()
        {
            double span = this.DistanceBeyond(this.PullbackExtreme, this.BestExtreme);
            return span > 0 ? this.DistanceBeyond(this.PullbackExtreme, this.RunningExtreme) / span * 100 : double.NaN;
        }

        /// <summary>
        /// Updates the running extreme and retracement, then ends the setup on the first rule
        /// broken in order: over MaxThreshold, over UpperThreshold, a close behind the overall far
        /// bound, or a close at or through BestExtreme. It returns true when the setup ended, so
        /// callers stop.
        /// </summary>
        private bool CheckPullbackInvalidation(Candle bar)
        {
            this.RunningExtreme = double.IsNaN(this.RunningExtreme) ? Direction > 0 ? bar.Low : bar.High : Direction > 0 ? System.Math.Min(this.RunningExtreme, bar.Low) : System.Math.Max(this.RunningExtreme, bar.High);
            this.ReactionPercent = this.RetracementPercent();
            if (!double.IsNaN(this.ReactionPercent) && this.ReactionPercent > this.Settings.MaxThreshold + 1e-09)
            {
                this.Invalidate(bar.Time, Resources.StringResources.Bje(), Resources.StringResources.BKJ() + this.ReactionPercent.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKj() + this.Settings.MaxThreshold.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKK() + FormatPrice(this.BestExtreme) + Resources.StringResources.aN());
                return true;
            }

            if (!double.IsNaN(this.ReactionPercent) && this.ReactionPercent > this.Settings.UpperThreshold + 1e-09)
            {
                this.Invalidate(bar.Time, Resources.StringResources.Bje(), Resources.StringResources.BKJ() + this.ReactionPercent.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKk() + this.Settings.UpperThreshold.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BKL());
                return true;
            }

            double farBound = this.OverallFarBound();
            // A close exactly on the bound, within 1e-9, is tolerated. A NaN bound makes both
            // tests false, which skips this rule.
            if (!this.IsBeyond(bar.Close, farBound) && System.Math.Abs(bar.Close - farBound) > 1e-09)
            {
                this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.aMo() + FormatPrice(bar.Close) + Resources.StringResources.BKl() + FormatPrice(farBound));
                return true;
            }

            if (Direction > 0 ? bar.Close <= this.BestExtreme : bar.Close >= this.BestExtreme)
            {
                this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKM() + FormatPrice(this.BestExtreme));
                return true;
            }

            return false;
        }

        /// <summary>
        /// A reaction bar must touch a zone and close beyond its own midpoint in Direction. It must
        /// not close behind the far edge of the touched zones, and the retracement must lie within
        /// LowerThreshold to UpperThreshold inclusive. Example: high 102 and low 98 give midpoint
        /// 100, so positive Direction needs a close above 100.
        /// </summary>
        private bool IsReaction(Candle bar)
        {
            if (!this.TouchesZone(bar, 0) && !this.TouchesZone(bar, 1) && !this.TouchesZone(bar, 2)) return false;
            double midpoint = (bar.High + bar.Low) / 2;
            double touchedBound = this.TouchedFarBound();
            if (!this.IsBeyond(bar.Close, midpoint)) return false;
            if (!double.IsNaN(touchedBound) && !this.IsBeyond(bar.Close, touchedBound) && System.Math.Abs(bar.Close - touchedBound) > 1e-09) return false;
            if (double.IsNaN(this.ReactionPercent) || this.ReactionPercent < this.Settings.LowerThreshold - 1e-09 || this.ReactionPercent > this.Settings.UpperThreshold + 1e-09) return false;
            return true;
        }

        /// <summary>
        /// Stores the reaction bar's range, which later confirmation must break. repeated only adds
        /// a prefix to the message.
        /// </summary>
        private void EnterReaction(Candle bar, bool repeated)
        {
            this.ReactionHigh = bar.High;
            this.ReactionLow = bar.Low;
            this.ReactionBarIndex = bar.Index;
            this.ReactionTime = bar.Time;
            this.ClosedWithTrend = this.DistanceBeyond(bar.Close, bar.Open) > 0;
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.REACTION, (repeated ? Resources.StringResources.BKm() : Resources.StringResources.B()) + Resources.StringResources.BKN() + this.ZoneText + Resources.StringResources.BKn() + FormatPrice(bar.Close) + (Direction > 0 ? Resources.StringResources.apl() : Resources.StringResources.bH()) + Resources.StringResources.BKO() + FormatPrice((bar.High + bar.Low) / 2) + Resources.StringResources.BKo() + this.ReactionPercent.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.aWJ() + (this.ClosedWithTrend ? Resources.StringResources.BKp() : Resources.StringResources.BKP()) + Resources.StringResources.BKQ() + FormatPrice(Direction > 0 ? this.ReactionHigh : this.ReactionLow));
        }

        /// <summary>
        /// Touch flags only accumulate; a zone touched once stays marked for the rest of the setup.
        /// </summary>
        private void MarkTouches(Candle bar)
        {
            if (this.TouchesZone(bar, 0)) this.ZoneOneTouched = true;
            if (this.TouchesZone(bar, 1)) this.ZoneTwoTouched = true;
            if (this.TouchesZone(bar, 2)) this.ZoneThreeTouched = true;
        }

        /// <summary>
        /// Handles each new bar once, and only while the setup is not finished. Stages without a
        /// case are left unchanged; a setup at RISK_CHECK waits for ApplyRiskResult.
        /// </summary>
        public void OnBar(Candle bar)
        {
            if (this.Finished || bar.Index <= this.lastBarIndex) return;
            this.lastBarIndex = bar.Index;
            switch (this.State)
            {
                case VelneFenLib.Auto.MpLr1State.WAITING_RECLAIM:
                    // The extreme can still deepen before the reclaim, so the depth limit is
                    // checked again before testing the close.
                    if (Direction > 0 ? bar.Low < this.BestExtreme : bar.High > this.BestExtreme)
                    {
                        this.BestExtreme = Direction > 0 ? bar.Low : bar.High;
                        if (!this.CheckSweepDepth(bar)) return;
                    }

                    this.CheckReclaim(bar);
                    return;

                case VelneFenLib.Auto.MpLr1State.WAITING_DISPLACEMENT:
                    this.CheckDisplacement(bar);
                    return;

                case VelneFenLib.Auto.MpLr1State.MSS_CONFIRMED:
                    // While a gap is still missing, the close must stay beyond the level.
                    // FindFairValueGap is then retried with a window that now includes one more
                    // middle bar.
                    if (!this.IsBeyond(bar.Close, Level.Price))
                    {
                        this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.aMo() + FormatPrice(bar.Close) + Resources.StringResources.BKq());
                        return;
                    }

                    this.FindFairValueGap(bar);
                    return;

                case VelneFenLib.Auto.MpLr1State.WAITING_FIRST_PULLBACK:
                {
                    // PullbackExtreme keeps extending until the first touch, which widens the span
                    // used by RetracementPercent.
                    this.PullbackExtreme = Direction > 0 ? System.Math.Max(this.PullbackExtreme, bar.High) : System.Math.Min(this.PullbackExtreme, bar.Low);
                    bool touched = this.TouchesZone(bar, 0) || this.TouchesZone(bar, 1) || this.TouchesZone(bar, 2);
                    if (!touched)
                    {
                        this.BarsAwayFromZone = this.BarsAwayFromZone + 1;
                        // Example: a limit of 5 ends the setup on the fifth bar since the zone
                        // formed that misses every zone.
                        if (this.BarsAwayFromZone >= this.Settings.MaxHoldMinutes)
                        {
                            this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKR() + this.Settings.MaxHoldMinutes + Resources.StringResources.cu());
                        }

                        return;
                    }

                    // The first touching bar opens the pullback. RunningExtreme is cleared so the
                    // retracement is measured from this bar, and the same bar may already qualify
                    // as a reaction.
                    this.MarkTouches(bar);
                    this.FirstPullbackTime = bar.Time;
                    this.FirstPullbackIndex = bar.Index;
                    this.RunningExtreme = double.NaN;
                    this.ActiveBars = 0;
                    this.SetState(bar, VelneFenLib.Auto.MpLr1State.FIRST_PULLBACK_ACTIVE, Resources.StringResources.BKr() + ZoneText + Resources.StringResources.aM() + FormatPrice(Direction > 0 ? bar.Low : bar.High) + Resources.StringResources.aN());
                    if (this.CheckPullbackInvalidation(bar)) return;
                    if (this.IsReaction(bar)) this.EnterReaction(bar, false);
                    return;
                }

                case VelneFenLib.Auto.MpLr1State.FIRST_PULLBACK_ACTIVE:
                {
                    // Every bar in this stage must touch some zone; the first bar that misses all
                    // of them ends the setup.
                    this.ActiveBars = this.ActiveBars + 1;
                    bool touched = this.TouchesZone(bar, 0) || this.TouchesZone(bar, 1) || this.TouchesZone(bar, 2);
                    if (!touched)
                    {
                        this.Invalidate(bar.Time, Resources.StringResources.BjE(), Resources.StringResources.BKS() + ZoneText + Resources.StringResources.BKs());
                        return;
                    }

                    this.MarkTouches(bar);
                    if (this.CheckPullbackInvalidation(bar)) return;
                    if (this.IsReaction(bar))
                    {
                        this.EnterReaction(bar, false);
                        return;
                    }

                    // Example: with MaxTrades 3, the third bar after the entering bar ends the
                    // setup unless it became a reaction.
                    if (this.ActiveBars >= this.Settings.MaxTrades)
                    {
                        this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKT() + this.Settings.MaxTrades + Resources.StringResources.cu());
                    }

                    return;
                }

                case VelneFenLib.Auto.MpLr1State.REACTION:
                {
                    this.MarkTouches(bar);
                    if (this.CheckPullbackInvalidation(bar)) return;
                    // With IsLocked a close must break the reaction bar's extreme; otherwise a
                    // wick past it is enough.
                    bool confirmed = this.Settings.IsLocked ? this.IsBeyond(bar.Close, Direction > 0 ? this.ReactionHigh : this.ReactionLow) : this.IsBeyond(Direction > 0 ? bar.High : bar.Low, Direction > 0 ? this.ReactionHigh : this.ReactionLow);
                    if (confirmed)
                    {
                        this.Confirm(bar);
                        return;
                    }

                    // A deeper bar that touches a zone either becomes a new reaction, which also
                    // restarts the timeout below, or returns to FIRST_PULLBACK_ACTIVE with
                    // ActiveBars reset.
                    if ((Direction > 0 ? bar.Low < this.ReactionLow : bar.High > this.ReactionHigh) && (this.TouchesZone(bar, 0) || this.TouchesZone(bar, 1) || this.TouchesZone(bar, 2)))
                    {
                        if (this.IsReaction(bar))
                        {
                            this.EnterReaction(bar, true);
                            return;
                        }

                        this.ActiveBars = 0;
                        this.SetState(bar, VelneFenLib.Auto.MpLr1State.FIRST_PULLBACK_ACTIVE, Resources.StringResources.BKt() + FormatPrice(Direction > 0 ? bar.Low : bar.High) + Resources.StringResources.aN());
                        return;
                    }

                    // The setup ends when no confirmation comes within MaxDailyLosses bars of the
                    // reaction bar.
                    if (bar.Index - this.ReactionBarIndex >= this.Settings.MaxDailyLosses)
                    {
                        this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKU() + FormatPrice(Direction > 0 ? this.ReactionHigh : this.ReactionLow) + Resources.StringResources.BKu() + this.Settings.MaxDailyLosses + Resources.StringResources.cu());
                    }

                    return;
                }

                default:
                    return;
            }
        }

        /// <summary>
        /// Confirms at this bar's close and places the stop MinRiskReward ticks past a base built
        /// from RunningExtreme and ReactionLow (the smaller of the two for positive Direction). It
        /// then checks the stop against the sweep extreme and the minimum risk before moving on to
        /// CheckRisk.
        /// </summary>
        private void Confirm(Candle bar)
        {
            this.ConfirmTime = bar.Time;
            this.ConfirmBarIndex = bar.Index;
            this.ConfirmVolatility = Context.VolumeRatio;
            this.SignalClose = bar.Close;
            double stopBase = Direction > 0 ? System.Math.Min(this.RunningExtreme, this.ReactionLow) : System.Math.Max(this.RunningExtreme, this.ReactionLow);
            // Example for Direction +1: base 99.3, MinRiskReward 2 and tick 0.25 give 98.8. The
            // rounding below turns 395.2 ticks into 395, so 98.75. Math.Round here rounds exact
            // midpoints to even.
            this.StopPrice = stopBase - Direction * this.Settings.MinRiskReward * this.TickSize;
            this.StopPrice = System.Math.Round(this.StopPrice / this.TickSize, 0) * this.TickSize;
            // The context evaluation runs before the CONFIRMED state is logged.
            Context.EvaluateTradeContext(this);
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.CONFIRMED, Resources.StringResources.BKV() + (Direction > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc()) + Resources.StringResources.BKv() + FormatPrice(Direction > 0 ? this.ReactionHigh : this.ReactionLow) + Resources.StringResources.BKW() + FormatPrice(bar.Close) + Resources.StringResources.BKw() + FormatPrice(this.StopPrice));
            // For positive Direction the stop must stay above BestExtreme; a stop at or past the
            // sweep extreme ends the setup.
            if (Direction > 0 ? this.StopPrice <= this.BestExtreme : this.StopPrice >= this.BestExtreme)
            {
                this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKX() + FormatPrice(this.StopPrice) + Resources.StringResources.BKx() + FormatPrice(this.BestExtreme) + Resources.StringResources.aN());
                return;
            }

            // The risk must be at least one tick, which also keeps the division in CheckRisk away
            // from zero.
            if (this.DistanceBeyond(this.SignalClose, this.StopPrice) < this.TickSize - 1e-09)
            {
                this.Invalidate(bar.Time, Resources.StringResources.BjF(), Resources.StringResources.BKY());
                return;
            }

            this.CheckRisk(bar);
        }

        /// <summary>
        /// Sizes the trade, asks SampleCallback for a target and computes reward over risk. It then
        /// applies the session-close window, the missing-target rule and the minimum ratio. On
        /// success it builds Order and publishes this setup as the context's current trade, and
        /// State stays at RISK_CHECK until ApplyRiskResult.
        /// </summary>
        private void CheckRisk(Candle bar)
        {
            double risk = this.DistanceBeyond(this.SignalClose, this.StopPrice);
            Context.ComputeTradeSize(this, risk);
            string source = Resources.StringResources.B();
            double forecast = Context.SampleCallback != null ? Context.SampleCallback(Direction, this.SignalClose, out source) : double.NaN;
            this.ExternalForecast = forecast;
            this.RiskNote = source;
            // Example: close 100, stop 98.75 and target 103.75 give 3.75 divided by 1.25, which is
            // 3.0. A target on the wrong side gives a negative ratio.
            this.RiskRatio = double.IsNaN(forecast) ? double.NaN : this.DistanceBeyond(forecast, this.SignalClose) / risk;
            this.SetState(bar, VelneFenLib.Auto.MpLr1State.RISK_CHECK, Resources.StringResources.HF() + FormatPrice(risk) + Resources.StringResources.aTe() + this.RiskTier + (this.RiskCode > 0 ? Resources.StringResources.ara() + this.RiskCode : Resources.StringResources.B()) + Resources.StringResources.amg() + (double.IsNaN(forecast) ? Resources.StringResources.It() : FormatPrice(forecast) + Resources.StringResources.aM() + source + Resources.StringResources.aN()) + Resources.StringResources.BKy() + (double.IsNaN(this.RiskRatio) ? Resources.StringResources.It() : Resources.StringResources.IY() + this.RiskRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture)));
            // Example: SessionClose 16:00, a bar at 15:50 and a blackout of 15 minutes leave 10
            // minutes, so the setup is rejected. A bar after the close gives a negative remainder
            // and is rejected too.
            System.DateTime sessionClose = bar.Time.Date.Add(this.Settings.SessionClose);
            System.TimeSpan remaining = sessionClose - bar.Time;
            if (remaining.TotalMinutes < this.Settings.NewsBlackoutMinutes - 1e-09)
            {
                this.RejectReason = Resources.StringResources.Bjg();
                this.Invalidate(bar.Time, Resources.StringResources.Bjg(), Resources.StringResources.BKZ() + this.Settings.NewsBlackoutMinutes + Resources.StringResources.BKz() + this.Settings.SessionClose.ToString(Resources.StringResources.kz(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BkA());
                return;
            }

            if (double.IsNaN(forecast))
            {
                this.RejectReason = Resources.StringResources.Bjf();
                this.Invalidate(bar.Time, Resources.StringResources.Bjf(), Resources.StringResources.Bka());
                return;
            }

            // Below RiskRewardMin the setup is rejected; InRiskBand marks ratios that still reach
            // RiskRewardTarget.
            if (this.RiskRatio < this.Settings.RiskRewardMin - 1e-09)
            {
                this.InRiskBand = this.RiskRatio >= this.Settings.RiskRewardTarget - 1e-09;
                this.RejectReason = this.InRiskBand ? Resources.StringResources.BkB() + this.Settings.RiskRewardTarget.ToString(Resources.StringResources.Bkb(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Ba() + this.Settings.RiskRewardMin.ToString(Resources.StringResources.Bkb(), System.Globalization.CultureInfo.InvariantCulture) : Resources.StringResources.Bjf();
                this.Invalidate(bar.Time, Resources.StringResources.Bjf(), (this.InRiskBand ? Resources.StringResources.BkC() : Resources.StringResources.B()) + Resources.StringResources.oU() + this.RiskRatio.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.rJ() + this.Settings.RiskRewardMin.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.aj() + source);
                return;
            }

            string headline = Resources.StringResources.Bkc() + Level.Symbol + Resources.StringResources.p() + (Direction > 0 ? Resources.StringResources.nc() : Resources.StringResources.NV()) + Resources.StringResources.p() + bar.Time.ToString(Resources.StringResources.mJ(), System.Globalization.CultureInfo.InvariantCulture);
            // The order takes its entry from the signal close, its target from the callback's
            // target, and its other prices from StopPrice and the level price, as assigned below.
            this.Order = new global::Trading3.TradeSetup
            {
                SetupKind = VelneFenLib.MpSetupKind.Motor,
                Timeframe = Resources.StringResources.aPD(),
                Rank = Direction,
                Entry = this.SignalClose,
                Risk = this.StopPrice,
                TakeProfit = forecast,
                StopLoss = Level.Price,
                IsValid = true,
                Headline = headline,
                Detail = Resources.StringResources.BkD() + (Direction > 0 ? Resources.StringResources.bD() : Resources.StringResources.bc()) + Resources.StringResources.a() + Level.Label + Resources.StringResources.Bkd() + this.RelativeDepth.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.BkE() + this.BarsToReclaim + Resources.StringResources.Bke() + this.SetupTag + Resources.StringResources.Bs() + FormatPrice(this.RetestLevel) + Resources.StringResources.BkF() + FormatPrice(this.ZoneLow) + Resources.StringResources.dr() + FormatPrice(this.ZoneHigh) + Resources.StringResources.aOS() + this.ZoneText + Resources.StringResources.Bs() + this.ReactionPercent.ToString(Resources.StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + Resources.StringResources.Bkf() + FormatPrice(this.StopPrice) + Resources.StringResources.amg() + FormatPrice(forecast) + Resources.StringResources.aM() + source + Resources.StringResources.rL() + this.RiskRatio.ToString(Resources.StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture)
            };
            this.Order.Notes.Add(Resources.StringResources.BkG() + Level.Strategy + Resources.StringResources.Bkg());
            this.Order.Notes.Add(Resources.StringResources.aHG() + this.SetupTag + Resources.StringResources.BkH());
            this.Order.Notes.Add(Resources.StringResources.Bkh() + this.ZoneText);
            // The order key is derived from the bar time and the order by
            // AutoTrader.FormatTradeLabel.
            this.OrderKey = global::App.Trading.Zones.AutoTrader.FormatTradeLabel(bar.Time, this.Order);
            Context.SignalCount++;
            Context.CurrentTrade = this;
        }

        /// <summary>
        /// Accepts only a setup still at RISK_CHECK, so late or repeated results have no effect. An
        /// accepted result marks the setup executed, tracks it, logs it and queues its record. A
        /// rejected one goes through Invalidate with the given reason.
        /// </summary>
        public void ApplyRiskResult(System.DateTime time, bool accepted, string reason, string message, global::Trading3.TradeCommand command, string note, string tag, bool overridden)
        {
            if (State != VelneFenLib.Auto.MpLr1State.RISK_CHECK)
            {
                return;
            }

            if (command != null)
            {
                this.RiskTier = command.IsHedge ? Resources.StringResources.PY() : Resources.StringResources.CF();
                this.RiskCode = command.Lots;
                // ExpectedRatio keeps its previous value unless the command carries a positive
                // TargetPrice.
                this.ExpectedRatio = command.TargetPrice > 0 ? command.TargetPrice : this.ExpectedRatio;
            }

            this.ExecutionNote = note ?? Resources.StringResources.B();
            this.ExecutionTag = tag ?? Resources.StringResources.B();
            this.WasOverridden = overridden;
            if (accepted)
            {
                this.WasExecuted = true;
                this.State = VelneFenLib.Auto.MpLr1State.EXECUTED;
                Context.trackedTrades.Add(this);
                // Caps the tracked list at 200 entries by dropping index 0, the earliest one
                // added.
                if (Context.trackedTrades.Count > 200) Context.trackedTrades.RemoveAt(0);
                this.StateTime = time;
                this.LastMessage = message ?? Resources.StringResources.B();
                Context.LogTradeEvent(this, time, Resources.StringResources.awY(), this.LastMessage, Resources.StringResources.B());
                Context.IncrementEventCount(Resources.StringResources.awY());
                Context.RegisterLevelUse(Level, time);
                Context.QueueTradeRecord(this);
                return;
            }

            this.RejectReason = reason;
            this.Invalidate(time, reason, message);
        }
    }
}

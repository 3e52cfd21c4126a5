/*
 * Runs an opening-range breakout-and-retest state machine one bar at a time. Each EvaluateBar call
 * first builds the day's high/low range, then looks for three things in turn: a strong, fresh
 * close beyond that range, a pullback to the broken edge, and a resumption bar that is priced into
 * a TradeSetup. Progress is held in the public State field (0 idle, 1 waiting for a pullback, 2 in
 * the pullback, 3 setup armed, 4 position being managed, 9 finished for the day) and in the
 * previous bar's high, low and close, so bars must reach one instance in time order. The caller
 * reports positionOpen on every bar and may call ApplyConfirmation between the bar that returned a
 * setup and the next bar. Each call clears LogEntries and refills it with that bar's events, while
 * RecentLog keeps the day's rolling history and BuildStatus renders a one-line summary.
 */
namespace App.Trading.Zones
{
    using Resources;
    using Trading3;

    // Deterministic 5-minute opening range rebreak engine.
    public sealed class BreakoutEngine
    {
        public const string StrategyCode = "OPENING5_REBREAK";

        /// <summary>
        /// TickSize scales every tick-based distance below; MinPullbackRatio is used as the minimum
        /// body-to-range fraction of the breakout bar, and ToleranceRatio is the share of ATR
        /// allowed as pullback tolerance.
        /// </summary>
        public double TickSize = 0.25;
        public double MinPullbackRatio = 0.5;
        public double ToleranceRatio = 0.25;
        /// <summary>
        /// MinRewardRatio is the least reward-to-risk accepted when a resumption is priced.
        /// </summary>
        public double MinRewardRatio = 1.5;
        /// <summary>
        /// BreakoutTicks is how far a close must clear the range edge; ProximityTicks is the
        /// minimum pullback tolerance in ticks.
        /// </summary>
        public int BreakoutTicks = 2;
        public int ProximityTicks = 2;
        /// <summary>
        /// TargetMultiple is the number of ticks the stop sits beyond the pullback extreme;
        /// MaxWaitBars and ExtraWaitBars bound the wait for pullback and resumption; MaxHoldMinutes
        /// is the time that must still remain before the cutoff for a setup to be armed.
        /// </summary>
        public int TargetMultiple = 2;
        public int MaxWaitBars = 30;
        public int ExtraWaitBars = 5;
        public int MaxHoldMinutes = 30;
        /// <summary>
        /// Range bars are those stamped after RangeStartTime up to and including RangeCloseTime,
        /// e.g. one-minute bars stamped 9:31 to 9:35 give five range bars, and a bar stamped 9:30
        /// is excluded.
        /// </summary>
        public System.TimeSpan RangeStartTime = new System.TimeSpan(9, 30, 0);
        public System.TimeSpan RangeCloseTime = new System.TimeSpan(9, 35, 0);
        public System.TimeSpan SessionEndTime = new System.TimeSpan(17, 0, 0);
        /// <summary>
        /// When false, the new-day reset still runs, but no range is built and no signals are
        /// produced.
        /// </summary>
        public bool IsEnabled = true;

        /// <summary>
        /// Starts at MinValue so that the first bar after RangeStartTime on any real date opens a
        /// session.
        /// </summary>
        public System.DateTime CurrentDay = System.DateTime.MinValue;
        public double RangeHigh = double.NaN;
        public double RangeLow = double.NaN;
        public int RangeBarCount;
        public bool RangeClosed;
        public System.DateTime SessionOpenTime;
        public System.DateTime RangeEndTime;
        public string StatusText = StringResources.aMI();

        public int TradeCount;
        /// <summary>
        /// +1 long, -1 short, 0 when idle; TradeCount counts breakouts taken today and is reset
        /// only by the new-day block.
        /// </summary>
        public int Direction;
        /// <summary>
        /// 0 idle, 1 waiting for pullback, 2 in pullback, 3 setup armed for one bar, 4 position
        /// open, 9 done until the next day.
        /// </summary>
        public int State;
        public System.DateTime EntryTime;
        public double LastSignalPrice = double.NaN;
        /// <summary>
        /// BarsSinceSignal counts bars since the breakout across States 1 and 2; BarsInPhase counts
        /// bars since the last level touch in State 2.
        /// </summary>
        public int BarsSinceSignal;
        public int BarsInPhase;
        /// <summary>
        /// Lowest low for a long, or highest high for a short, seen during the pullback; the stop
        /// is placed from it.
        /// </summary>
        public double ExtremePrice = double.NaN;
        public System.DateTime LastSignalTime;
        /// <summary>
        /// Identifies the armed setup; ApplyConfirmation acts only when handed this exact key.
        /// </summary>
        public string ActiveSetupKey = StringResources.B();
        /// <summary>
        /// Cleared at the start of every call and set only on the bar where an open position closes
        /// back inside the range.
        /// </summary>
        public bool SignalRaised;
        /// <summary>
        /// Reason the last setup was dropped or refused; it is cleared on arming and on a new day,
        /// shown by BuildStatus, and reused as the cancel note.
        /// </summary>
        public string ExitNote = StringResources.B();
        /// <summary>
        /// Set by an accepted ApplyConfirmation and cleared on arming; it picks the log entry
        /// written when the armed setup's next bar has no position.
        /// </summary>
        private bool setupConfirmed;
        /// <summary>
        /// Target and reward-to-risk from the latest resumption pricing, kept for display; NaN when
        /// no target was found.
        /// </summary>
        public double LastEstimate = double.NaN;
        public string LastEstimateNote = StringResources.B();
        public double LastRewardRatio = double.NaN;
        /// <summary>
        /// Written on every resumption, including ones then rejected.
        /// </summary>
        public double StopPrice = double.NaN;
        public double EntryPrice = double.NaN;

        /// <summary>
        /// Lifetime tallies that the new-day block never resets; SessionCount counts days started.
        /// </summary>
        public int TotalEntries;
        public int TargetArmCount;
        public int ExitCount;
        public int RejectedCount;
        public int UnpricedCount;
        public int StopCount;
        public int CancelCount;
        public int SessionCount;

        /// <summary>
        /// An absolute time; MinValue means no override.
        /// </summary>
        public System.DateTime SessionCutoffOverride = System.DateTime.MinValue;

        /// <summary>
        /// LogEntries holds only the current call's records; RecentLog holds the same records
        /// across the day, trimmed to 400 and cleared on a new day.
        /// </summary>
        public readonly System.Collections.Generic.List<SessionRecord> LogEntries = new System.Collections.Generic.List<SessionRecord>();
        public readonly System.Collections.Generic.List<SessionRecord> RecentLog = new System.Collections.Generic.List<SessionRecord>();

        /// <summary>
        /// Previous bar values, refreshed by RememberBar before every return; NaN until the first
        /// bar and not reset at a day change.
        /// </summary>
        private double prevClose = double.NaN;
        private double prevHigh = double.NaN;
        private double prevLow = double.NaN;

        /// <summary>
        /// StartIndex stores Direction, EndIndex stores TradeCount and Score stores the price,
        /// which is NaN for events not tied to a price.
        /// </summary>
        private void AddLog(System.DateTime time, string tag, string note, double price)
        {
            SessionRecord record = new SessionRecord();
            record.Date = time;
            record.Tag = tag;
            record.Note = note;
            record.StartIndex = Direction;
            record.EndIndex = TradeCount;
            record.Score = price;
            LogEntries.Add(record);
            RecentLog.Add(record);
            // The 401st record drops the oldest one, so RecentLog stays at 400 at most.
            if (RecentLog.Count > 400)
            {
                RecentLog.RemoveAt(0);
            }
        }

        private static string DirectionLabel(int direction)
        {
            // Any non-positive direction, including 0, gets the short label.
            return direction > 0 ? StringResources.bD() : StringResources.bc();
        }

        private string DescribeTrade()
        {
            // The prefix changes once TradeCount exceeds 1, so re-breaks read differently from the
            // first breakout, and the count is appended.
            return string.Concat(TradeCount > 1 ? StringResources.aMg() : StringResources.aMG(), DirectionLabel(Direction), StringResources.ue(), TradeCount);
        }

        private bool IsBackInRange(double close, int direction)
        {
            // Touching the edge counts as back inside: a long fails once close <= RangeHigh.
            // Direction 0 is treated as short.
            return direction > 0 ? close <= RangeHigh : close >= RangeLow;
        }

        /// <summary>
        /// Leaves TradeCount, ExitNote and the counters intact, so the day can take another
        /// breakout.
        /// </summary>
        private void ResetTrade()
        {
            State = 0;
            Direction = 0;
            StatusText = StringResources.aMH();
        }

        private System.DateTime GetSessionCutoff(System.DateTime time)
        {
            // The normal cutoff is the bar's own date plus SessionEndTime, e.g. 17:00 that day.
            System.DateTime cutoff = time.Date.Add(SessionEndTime);
            if (SessionCutoffOverride != System.DateTime.MinValue && SessionCutoffOverride < cutoff)
            {
                cutoff = SessionCutoffOverride;
            }
            return cutoff;
        }

        private void RememberBar(double high, double low, double close)
        {
            prevClose = close;
            prevHigh = high;
            prevLow = low;
        }

        /// <summary>
        /// Returns a TradeSetup only on the bar where a resumption is priced and armed; otherwise
        /// it returns null. An atr of zero or less falls back to four ticks, and a null levels
        /// leaves every resumption unpriced.
        /// </summary>
        public TradeSetup EvaluateBar(System.DateTime time, double open, double high, double low, double close, double atr, bool positionOpen, LevelTracker levels)
        {
            LogEntries.Clear();
            SignalRaised = false;
            TradeSetup setup = null;
            System.TimeSpan timeOfDay = time.TimeOfDay;
            System.DateTime day = time.Date;

            // The reset fires only on the first bar after RangeStartTime. Bars at or before it on
            // a new date keep the previous day's state, and prevClose, setupConfirmed and the
            // lifetime counters survive the reset.
            if (day != CurrentDay && timeOfDay > RangeStartTime)
            {
                CurrentDay = day;
                RangeHigh = RangeLow = double.NaN;
                RangeBarCount = 0;
                RangeClosed = false;
                TradeCount = 0;
                Direction = 0;
                State = 0;
                StatusText = StringResources.aMh();
                RecentLog.Clear();
                ExitNote = StringResources.B();
                ActiveSetupKey = StringResources.B();
                SessionOpenTime = day.Add(RangeStartTime);
                RangeEndTime = day.Add(RangeCloseTime);
                SessionCount++;
            }

            if (day != CurrentDay || timeOfDay <= RangeStartTime)
            {
                // While a position is managed (State 4), the status text is left untouched.
                if (State != 4)
                {
                    StatusText = StringResources.aMI();
                }
                RememberBar(high, low, close);
                return null;
            }

            if (!IsEnabled)
            {
                StatusText = StringResources.MM();
                RememberBar(high, low, close);
                return null;
            }

            // Range building: each bar up to RangeCloseTime widens RangeHigh and RangeLow.
            if (!RangeClosed)
            {
                if (timeOfDay <= RangeCloseTime)
                {
                    RangeHigh = double.IsNaN(RangeHigh) ? high : System.Math.Max(RangeHigh, high);
                    RangeLow = double.IsNaN(RangeLow) ? low : System.Math.Min(RangeLow, low);
                    RangeBarCount++;
                    StatusText = string.Concat(StringResources.aMi(), RangeBarCount, StringResources.SJ());
                    // Only a bar stamped exactly at RangeCloseTime closes the range here.
                    // Otherwise the first later bar closes it below, without being added, and goes
                    // on to the trading logic in the same call.
                    if (timeOfDay == RangeCloseTime)
                    {
                        RangeClosed = true;
                        AddLog(time, StringResources.aMJ(), string.Concat(new object[] { StringResources.aMj(), FormatPrice(RangeLow), StringResources.dr(), FormatPrice(RangeHigh), StringResources.aM(), RangeBarCount, StringResources.bB() }), double.NaN);
                        StatusText = StringResources.aMH();
                    }
                    RememberBar(high, low, close);
                    return null;
                }

                // With no range bars at all, the day is abandoned in State 9.
                if (RangeBarCount == 0)
                {
                    RangeClosed = true;
                    State = 9;
                    StatusText = StringResources.aMK();
                    AddLog(time, StringResources.aMk(), StringResources.aML(), double.NaN);
                    RememberBar(high, low, close);
                    return null;
                }

                RangeClosed = true;
                AddLog(time, StringResources.aMJ(), string.Concat(new object[] { StringResources.aMj(), FormatPrice(RangeLow), StringResources.dr(), FormatPrice(RangeHigh), StringResources.aMl(), RangeBarCount, StringResources.aMM() }), double.NaN);
                StatusText = StringResources.aMH();
            }

            // State 9 lasts until the next new-day reset.
            if (State == 9)
            {
                RememberBar(high, low, close);
                return null;
            }

            // An override only takes effect if it lies before the normal session end, so it can
            // shorten the day but never lengthen it.
            System.DateTime cutoff = GetSessionCutoff(time);
            // A managed position (State 4) keeps being handled past the cutoff; any other state
            // ends the day.
            if (time >= cutoff)
            {
                if (State != 4)
                {
                    State = 9;
                    StatusText = StringResources.aMk();
                    AddLog(time, StringResources.aMk(), StringResources.aMm(), double.NaN);
                    RememberBar(high, low, close);
                    return null;
                }
            }

            double tick = TickSize;
            // Example: tick 0.25 and ProximityTicks 2 give 0.5; atr 3.0 times 0.25 gives 0.75, so
            // tolerance is 0.75. With atr 0, volatility is 1.0 and tolerance is 0.5.
            double volatility = atr > 0d ? atr : 4d * tick;
            double tolerance = System.Math.Max(ProximityTicks * tick, ToleranceRatio * volatility);

            // The armed setup became a position.
            if (State == 3 && positionOpen)
            {
                State = 4;
                StatusText = StringResources.aMN() + DescribeTrade();
            }

            if (State == 4)
            {
                if (!positionOpen)
                {
                    // The position closed elsewhere. After the reset the bar falls through, so it
                    // may be scanned for a new breakout unless the cutoff has passed.
                    AddLog(time, StringResources.aMk(), StringResources.aMn(), double.NaN);
                    ResetTrade();
                    if (time >= cutoff) State = 9;
                }
                else
                {
                    // A close back inside the range while in a position raises SignalRaised and
                    // ends the trade.
                    if (IsBackInRange(close, Direction))
                    {
                        AddLog(time, StringResources.aMO(), StringResources.aMo() + FormatPrice(close) + StringResources.aMP(), close);
                        AddLog(time, StringResources.aMp(), StringResources.aMQ(), close);
                        SignalRaised = true;
                        ExitCount++;
                        StopCount++;
                        AddLog(time, StringResources.aMq(), StringResources.aMR(), double.NaN);
                        ResetTrade();
                        StatusText = StringResources.aMr();
                        RememberBar(high, low, close);
                        return null;
                    }
                    StatusText = StringResources.aMN() + DescribeTrade() + StringResources.aMS();
                    RememberBar(high, low, close);
                    return null;
                }
            }

            // An armed setup lasts one bar: without a position by the next call it is dropped, and
            // the bar falls through to the breakout scan.
            if (State == 3 && !positionOpen)
            {
                if (setupConfirmed)
                {
                    AddLog(time, StringResources.aMk(), StringResources.aMs(), double.NaN);
                }
                else
                {
                    CancelCount++;
                    AddLog(time, StringResources.aMT(), ExitNote.Length > 0 ? ExitNote : StringResources.aMt(), double.NaN);
                }
                ResetTrade();
            }

            // States 1 and 2 always return below, so the breakout scan never runs on the same bar.
            if (State == 1 || State == 2)
            {
                BarsSinceSignal++;
                // A close back inside the range fails the breakout.
                if (IsBackInRange(close, Direction))
                {
                    StopCount++;
                    AddLog(time, StringResources.aMO(), StringResources.aMo() + FormatPrice(close) + StringResources.aMU(), close);
                    AddLog(time, StringResources.aMq(), string.Concat(StringResources.aMu(), TradeCount, StringResources.aMV()), double.NaN);
                    ResetTrade();
                    StatusText = StringResources.aMr();
                    RememberBar(high, low, close);
                    return null;
                }

                // A long is near its level when the low comes within tolerance above RangeHigh; a
                // short when the high comes within tolerance below RangeLow.
                bool nearLevel = Direction > 0 ? low <= RangeHigh + tolerance : high >= RangeLow - tolerance;
                if (State == 1)
                {
                    if (nearLevel)
                    {
                        State = 2;
                        LastSignalTime = time;
                        ExtremePrice = Direction > 0 ? low : high;
                        BarsInPhase = 0;
                        StatusText = StringResources.aMv() + DescribeTrade();
                        AddLog(time, StringResources.Kc(), StringResources.aMW() + FormatPrice(Direction > 0 ? RangeHigh : RangeLow) + StringResources.aMw(), Direction > 0 ? low : high);
                    }
                    else if (BarsSinceSignal > MaxWaitBars)
                    {
                        AddLog(time, StringResources.HV(), string.Concat(new object[] { StringResources.aMX(), MaxWaitBars, StringResources.aMx(), DescribeTrade() }), double.NaN);
                        ResetTrade();
                    }
                    else
                    {
                        StatusText = DescribeTrade() + StringResources.aMY();
                    }
                }
                else
                {
                    // The pullback phase tracks the extreme and waits for resumption.
                    BarsInPhase++;
                    ExtremePrice = Direction > 0 ? System.Math.Min(ExtremePrice, low) : System.Math.Max(ExtremePrice, high);
                    // Resumption needs a body in the trade direction and a close beyond the
                    // previous bar's high (long) or low (short), which relies on RememberBar from
                    // the last call.
                    bool resumed = (close - open) * Direction > 0d && (Direction > 0 ? close > prevHigh : close < prevLow);
                    if (resumed)
                    {
                        AddLog(time, StringResources.aMy(), StringResources.aMZ() + FormatPrice(close) + StringResources.aN(), close);
                        // Example: long, extreme 100.00, TargetMultiple 2, tick 0.25 give a stop
                        // of 99.50; a close of 101.00 gives risk 1.50.
                        double stop = ExtremePrice - Direction * TargetMultiple * tick;
                        double risk = (close - stop) * Direction;
                        EntryPrice = close;
                        StopPrice = stop;
                        // Risk under one tick is refused.
                        if (risk < tick)
                        {
                            AddLog(time, StringResources.aMz(), StringResources.amA(), double.NaN);
                            ExitNote = StringResources.ama();
                            ResetTrade();
                        }
                        else if ((cutoff - time).TotalMinutes <= MaxHoldMinutes)
                        {
                            // Reached when minutes to cutoff are at most MaxHoldMinutes, e.g. with
                            // a 17:00 cutoff and 30 minutes, a bar at 16:30 is refused.
                            AddLog(time, StringResources.aMz(), string.Concat(StringResources.amB(), MaxHoldMinutes, StringResources.amb()), double.NaN);
                            ExitNote = string.Concat(StringResources.amC(), MaxHoldMinutes, StringResources.amc());
                            ResetTrade();
                        }
                        else
                        {
                            string levelNote = StringResources.B();
                            // A null levels yields NaN, which takes the unpriced path.
                            double target = levels != null ? levels.FindNearestLevel(Direction, close, tick, out levelNote) : double.NaN;
                            LastEstimate = target;
                            LastEstimateNote = levelNote;
                            if (double.IsNaN(target))
                            {
                                UnpricedCount++;
                                LastRewardRatio = double.NaN;
                                AddLog(time, StringResources.aMz(), StringResources.amD(), double.NaN);
                                ExitNote = StringResources.amd();
                                ResetTrade();
                            }
                            else
                            {
                                // Example: target 103.25, close 101.00, risk 1.50 gives 1.5, which
                                // passes MinRewardRatio 1.5 thanks to the 1e-09 slack.
                                double reward = (target - close) * Direction / risk;
                                LastRewardRatio = reward;
                                if (reward < MinRewardRatio - 1e-09)
                                {
                                    RejectedCount++;
                                    AddLog(time, StringResources.aMz(), StringResources.amE() + reward.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.bH() + MinRewardRatio.ToString(StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aj() + levelNote, double.NaN);
                                    ExitNote = StringResources.ame() + reward.ToString(StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aN();
                                    ResetTrade();
                                }
                                else
                                {
                                    // Arming: State 3 waits one bar for the caller to open a
                                    // position.
                                    TargetArmCount++;
                                    State = 3;
                                    ExitNote = StringResources.B();
                                    setupConfirmed = false;
                                    // The key combines direction, TradeCount and bar time, so each
                                    // arming gets its own key for ApplyConfirmation to match.
                                    ActiveSetupKey = StringResources.amF() + (Direction > 0 ? StringResources.nc() : StringResources.NV()) + StringResources.p() + TradeCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.p() + time.ToString(StringResources.mJ(), System.Globalization.CultureInfo.InvariantCulture);
                                    StatusText = StringResources.aMN() + DescribeTrade();
                                    AddLog(time, StringResources.amf(), StringResources.amG() + DescribeTrade() + StringResources.su() + FormatPrice(close) + StringResources.MQ() + FormatPrice(stop) + StringResources.amg() + FormatPrice(target) + StringResources.aM() + levelNote + StringResources.amH() + reward.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture), close);

                                    // Rank carries Direction, Risk carries the computed stop
                                    // price, and StopLoss carries the broken range edge.
                                    setup = new TradeSetup();
                                    setup.SetupKind = VelneFenLib.MpSetupKind.Motor;
                                    setup.Timeframe = StringResources.amh();
                                    setup.Rank = Direction;
                                    setup.Entry = close;
                                    setup.Risk = stop;
                                    setup.TakeProfit = target;
                                    setup.StopLoss = Direction > 0 ? RangeHigh : RangeLow;
                                    setup.IsValid = true;
                                    setup.Headline = ActiveSetupKey;
                                    setup.Detail = StringResources.amI() + DescribeTrade() + StringResources.ami() + FormatPrice(RangeLow) + StringResources.dr() + FormatPrice(RangeHigh) + StringResources.amJ() + FormatPrice(ExtremePrice) + StringResources.MQ() + FormatPrice(stop) + StringResources.amg() + FormatPrice(target) + StringResources.aM() + levelNote + StringResources.rL() + reward.ToString(StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                    else if (BarsSinceSignal > MaxWaitBars + ExtraWaitBars)
                    {
                        // A hard timeout after MaxWaitBars + ExtraWaitBars bars since the
                        // breakout.
                        AddLog(time, StringResources.HV(), StringResources.amj() + DescribeTrade(), double.NaN);
                        ResetTrade();
                    }
                    else if (nearLevel)
                    {
                        // A fresh touch restarts the phase counter.
                        LastSignalTime = time;
                        BarsInPhase = 0;
                        StatusText = StringResources.amK() + DescribeTrade();
                    }
                    else if (BarsInPhase > ExtraWaitBars)
                    {
                        // After more than ExtraWaitBars bars without a touch, the trade ends if
                        // MaxWaitBars has passed; otherwise it returns to State 1, and the next
                        // touch resets ExtremePrice.
                        if (BarsSinceSignal > MaxWaitBars)
                        {
                            AddLog(time, StringResources.HV(), StringResources.amj() + DescribeTrade(), double.NaN);
                            ResetTrade();
                        }
                        else
                        {
                            State = 1;
                            StatusText = DescribeTrade() + StringResources.amk();
                        }
                    }
                    else
                    {
                        StatusText = StringResources.amK() + DescribeTrade();
                    }
                }
                RememberBar(high, low, close);
                return setup;
            }

            if (State == 0)
            {
                // The breakout scan runs only while idle.
                StatusText = TradeCount == 0 ? StringResources.aMH() : StringResources.amL();
                double breakoutDistance = BreakoutTicks * tick;
                // Example: RangeHigh 100.00 and two ticks of 0.25 make 100.50 the threshold, so a
                // close of 100.75 is a long breakout.
                int breakout = close >= RangeHigh + breakoutDistance ? 1 : close <= RangeLow - breakoutDistance ? -1 : 0;
                // Fresh means the previous close was not already past the threshold, or there was
                // no previous bar. When breakout is 0, the value is computed but not used.
                bool freshBreak = double.IsNaN(prevClose) || (breakout > 0 ? prevClose <= RangeHigh + breakoutDistance - 1e-09 : prevClose >= RangeLow - breakoutDistance + 1e-09);
                double barRange = high - low;
                double body = System.Math.Abs(close - open);
                if (breakout != 0 && freshBreak)
                {
                    // Example: open 100.00, high 100.90, low 99.90, close 100.75 give body 0.75
                    // over range 1.00, which meets 0.5 and is strong.
                    bool strongBody = barRange > 0d && body >= MinPullbackRatio * barRange - 1e-09 && (close - open) * breakout > 0d;
                    if (strongBody)
                    {
                        TradeCount++;
                        TotalEntries++;
                        Direction = breakout;
                        State = 1;
                        EntryTime = time;
                        LastSignalPrice = close;
                        BarsSinceSignal = 0;
                        ExtremePrice = double.NaN;
                        StatusText = DescribeTrade();
                        AddLog(time, StringResources.aml(), DescribeTrade() + StringResources.amM() + FormatPrice(close) + StringResources.amm() + (barRange > 0d ? body / barRange * 100d : 0d).ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.amN(), close);
                    }
                    else
                    {
                        AddLog(time, StringResources.amn(), StringResources.amO() + (barRange > 0d ? body / barRange * 100d : 0d).ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.amo(), close);
                    }
                }
                else if (breakout == 0)
                {
                    // A wick beyond the threshold without a close beyond it is only logged.
                    if (high >= RangeHigh + breakoutDistance || low <= RangeLow - breakoutDistance)
                    {
                        AddLog(time, StringResources.amP(), StringResources.amp(), high >= RangeHigh + breakoutDistance ? high : low);
                    }
                }
            }

            RememberBar(high, low, close);
            return setup;
        }

        /// <summary>
        /// Ignored unless the key matches and State is 3; it never changes State. A refusal stores
        /// the reason in ExitNote, which becomes the cancel note when the next bar finds no
        /// position. An acceptance sets setupConfirmed.
        /// </summary>
        public void ApplyConfirmation(string setupKey, bool accepted, string reason)
        {
            if (setupKey != ActiveSetupKey || State != 3)
            {
                return;
            }
            if (!accepted)
            {
                ExitNote = StringResources.OM() + reason;
                return;
            }
            setupConfirmed = true;
        }

        private static string FormatPrice(double price)
        {
            // NaN prints as a placeholder; other prices use the invariant culture.
            if (double.IsNaN(price))
            {
                return StringResources.It();
            }
            return price.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public string BuildStatus()
        {
            // The range is appended only once it is closed and known, the trade count only when
            // positive, and ExitNote only when it is non-empty.
            return StatusText
                + (RangeClosed && !double.IsNaN(RangeHigh) ? StringResources.ami() + FormatPrice(RangeLow) + StringResources.dr() + FormatPrice(RangeHigh) : StringResources.B())
                + (TradeCount > 0 ? StringResources.amQ() + TradeCount : StringResources.B())
                + (ExitNote.Length > 0 ? StringResources.a() + ExitNote : StringResources.B());
        }
    }
}

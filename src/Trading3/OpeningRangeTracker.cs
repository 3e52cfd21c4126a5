/*
 * Tracks one opening-range session bar by bar and reports a SessionState describing where price
 * stands against the opening levels. Update must be called once per bar in time order: it resets
 * on the first bar at SessionStart, builds the first-bar and multi-bar range, detects a bar ending
 * beyond a level, then follows that break until it fails, times out, or fires a retest or
 * continuation signal. All progress lives in private fields that persist between calls, and
 * ApplyTexts fills the display texts for whichever state the call ends in. LastState holds the
 * most recent result.
 */
using System;
using Licensing;
using VelneFenLib;

namespace Trading3
{
    public sealed class OpeningRangeTracker
    {
        public bool AllowImmediateContinuation;
        public bool UseStrictContinuation;
        public bool CheckRangeForming;
        public int InvalidationBarLimit;
        public MpOpenStop StopMode;
        public MpOpenLevel LevelMode;
        public MpAnticipacion Anticipation;
        private int barCount;
        /// <summary>
        /// +1 while following an upward break, -1 for a downward one, 0 when no break is being
        /// followed.
        /// </summary>
        private int breakDirection;
        private double breakLevel;
        private DateTime breakTime;
        private int barsSinceBreak;
        private bool zoneTouched;
        /// <summary>
        /// Set once a retest or continuation signal fires for the current break, so each break
        /// yields at most one trigger.
        /// </summary>
        private bool signalFired;
        /// <summary>
        /// Extremes of the previous bar, saved at every return after the session has started;
        /// closeBeyond compares against them.
        /// </summary>
        private double prevHigh;
        private double prevLow;
        /// <summary>
        /// Per-side break counts; they are not cleared on a failure, so MaxConsecutiveBreaks caps
        /// the breaks per side until the next ResetSession.
        /// </summary>
        private int upBreaks;
        private int downBreaks;
        private int breakCount;
        private int failedDirection;
        /// <summary>
        /// Once true the session stays finished until ResetSession, and every later bar returns
        /// Caducado.
        /// </summary>
        private bool expired;
        /// <summary>
        /// Record whether any bar before the first break reached past the upper or the lower level;
        /// both together without a break invalidate the session.
        /// </summary>
        private bool pokedAbove;
        private bool pokedBelow;
        public TimeSpan SessionStart = new TimeSpan(9, 30, 0);
        public int OpeningBarCount = 5;
        /// <summary>
        /// StopBars, PaddingBars and StopDistanceBars are multiplied by MinTick, so they count
        /// ticks, not bars.
        /// </summary>
        public int StopBars = 2;
        public double MinRangeFactor = 0.1;
        public int PaddingBars = 4;
        public double PaddingFactor = 0.15;
        public int MaxRetestMinutes = 30;
        public TimeSpan SessionEnd = new TimeSpan(11, 0, 0);
        public double ContinuationRatio = 1.5;
        public int StopDistanceBars = 4;
        public int MaxConsecutiveBreaks = 2;
        public double MinTick = 0.25;

        private DateTime sessionDate = DateTime.MinValue;
        private double firstHigh = double.NaN;
        private double firstLow = double.NaN;
        private double rangeHigh = double.NaN;
        private double rangeLow = double.NaN;
        /// <summary>
        /// -1 means no failure yet; otherwise the number of bars since a failed or timed-out break,
        /// which keeps RupturaFalsa reported for two more bars.
        /// </summary>
        private int barsSinceFailure = -1;

        public SessionState LastState = new SessionState();

        /// <summary>
        /// Expects bars in time order with time at the bar's end; atr may be NaN or non-positive.
        /// </summary>
        public SessionState Update(SlopeWindow bar, DateTime time, double atr)
        {
            SessionState state = new SessionState();
            // The bar is taken to start one minute before time, so a bar stamped 9:31 belongs to a
            // 9:30 SessionStart.
            DateTime barTime = time.AddMinutes(-1);
            // A new session starts only on a bar whose start falls in the first minute after
            // SessionStart on a new date; if that bar is missing, the whole day returns empty
            // states.
            if (barTime.Date != sessionDate && barTime.TimeOfDay >= SessionStart && barTime.TimeOfDay < SessionStart.Add(TimeSpan.FromMinutes(1)))
            {
                ResetSession(barTime.Date);
            }

            // Before the session opens, or on any date other than the session's, an empty state is
            // stored and returned without advancing barCount.
            if (barTime.Date != sessionDate || barTime.TimeOfDay < SessionStart)
            {
                LastState = state;
                return state;
            }

            // Without a usable ATR four ticks are used instead; with MinTick 0.25 that gives 1.0.
            double atrValue = double.IsNaN(atr) || atr <= 0 ? 4 * MinTick : atr;
            // With defaults and atr 4: breakMargin = max(2*0.25, 0.1*4) = 0.5 and zonePad =
            // max(4*0.25, 0.15*4) = 1.0.
            double breakMargin = Math.Max(StopBars * MinTick, MinRangeFactor * atrValue);
            double zonePad = Math.Max(PaddingBars * MinTick, PaddingFactor * atrValue);

            state.OpenTime = sessionDate + SessionStart;
            state.ExpiryTime = sessionDate + SessionStart.Add(TimeSpan.FromMinutes(OpeningBarCount));
            state.LastUpdate = sessionDate + SessionEnd;
            barCount++;
            if (barCount == 1)
            {
                firstHigh = bar.Secondary;
                firstLow = bar.Tertiary;
            }

            // The range grows over the first OpeningBarCount bars and is fixed afterwards;
            // rangeReady turns true on the last of them.
            if (barCount <= OpeningBarCount)
            {
                rangeHigh = double.IsNaN(rangeHigh) ? bar.Secondary : Math.Max(rangeHigh, bar.Secondary);
                rangeLow = double.IsNaN(rangeLow) ? bar.Tertiary : Math.Min(rangeLow, bar.Tertiary);
            }

            bool rangeReady = barCount >= OpeningBarCount;
            // StopPrice and TargetPrice carry the first bar's extremes, HighPrice and LowPrice the
            // running range.
            state.StopPrice = firstHigh;
            state.TargetPrice = firstLow;
            state.HighPrice = rangeHigh;
            state.LowPrice = rangeLow;
            state.IsFlagged = rangeReady;
            // Counts bars after a failure; the failure bar itself sets it back to 0 further down.
            if (barsSinceFailure >= 0)
            {
                barsSinceFailure++;
            }

            // From SessionEnd onward the session is finished for the rest of the day.
            if (barTime.TimeOfDay >= SessionEnd)
            {
                expired = true;
            }

            if (expired)
            {
                state.OpenState = MpOpenState.Caducado;
                ApplyTexts(state);
                LastState = state;
                prevHigh = bar.Secondary;
                prevLow = bar.Tertiary;
                return state;
            }

            // The first bar only seeds the levels; no break can be detected on it.
            if (barCount == 1)
            {
                state.OpenState = MpOpenState.PrimeraVela;
                ApplyTexts(state);
                LastState = state;
                prevHigh = bar.Secondary;
                prevLow = bar.Tertiary;
                return state;
            }

            // In Rango mode the first bar's extremes serve as levels until the range is complete,
            // then the range's extremes do.
            bool useRange = LevelMode == MpOpenLevel.Rango && rangeReady;
            double upperLevel = useRange ? rangeHigh : firstHigh;
            double lowerLevel = useRange ? rangeLow : firstLow;
            if (breakDirection != 0)
            {
                barsSinceBreak++;
                // A break taken against the first bar before the range finished is moved onto the
                // completed range's extreme on the bar that completes it.
                if (LevelMode == MpOpenLevel.Rango && rangeReady && barCount == OpeningBarCount)
                {
                    breakLevel = breakDirection > 0 ? rangeHigh : rangeLow;
                }

                // A break fails when Quaternary ends more than zonePad on the wrong side of the
                // level; an upward break at 100 with zonePad 1.0 fails at 98.9 but not at 99.0.
                // Failure wins over a timeout.
                bool failed = breakDirection > 0 ? bar.Quaternary < breakLevel - zonePad : bar.Quaternary > breakLevel + zonePad;
                // Minutes are counted from the bar that broke, and the timeout applies only while
                // the zone has not been touched.
                bool timedOut = (time - breakTime).TotalMinutes > MaxRetestMinutes && !zoneTouched;
                if (failed)
                {
                    state.OpenState = MpOpenState.RupturaFalsa;
                    state.DetailText = Resources.StringResources.Kb();
                    barsSinceFailure = 0;
                    failedDirection = breakDirection;
                    breakDirection = 0;
                }
                else if (timedOut)
                {
                    state.OpenState = MpOpenState.Invalidado;
                    state.DetailText = Resources.StringResources.KC();
                    breakDirection = 0;
                    // A timeout clears the direction but still starts the failure counter, with
                    // failedDirection 0.
                    barsSinceFailure = 0;
                    failedDirection = 0;
                }
                else
                {
                    state.Sequence = breakDirection;
                    state.OpenPrice = breakLevel;
                    state.CloseTime = breakTime;
                    state.Rank = barsSinceBreak;
                    state.Attempts = breakCount;
                    // PeakPrice and TroughPrice bound the retest zone at breakLevel minus and plus
                    // zonePad.
                    state.PeakPrice = breakLevel - zonePad;
                    state.TroughPrice = breakLevel + zonePad;
                    // For an upward break the zone is touched when Tertiary reaches down to
                    // breakLevel + zonePad; mirrored for downward breaks.
                    bool inZone = breakDirection > 0 ? bar.Tertiary <= breakLevel + zonePad : bar.Secondary >= breakLevel - zonePad;
                    inZone = inZone && barsSinceBreak >= 1;
                    // Touch state from earlier bars only; OcultarAnticipacion needs the touch
                    // before the confirming bar.
                    bool wasInZone = zoneTouched;
                    if (inZone)
                    {
                        zoneTouched = true;
                    }

                    // For an upward break: Quaternary above Primary, above the previous bar's
                    // Secondary and above the level; mirrored downward.
                    bool closeBeyond = breakDirection > 0 ? bar.Quaternary > bar.Primary && bar.Quaternary > prevHigh && bar.Quaternary > breakLevel : bar.Quaternary < bar.Primary && bar.Quaternary < prevLow && bar.Quaternary < breakLevel;
                    // Floored at one tick so a flat bar does not divide by zero.
                    double barRange = Math.Max(MinTick, bar.Secondary - bar.Tertiary);
                    // Where the bar ended within its range, measured from the side away from the
                    // break; upward, Tertiary 100, Secondary 102, Quaternary 101.5 gives 0.75.
                    double closePosition = breakDirection > 0 ? (bar.Quaternary - bar.Tertiary) / barRange : (bar.Secondary - bar.Quaternary) / barRange;
                    // Wick on the side facing the level: below the body for an upward break, above
                    // it for a downward one.
                    double wick = breakDirection > 0 ? Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary : bar.Secondary - Math.Max(bar.Primary, bar.Quaternary);
                    // Needs a zone touch on this bar, an end at least one tick beyond the level,
                    // closePosition of at least 0.6, and either a bar moving in the break
                    // direction or a wick of at least 40% of the range.
                    bool strongRejection = inZone && ((breakDirection > 0 ? bar.Quaternary >= breakLevel + MinTick : bar.Quaternary <= breakLevel - MinTick) && closePosition >= 0.6 && (Math.Sign(bar.Quaternary - bar.Primary) == breakDirection || wick >= 0.4 * barRange));
                    // Only needs a touch on this bar and an end beyond the level, so it can fire
                    // before any closeBeyond.
                    bool anticipated = inZone && (breakDirection > 0 ? bar.Quaternary > breakLevel : bar.Quaternary < breakLevel);
                    string trigger = null;
                    // Trigger order depends on Anticipation: OcultarAnticipacion accepts only an
                    // earlier touch plus closeBeyond; Normal prefers a strong rejection, then a
                    // touch plus closeBeyond; any other mode checks the anticipated entry first,
                    // then the same two.
                    if (!signalFired)
                    {
                        if (Anticipation == MpAnticipacion.OcultarAnticipacion)
                        {
                            if (wasInZone && closeBeyond)
                            {
                                trigger = Resources.StringResources.Kc();
                            }
                        }
                        else if (Anticipation == MpAnticipacion.Normal)
                        {
                            if (strongRejection)
                            {
                                trigger = Resources.StringResources.Ir();
                            }
                            else if (zoneTouched && closeBeyond)
                            {
                                trigger = Resources.StringResources.Kc();
                            }
                        }
                        else if (anticipated)
                        {
                            trigger = Resources.StringResources.KD();
                        }
                        else if (strongRejection)
                        {
                            trigger = Resources.StringResources.Ir();
                        }
                        else if (zoneTouched && closeBeyond)
                        {
                            trigger = Resources.StringResources.Kc();
                        }
                    }

                    if (trigger != null)
                    {
                        state.OpenState = MpOpenState.RetestConfirmado;
                        state.Level = breakDirection;
                        state.IsClosed = true;
                        state.Note = trigger;
                        signalFired = true;
                        // Triggers are compared by string value, so DetailText takes its wording
                        // from the trigger kind and the break direction.
                        state.DetailText = trigger == Resources.StringResources.Ir()
                            ? breakDirection > 0 ? Resources.StringResources.KG() : Resources.StringResources.Kf()
                            : trigger == Resources.StringResources.KD()
                                ? breakDirection > 0 ? Resources.StringResources.KF() : Resources.StringResources.Ke()
                                : breakDirection > 0 ? Resources.StringResources.KE() : Resources.StringResources.Kd();
                    }
                    else if (signalFired)
                    {
                        // After the signal, later bars of the same break keep reporting
                        // RetestConfirmado without a new trigger.
                        state.OpenState = MpOpenState.RetestConfirmado;
                    }
                    else
                    {
                        state.OpenState = zoneTouched ? MpOpenState.PrecioEnZona : MpOpenState.EsperarRetest;
                    }
                }
            }

            // While the range is still forming and CheckRangeForming is set, break detection is
            // skipped, unless this bar just failed or timed out.
            if (breakDirection == 0 && CheckRangeForming && !rangeReady && state.OpenState != MpOpenState.RupturaFalsa && state.OpenState != MpOpenState.Invalidado)
            {
                state.OpenState = MpOpenState.RangoFormandose;
            }
            else if (breakDirection == 0 && InvalidationBarLimit > 0 && barCount > InvalidationBarLimit + 1 && upBreaks + downBreaks == 0 && state.OpenState != MpOpenState.RupturaFalsa)
            {
                // With no break ever taken, the session is invalidated once barCount passes
                // InvalidationBarLimit + 1; a limit of 10 triggers on bar 12.
                state.OpenState = MpOpenState.Invalidado;
                state.DetailText = Resources.StringResources.Kg() + InvalidationBarLimit + Resources.StringResources.KH();
                expired = true;
            }
            else if (breakDirection == 0 && state.OpenState != MpOpenState.RupturaFalsa && state.OpenState != MpOpenState.Invalidado)
            {
                // Pokes are recorded only until the first break of the session.
                if (upBreaks + downBreaks == 0)
                {
                    if (bar.Secondary > upperLevel)
                    {
                        pokedAbove = true;
                    }

                    if (bar.Tertiary < lowerLevel)
                    {
                        pokedBelow = true;
                    }
                }

                // If bars reached past both levels before any break and this bar's Quaternary is
                // not beyond either by breakMargin, the range is invalid and the session ends
                // here.
                if (pokedAbove && pokedBelow && upBreaks + downBreaks == 0 && !(bar.Quaternary > upperLevel + breakMargin) && !(bar.Quaternary < lowerLevel - breakMargin))
                {
                    state.OpenState = MpOpenState.Invalidado;
                    state.DetailText = Resources.StringResources.Kh();
                    expired = true;
                    ApplyTexts(state);
                    prevHigh = bar.Secondary;
                    prevLow = bar.Tertiary;
                    LastState = state;
                    return state;
                }

                // A break needs Quaternary beyond a level by breakMargin; with upper level 100 and
                // margin 0.5, 100.6 breaks up and 100.4 does not.
                int direction = bar.Quaternary > upperLevel + breakMargin ? 1 : bar.Quaternary < lowerLevel - breakMargin ? -1 : 0;
                // A side that has used up MaxConsecutiveBreaks can no longer break.
                bool canBreakUp = upBreaks < MaxConsecutiveBreaks;
                bool canBreakDown = downBreaks < MaxConsecutiveBreaks;
                if (direction > 0 && !canBreakUp)
                {
                    direction = 0;
                }

                if (direction < 0 && !canBreakDown)
                {
                    direction = 0;
                }

                if (direction != 0)
                {
                    breakDirection = direction;
                    breakLevel = direction > 0 ? upperLevel : lowerLevel;
                    breakTime = time;
                    barsSinceBreak = 0;
                    // Each new break starts its own retest tracking and signal.
                    zoneTouched = false;
                    signalFired = false;
                    breakCount++;
                    if (direction > 0)
                    {
                        upBreaks++;
                    }
                    else
                    {
                        downBreaks++;
                    }

                    state.Sequence = direction;
                    state.OpenPrice = breakLevel;
                    state.CloseTime = breakTime;
                    state.Rank = 0;
                    state.Attempts = breakCount;
                    state.DetailText = (useRange ? Resources.StringResources.Ki() : Resources.StringResources.KI()) + (direction > 0 ? Resources.StringResources.Fu() : Resources.StringResources.FU());
                    double range = Math.Max(1e-09, bar.Secondary - bar.Tertiary);
                    double body = Math.Abs(bar.Quaternary - bar.Primary);
                    // Body at least 60% of the bar's range, moving in the break direction, and
                    // ending within 1.2 ATR of the level.
                    bool strongBody = body >= 0.6 * range && Math.Sign(bar.Quaternary - bar.Primary) == direction && Math.Abs(bar.Quaternary - breakLevel) <= 1.2 * atrValue;
                    // Strict continuation is checked first and sets Note so ApplyTexts can word it
                    // apart; both continuation paths set signalFired, so no retest signal follows
                    // for this break.
                    if (UseStrictContinuation && Math.Abs(bar.Quaternary - breakLevel) <= ContinuationRatio * atrValue && Math.Sign(bar.Quaternary - bar.Primary) == direction)
                    {
                        state.OpenState = MpOpenState.Continuacion;
                        state.Level = direction;
                        state.IsClosed = false;
                        state.Note = Resources.StringResources.KJ();
                        signalFired = true;
                    }
                    else if (AllowImmediateContinuation && rangeReady && strongBody)
                    {
                        state.OpenState = MpOpenState.Continuacion;
                        state.Level = direction;
                        state.IsClosed = false;
                        signalFired = true;
                    }
                    else
                    {
                        state.OpenState = MpOpenState.EsperarRetest;
                    }
                }
                else if (bar.Secondary > upperLevel || bar.Tertiary < lowerLevel)
                {
                    // Reaching past a level without a qualifying break reports a forming break,
                    // preferring the upper side when both are exceeded.
                    state.OpenState = MpOpenState.RupturaEnFormacion;
                    state.Sequence = bar.Secondary > upperLevel ? 1 : -1;
                    state.OpenPrice = state.Sequence > 0 ? upperLevel : lowerLevel;
                }
                else if (barsSinceFailure >= 0 && barsSinceFailure <= 2)
                {
                    // On the bars where the failure counter is 1 or 2, RupturaFalsa stays reported
                    // with the failed side.
                    state.OpenState = MpOpenState.RupturaFalsa;
                    state.Sequence = failedDirection;
                }
                else if (bar.Quaternary >= upperLevel - zonePad || bar.Quaternary <= lowerLevel + zonePad)
                {
                    // Ending within zonePad of a level counts as a possible break; the upper side
                    // wins ties.
                    state.OpenState = MpOpenState.PosibleRuptura;
                    state.Sequence = bar.Quaternary >= upperLevel - zonePad ? 1 : -1;
                    state.OpenPrice = state.Sequence > 0 ? upperLevel : lowerLevel;
                }
                else
                {
                    state.OpenState = rangeReady ? MpOpenState.RangoListo : MpOpenState.RangoEsperar;
                }

                if (state.OpenState == MpOpenState.RupturaEnFormacion || state.OpenState == MpOpenState.PosibleRuptura)
                {
                    state.DetailText = Resources.StringResources.B();
                }
            }

            int dir = state.Sequence;
            // Any state with a side gets a stop beyond the first bar's opposite extreme in
            // IhSbVCloses mode, otherwise the range's, offset by StopDistanceBars ticks; upward
            // with firstLow 99 gives 99 - 4*0.25 = 98.
            if (dir != 0)
            {
                double stopBase = StopMode == MpOpenStop.IhSbVCloses
                    ? dir > 0 ? firstLow : firstHigh
                    : dir > 0 ? rangeLow : rangeHigh;
                state.ClosePrice = stopBase - dir * StopDistanceBars * MinTick;
            }

            ApplyTexts(state);
            prevHigh = bar.Secondary;
            prevLow = bar.Tertiary;
            LastState = state;
            return state;
        }

        /// <summary>
        /// Clears per-session progress for a new date; breakCount, breakLevel, breakTime and the
        /// previous-bar extremes are not cleared here.
        /// </summary>
        private void ResetSession(DateTime date)
        {
            sessionDate = date;
            barCount = 0;
            firstHigh = firstLow = rangeHigh = rangeLow = double.NaN;
            pokedAbove = pokedBelow = false;
            breakDirection = 0;
            barsSinceBreak = 0;
            zoneTouched = false;
            signalFired = false;
            upBreaks = 0;
            downBreaks = 0;
            barsSinceFailure = -1;
            failedDirection = 0;
            expired = false;
        }

        /// <summary>
        /// Fills TitleText and SubtitleText from OpenState; side follows Sequence, so 0 gets the
        /// same text as a downward side.
        /// </summary>
        private static void ApplyTexts(SessionState state)
        {
            string side = state.Sequence > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB();
            switch (state.OpenState)
            {
                case MpOpenState.PrimeraVela:
                    state.TitleText = Resources.StringResources.Kj();
                    state.SubtitleText = Resources.StringResources.KK();
                    break;
                case MpOpenState.RangoFormandose:
                    state.TitleText = Resources.StringResources.Kk();
                    state.SubtitleText = Resources.StringResources.KL();
                    break;
                case MpOpenState.RangoEsperar:
                    state.TitleText = Resources.StringResources.Kl();
                    state.SubtitleText = Resources.StringResources.KM();
                    break;
                case MpOpenState.PosibleRuptura:
                    state.TitleText = Resources.StringResources.Km();
                    state.SubtitleText = Resources.StringResources.KN() + (state.Sequence > 0 ? Resources.StringResources.Hl() : Resources.StringResources.HL()) + Resources.StringResources.Kn();
                    break;
                case MpOpenState.RupturaEnFormacion:
                    state.TitleText = Resources.StringResources.JI();
                    state.SubtitleText = Resources.StringResources.KO();
                    break;
                case MpOpenState.EsperarRetest:
                    state.TitleText = Resources.StringResources.Ko();
                    state.SubtitleText = Resources.StringResources.KP() + side.ToLowerInvariant() + Resources.StringResources.Kp();
                    break;
                case MpOpenState.PrecioEnZona:
                    state.TitleText = Resources.StringResources.KQ();
                    state.SubtitleText = Resources.StringResources.Kq();
                    break;
                case MpOpenState.RetestConfirmado:
                    // The retest title is chosen by which trigger string sits in Note.
                    state.TitleText = (state.Note == Resources.StringResources.Ir()
                        ? Resources.StringResources.Kr()
                        : state.Note == Resources.StringResources.KD()
                            ? Resources.StringResources.KR()
                            : Resources.StringResources.ek()) + side + Resources.StringResources.KS();
                    state.SubtitleText = Resources.StringResources.Ks();
                    break;
                case MpOpenState.Continuacion:
                    // Only the strict continuation carries the KJ note; the immediate one gets the
                    // other ending.
                    state.TitleText = state.Note == Resources.StringResources.KJ() ? Resources.StringResources.FW() + side + Resources.StringResources.Fw() : Resources.StringResources.FW() + side + Resources.StringResources.KT();
                    state.SubtitleText = Resources.StringResources.Kt();
                    break;
                case MpOpenState.RupturaFalsa:
                    state.TitleText = Resources.StringResources.KU();
                    state.SubtitleText = Resources.StringResources.Ku();
                    break;
                case MpOpenState.Invalidado:
                    state.TitleText = Resources.StringResources.fP();
                    state.SubtitleText = Resources.StringResources.KV();
                    break;
                case MpOpenState.Caducado:
                    state.TitleText = Resources.StringResources.Kv();
                    state.SubtitleText = Resources.StringResources.KW();
                    break;
                default:
                    state.TitleText = Resources.StringResources.B();
                    state.SubtitleText = Resources.StringResources.B();
                    break;
            }
        }
    }
}

/*
 * Turns a stream of SlopeWindow bars into directional signals, each with a stop price, using four
 * setups. BarAggregator2 merges bars into longer ones and averages their spans, and MarketMath
 * holds the shared checks. Each strategy keeps its progress in fields and moves through numbered
 * states. Its Evaluate must be called once per bar, in time order, on one bar series per instance.
 * Evaluate returns +1 or -1 on the bar that fires and 0 otherwise, and writes the stop and reason
 * text through out parameters. Status and Detail hold text from StringResources for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;

using NinjaTrader;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;

using Licensing;
using Resources;

namespace App.Protection
{
    /// <summary>Rolls incoming bars up into bars of a longer interval.</summary>
    public sealed class BarAggregator2
    {
        /// <summary>
        /// Length of each merged bar in minutes. It must be positive: TryAggregate takes the minute
        /// of day modulo this value, and zero throws DivideByZeroException.
        /// </summary>
        public int IntervalMinutes;
        /// <summary>
        /// The bar being built. Its contents only count while _hasCurrent is true; after a close
        /// the next bar overwrites it whole.
        /// </summary>
        private SlopeWindow _currentBar;
        private bool _hasCurrent;
        /// <summary>
        /// Closed merged bars, oldest first, capped at 400 by dropping the oldest. AverageRange and
        /// AverageTrueRange read only its tail, and the strategies read it directly.
        /// </summary>
        public readonly List<SlopeWindow> Completed = new List<SlopeWindow>();
        public BarAggregator2(int periodMinutes)
        {
            IntervalMinutes = periodMinutes;
        }
        /// <summary>
        /// Merges one incoming bar into the bar being built. It returns true and sets closedBar
        /// when the incoming bar's StartStamp falls on a multiple of IntervalMinutes. On false,
        /// closedBar is left as the default value, so callers must check the result before reading
        /// it.
        /// </summary>
        public bool TryAggregate(SlopeWindow bar, out SlopeWindow closedBar)
        {
            closedBar = default(SlopeWindow);
            // The first bar after a close seeds every field, including Primary, which the merge
            // branch never changes afterwards.
            if (!_hasCurrent)
            {
                _currentBar = bar;
                _hasCurrent = true;
            }
            else
            {
                // Secondary keeps the maximum, Tertiary the minimum, Quaternary the latest value,
                // Quinary the running sum, and StartStamp the latest stamp.
                _currentBar.Secondary = Math.Max(_currentBar.Secondary, bar.Secondary);
                _currentBar.Tertiary = Math.Min(_currentBar.Tertiary, bar.Tertiary);
                _currentBar.Quaternary = bar.Quaternary;
                _currentBar.Quinary += bar.Quinary;
                _currentBar.StartStamp = bar.StartStamp;
            }

            // Minute of day from the incoming bar's own stamp. With 5-minute intervals, bars
            // stamped 9:31 through 9:35 give 571 to 575, and only 575 divides by 5, so the 9:35
            // bar closes a five-bar group that includes itself.
            int minute = bar.StartStamp.Hour * 60 + bar.StartStamp.Minute;
            // A seed bar that already sits on a boundary closes at once, producing a merged bar
            // built from that one bar.
            if (minute % IntervalMinutes == 0)
            {
                closedBar = _currentBar;
                _hasCurrent = false;

                Completed.Add(closedBar);
                // Dropping index 0 keeps the list at most 400 long, so older history is lost for
                // later averages.
                if (Completed.Count > 400)
                    Completed.RemoveAt(0);

                return true;
            }
            return false;
        }
        /// <summary>
        /// Mean of Secondary minus Tertiary over the last min(n, Completed.Count) bars. For
        /// example, spans 2, 4 and 6 with n = 2 give (4 + 6) / 2 = 5. It returns NaN when nothing
        /// has closed yet, and callers test for that.
        /// </summary>
        public double AverageRange(int n)
        {
            int count = Math.Min(n, Completed.Count);
            if (count == 0) return double.NaN;
            double sum = 0;
            for (int i = Completed.Count - count; i < Completed.Count; i++)
                sum += Completed[i].Secondary - Completed[i].Tertiary;
            return sum / count;
        }

        /// <summary>
        /// Simple mean, not smoothed, of the true span of each bar. The true span widens the bar's
        /// own span to reach the previous bar's Quaternary.
        /// </summary>
        public double AverageTrueRange(int n)
        {
            // Each term needs the bar before it, so at most Completed.Count - 1 bars can take
            // part. That also keeps i - 1 at index 0 or above.
            int count = Math.Min(n, Completed.Count - 1);
            // With one closed bar this falls back to the plain span average; with none, it falls
            // back to NaN.
            if (count <= 0) return AverageRange(n);
            double sum = 0;
            for (int i = Completed.Count - count; i < Completed.Count; i++)
            {
                SlopeWindow c = Completed[i];
                double prev = Completed[i - 1].Quaternary;
                // Example: previous Quaternary 10, Secondary 12, Tertiary 11 gives max(1, max(2,
                // 1)) = 2, so a gap from the previous bar counts toward the span.
                sum += Math.Max(c.Secondary - c.Tertiary, Math.Max(Math.Abs(c.Secondary - prev), Math.Abs(c.Tertiary - prev)));
            }
            return sum / count;
        }
    }

    /// <summary>
    /// Stateless checks and formatting shared by the strategies.
    /// </summary>
    internal static class MarketMath
    {
        /// <summary>True when the bar's body in the given direction dominates its range and the range is large enough.</summary>
        public static bool IsMomentumConfirmed(SlopeWindow bar, int direction, double avgWick, double minDominance, double minDisplacement)
        {
            // Quaternary minus Primary, with its sign flipped for direction -1, so it is positive
            // only when the bar moved the requested way.
            double openness = (bar.Quaternary - bar.Primary) * direction;
            // The whole Secondary-to-Tertiary span. A zero or negative span fails the check
            // outright.
            double body = bar.Secondary - bar.Tertiary;
            // Example: direction 1, Primary 100, Quaternary 103, Secondary 104, Tertiary 99,
            // minDominance 0.6. The span is 5 and the move is 3 >= 0.6 * 5, so the move test
            // passes. When avgWick is NaN (no history yet), the size test against minDisplacement
            // is skipped.
            return body > 0 && openness >= minDominance * body && (double.IsNaN(avgWick) || body >= minDisplacement * avgWick);
        }
        /// <summary>
        /// Half-open window [start, end). When start is later than end it wraps past midnight: for
        /// 19:00 to 03:00, 23:00 and 02:59 are inside and 03:00 is not. If start equals end, no
        /// time is inside.
        /// </summary>
        public static bool IsInWindow(TimeSpan now, TimeSpan start, TimeSpan end)
        {
            return start <= end
                ? now >= start && now < end
                : now >= start || now < end;
        }
        /// <summary>
        /// Uses format text from StringResources with the invariant culture, so the decimal
        /// separator does not depend on the machine's culture.
        /// </summary>
        public static string FormatPrice(double p) { return p.ToString(StringResources.ql(), System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Breakout from an opening range, firing at most once per bar date. State 1 gathers RangeBars
    /// bars until their span fits within MaxRangeRatio * atr. State 2 holds that range while bars
    /// settle inside it. State 3 waits, after a close outside, for both momentum and volume. State
    /// 4 waits for a pullback toward the broken edge when price has run too far. State 5 ends the
    /// day, and State 0 means idle or outside the window.
    /// </summary>
    public sealed class RangeBreakoutStrategy
    {
        public int State;
        public int Direction;
        /// <summary>
        /// Once true, Evaluate returns 0 for the rest of the bar date; only a new barDate clears
        /// it.
        /// </summary>
        public bool HasFired;
        /// <summary>
        /// Average Quinary of the range bars, blended further while the range stays in state 2.
        /// Breakout bars are compared against it.
        /// </summary>
        private double _rangeVolume;
        /// <summary>
        /// _barsInState counts bars since entering state 3 or 4; _followStreak counts consecutive
        /// bars whose Quaternary is beyond Primary in Direction.
        /// </summary>
        private int _barsInState, _followStreak;
        /// <summary>
        /// Both flags persist across bars in state 3, so momentum and volume may show up on
        /// different bars.
        /// </summary>
        private bool _momentumSeen, _volumeSeen;

        public TimeSpan WindowStart = new TimeSpan(9, 30, 0);
        public TimeSpan WindowEnd = new TimeSpan(11, 0, 0);
        public int RangeBars = 6;
        public double MaxRangeRatio = 3.0;
        public double MomentumRatio = 0.60;
        public double MinDriftRatio = 1.00;
        public double StrengthMultiple = 1.5;
        public int MaxStateBars = 3;
        public int MaxFollowBars = 10;
        public double MaxEntryDistance = 1.5;

        /// <summary>
        /// NaN until state 1 locks a range. Reset sets them back to NaN.
        /// </summary>
        public double RangeHigh = double.NaN, RangeLow = double.NaN;
        public string Status = StringResources.B();
        public string Detail = StringResources.B();

        /// <summary>
        /// Recent bars for range building, capped at 30, so a RangeBars value above 30 could never
        /// be reached.
        /// </summary>
        private readonly List<SlopeWindow> _recent = new List<SlopeWindow>();
        private DateTime _lastSessionDate = DateTime.MinValue;

        /// <summary>
        /// Returns to range building (state 1) and clears the direction, counters and range.
        /// keepFired = true keeps the once-per-day block in place.
        /// </summary>
        private void Reset(bool keepFired)
        {
            State = 1;
            Direction = 0;
            RangeHigh = RangeLow = double.NaN;
            _recent.Clear();
            _barsInState = 0;
            _momentumSeen = _volumeSeen = false;
            _followStreak = 0;
            if (!keepFired)
                HasFired = false;
        }

        /// <summary>
        /// Advances the state machine by one bar and returns +1, -1 or 0. atr and tickSize size the
        /// range limits and stop buffer; orderFlow only matters when requireFlow is true. On a
        /// signal, stopNt8 and reason are filled; otherwise stopNt8 is NaN.
        /// </summary>
        public int Evaluate(SlopeWindow bar, TimeSpan barTimeOfDay, DateTime barDate,
                            double atr, double tickSize, double orderFlow, bool requireFlow,
                            out double stopNt8, out string reason)
        {
            stopNt8 = double.NaN;
            reason = StringResources.B();

            // The first bar of a new date clears everything, including HasFired. State is then set
            // to 0 so the first bar inside the window starts a fresh range at the Reset(true)
            // below.
            if (barDate != _lastSessionDate)
            {
                _lastSessionDate = barDate;
                Reset(false);
                State = 0;
                Status = StringResources.B();
            }

            // After a signal or a state 4 timeout, nothing more happens until the date changes.
            if (HasFired)
            {
                return 0;
            }

            if (barTimeOfDay < WindowStart || barTimeOfDay >= WindowEnd)
            {
                // At or after WindowEnd an active setup is dropped with an end-of-window status.
                // Bars before WindowStart only clear the status when idle.
                if (State > 0 && barTimeOfDay >= WindowEnd)
                {
                    State = 0;
                    Status = StringResources.qM() + WindowEnd.ToString(StringResources.kz(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aN();
                }
                else if (State == 0)
                {
                    Status = StringResources.B();
                }
                return 0;
            }

            // Entering the window from idle starts range building; HasFired is already false from
            // the date change.
            if (State == 0)
                Reset(true);

            // Stop distance past the range edge. For example, tickSize 0.25 and atr 5 give
            // max(0.5, 1.0) = 1.0.
            double stopBuffer = Math.Max(2.0 * tickSize, 0.2 * atr);

            if (State == 1)
            {
                _recent.Add(bar);
                // Only the newest 30 bars are kept; the range uses the last RangeBars of them.
                if (_recent.Count > 30) _recent.RemoveAt(0);
                Detail = StringResources.qm() + RangeBars + StringResources.bB();

                if (_recent.Count >= RangeBars)
                {
                    var range = _recent.Skip(_recent.Count - RangeBars).ToList();
                    double hi = range.Max(x => x.Secondary), lo = range.Min(x => x.Tertiary);
                    // The range is accepted only if it is tight. With RangeBars 6 and atr 4, the
                    // highest Secondary minus the lowest Tertiary of the last six bars must be at
                    // most 12; otherwise the window slides on the next bar.
                    if (hi - lo <= MaxRangeRatio * atr)
                    {
                        RangeHigh = hi; RangeLow = lo;
                        // Average Quinary of the range bars; it becomes the volume baseline for
                        // the breakout test.
                        _rangeVolume = range.Average(x => x.Quinary);
                        State = 2;
                        Status = StringResources.qN() + MarketMath.FormatPrice(RangeLow) + StringResources.dr() + MarketMath.FormatPrice(RangeHigh) + StringResources.aN();
                        Detail = StringResources.qn();
                        return 0;
                    }
                }
                Status = StringResources.qO();
                return 0;
            }

            if (State == 2)
            {
                // A Quaternary exactly on an edge still counts as inside.
                bool inside = bar.Quaternary <= RangeHigh && bar.Quaternary >= RangeLow;
                if (inside)
                {
                    double hi = Math.Max(RangeHigh, bar.Secondary);
                    double lo = Math.Min(RangeLow, bar.Tertiary);
                    // Inside bars may widen the range, but only while the span stays within 1.2
                    // times the state 1 limit. A wider bar leaves the range unchanged.
                    if (hi - lo <= MaxRangeRatio * atr * 1.2)
                    {
                        RangeHigh = hi; RangeLow = lo;
                        // The volume baseline moves 15% toward each inside bar's Quinary.
                        _rangeVolume = _rangeVolume * 0.85 + bar.Quinary * 0.15;
                    }
                    // Marks bars reaching into the top or bottom 20% of the range; this only
                    // changes the status text.
                    bool nearEdge = bar.Secondary > RangeHigh - 0.2 * (RangeHigh - RangeLow) || bar.Tertiary < RangeLow + 0.2 * (RangeHigh - RangeLow);
                    Status = nearEdge ? StringResources.qP() : StringResources.qo() + MarketMath.FormatPrice(RangeLow) + StringResources.dr() + MarketMath.FormatPrice(RangeHigh) + StringResources.aN();
                    Detail = StringResources.qp();
                    return 0;
                }
                // Direction comes from which side Quaternary closed on. There is no return here,
                // so the same bar is processed by the state 3 block below and counts as its first
                // bar.
                Direction = bar.Quaternary > RangeHigh ? 1 : -1;
                State = 3;
                _barsInState = 0;
                _momentumSeen = _volumeSeen = false;
                _followStreak = 0;
            }

            if (State == 3)
            {
                _barsInState++;
                // The edge that was broken; entry distance is measured from it.
                double breakLevel = Direction > 0 ? RangeHigh : RangeLow;

                // Closed back inside the range
                if (Direction > 0 ? bar.Quaternary < RangeHigh : bar.Quaternary > RangeLow)
                {
                    Status = StringResources.qQ();
                    Detail = StringResources.B();
                    // Falling back inside discards the range entirely. State 1 must build a new
                    // one from fresh bars, while HasFired stays as it was.
                    Reset(true);
                    return 0;
                }

                // Any bar not moving in Direction, including a flat one, restarts the streak.
                if ((bar.Quaternary - bar.Primary) * Direction > 0)
                    _followStreak++;
                else
                    _followStreak = 0;

                // Strong means the directional move covers at least MomentumRatio of the bar's
                // span and at least MinDriftRatio * atr. Two follow-through bars in a row also
                // count as momentum.
                bool strong = (bar.Quaternary - bar.Primary) * Direction >= MomentumRatio * (bar.Secondary - bar.Tertiary)
                              && (bar.Quaternary - bar.Primary) * Direction >= MinDriftRatio * atr;
                if (strong || _followStreak >= 2)
                    _momentumSeen = true;

                // Volume must reach StrengthMultiple times the range baseline, with the baseline
                // floored at 1. When requireFlow is set, orderFlow must also have the same sign as
                // Direction.
                if (bar.Quinary >= StrengthMultiple * Math.Max(1.0, _rangeVolume))
                {
                    if (!requireFlow || orderFlow * Direction > 0)
                        _volumeSeen = true;
                }

                if (_momentumSeen && _volumeSeen)
                {
                    double distance = (bar.Quaternary - breakLevel) * Direction;
                    // Entry is taken only if Quaternary is within MaxEntryDistance * atr of the
                    // broken edge. With atr 4 and the default 1.5, that means at most 6 beyond it.
                    if (distance <= MaxEntryDistance * atr)
                    {
                        // The stop goes beyond the opposite range edge. For a long with RangeLow
                        // 100 and buffer 1, the stop is 100 - 1 = 99.
                        stopNt8 = (Direction > 0 ? RangeLow : RangeHigh) - Direction * stopBuffer;
                        HasFired = true;
                        State = 5;
                        reason = StringResources.qq() + MarketMath.FormatPrice(RangeLow) + StringResources.dr() + MarketMath.FormatPrice(RangeHigh) + StringResources.qR() + (requireFlow ? StringResources.qS() : StringResources.qr());
                        Status = Direction > 0 ? StringResources.qT() : StringResources.qs();
                        return Direction;
                    }
                    // Momentum and volume are confirmed but price is too far out, so the strategy
                    // waits in state 4 for a pullback toward the edge.
                    State = 4;
                    _barsInState = 0;
                    Status = StringResources.qt();
                    Detail = StringResources.qU();
                    return 0;
                }

                // Timeout counts the breakout bar. With MaxStateBars 3, the fourth bar in state 3
                // without confirmation restarts range building.
                if (_barsInState > MaxStateBars)
                {
                    Status = !_momentumSeen ? StringResources.qV() : StringResources.qu();
                    Detail = StringResources.B();
                    Reset(true);
                    return 0;
                }

                Status = !_momentumSeen ? StringResources.qW() + (Direction > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.qw() : StringResources.qv();
                Detail = !_momentumSeen ? StringResources.mH() : StringResources.qX();
                return 0;
            }

            if (State == 4)
            {
                _barsInState++;
                double breakLevel = Direction > 0 ? RangeHigh : RangeLow;

                // Closing back inside the range drops the retest wait the same way as in state 3.
                if (Direction > 0 ? bar.Quaternary < RangeHigh : bar.Quaternary > RangeLow)
                {
                    Status = StringResources.qx();
                    Reset(true);
                    return 0;
                }

                // A retest means the bar reached within 0.5 * atr of the broken edge, from the
                // breakout side. It fires only if the bar also moved in Direction.
                bool retest = Direction > 0 ? bar.Tertiary <= breakLevel + 0.5 * atr : bar.Secondary >= breakLevel - 0.5 * atr;
                if (retest && (bar.Quaternary - bar.Primary) * Direction > 0)
                {
                    stopNt8 = (Direction > 0 ? RangeLow : RangeHigh) - Direction * stopBuffer;
                    HasFired = true;
                    State = 5;
                    reason = StringResources.qY();
                    Status = Direction > 0 ? StringResources.qZ() : StringResources.qy();
                    return Direction;
                }

                // If no retest comes within MaxFollowBars, the day is ended without a signal by
                // marking HasFired.
                if (_barsInState > MaxFollowBars)
                {
                    Status = StringResources.qz();
                    HasFired = true;
                    State = 5;
                    return 0;
                }
                return 0;
            }

            return 0;
        }
    }

    /// <summary>
    /// Pullback to a Level taken at SessionStart, in a session that may wrap past midnight. State 1
    /// waits for a move away from Level; state 2 waits for a pullback near it; state 3 waits for a
    /// bar closing back in Direction; state 4 waits for a close beyond that bar. State 9 is
    /// finished for the session, and State 0 means outside the session.
    /// </summary>
    public sealed class ReversalStrategy
    {
        public int State;
        public int Direction;
        public bool JustArmed;
        public bool IsFinished;
        /// <summary>
        /// The farthest Tertiary (long) or Secondary (short) reached since the pullback began. The
        /// stop is placed beyond it.
        /// </summary>
        private double _pullbackExtreme;
        /// <summary>
        /// Secondary and Tertiary of the confirming bar; state 4 fires when Quaternary closes
        /// beyond the one in Direction.
        /// </summary>
        private double _triggerHigh;
        private double _triggerLow;
        private int _barsInState;
        /// <summary>
        /// Number of times Quaternary changed side of Level during the session; bars closing
        /// exactly on Level do not count.
        /// </summary>
        private int _flips;
        /// <summary>
        /// Failed setups this session; reaching MaxFailures finishes the session.
        /// </summary>
        private int _failures;
        /// <summary>
        /// Side of Level of the last bar that closed off it: 1 above, -1 below, 0 unknown.
        /// </summary>
        private int _side;

        public TimeSpan SessionStart = new TimeSpan(19, 0, 0);
        public TimeSpan SessionEnd = new TimeSpan(3, 0, 0);
        public double EntryDistance = 0.3;
        public double RetraceDistance = 0.25;
        public double MaxOvershootRatio = 1.5;
        public int StopMultiple = 2;
        public int MaxFlips = 3;
        public int MaxRetraceBars = 5;
        public int MaxPullbackBars = 5;
        public int MaxFailures = 2;
        public bool AllowOpposite = true;
        /// <summary>
        /// NaN until a bar stamped exactly at SessionStart arrives, and set back to NaN once a bar
        /// falls outside the session.
        /// </summary>
        public double Level = double.NaN;
        public string Status = StringResources.B();
        public string Detail = StringResources.B();

        /// <summary>
        /// Back to state 1 for a new attempt. Level, flips and failures are kept.
        /// </summary>
        private void Rearm()
        {
            State = 1;
            Direction = 0;
            _barsInState = 0;
        }

        /// <summary>
        /// Records a failed attempt and either rearms or, after MaxFailures, finishes the session
        /// in state 9. Callers return 0 right after it.
        /// </summary>
        private void Fail(string why)
        {
            Status = StringResources.RA() + why;
            Detail = StringResources.B();
            _failures++;
            if (_failures >= MaxFailures)
            {
                IsFinished = true;
                State = 9;
                return;
            }
            Rearm();
        }

        /// <summary>
        /// Advances by one bar. It returns Direction on the firing bar and 0 otherwise; stopPrice
        /// and reason are only filled when it fires. When AllowOpposite is true, an opposingSignal
        /// equal to -Direction cancels the trigger. JustArmed is true only on the bar that
        /// completes the pullback.
        /// </summary>
        public int Evaluate(SlopeWindow bar, TimeSpan barTimeOfDay, double atr, double tickSize, int opposingSignal,
                            out double stopPrice, out string reason)
        {
            stopPrice = double.NaN;
            reason = StringResources.B();
            JustArmed = false;

            // Needs an exact time match: if no bar carries SessionStart, Level stays NaN and
            // nothing happens that session. Level is the Primary of that bar.
            if (barTimeOfDay == SessionStart)
            {
                Level = bar.Primary;
                IsFinished = false;
                _failures = 0;
                _flips = 0;
                _side = bar.Quaternary > Level ? 1 : bar.Quaternary < Level ? -1 : 0;
                Rearm();
                Status = StringResources.Ra() + MarketMath.FormatPrice(Level) + StringResources.RB();
                Detail = StringResources.Rb();
                return 0;
            }

            if (double.IsNaN(Level))
            {
                Status = StringResources.B();
                return 0;
            }

            // The session test wraps midnight: with the defaults 19:00 to 03:00, bars from 03:00
            // up to 19:00 reset to state 0.
            if (!MarketMath.IsInWindow(barTimeOfDay, SessionStart, SessionEnd))
            {
                Level = double.NaN;
                State = 0;
                Status = StringResources.B();
                Detail = StringResources.B();
                return 0;
            }

            // A missing or non-positive atr skips the bar without changing state or counters.
            if (atr <= 0 || double.IsNaN(atr))
                return 0;

            int side = bar.Quaternary > Level ? 1 : bar.Quaternary < Level ? -1 : 0;
            // Flips are counted before the finished check, so they keep accruing after a session
            // ends.
            if (side != 0 && _side != 0 && side != _side)
                _flips++;
            if (side != 0)
                _side = side;

            if (IsFinished)
                return 0;

            // Price crossing Level MaxFlips times (default 3) ends the session.
            if (_flips >= MaxFlips)
            {
                IsFinished = true;
                State = 9;
                Status = StringResources.RC() + MarketMath.FormatPrice(Level) + StringResources.Rc();
                Detail = StringResources.B();
                return 0;
            }

            // Distances scale with atr. With atr 10, retrace is 2.5, and the move away in state 1
            // must be EntryDistance * 10 = 3.
            double retrace = RetraceDistance * atr;
            double stopOffset = StopMultiple * tickSize;

            if (State == 1)
            {
                // A long setup needs Secondary at least EntryDistance * atr above Level and
                // Quaternary above Level; a short setup is the mirror. If both hold, up wins.
                bool up = bar.Secondary - Level >= EntryDistance * atr && bar.Quaternary > Level;
                bool down = Level - bar.Tertiary >= EntryDistance * atr && bar.Quaternary < Level;
                if (up || down)
                {
                    Direction = up ? 1 : -1;
                    State = 2;
                    _barsInState = 0;
                    Status = StringResources.RD() + (Direction > 0 ? StringResources.bw() : StringResources.bv()) + StringResources.Rd() + MarketMath.FormatPrice(Level) + StringResources.RE();
                    Detail = StringResources.Re();
                    return 0;
                }
                Status = StringResources.Ra() + MarketMath.FormatPrice(Level) + StringResources.RF() + MarketMath.FormatPrice(EntryDistance) + StringResources.Bx();
                Detail = StringResources.Rb();
                return 0;
            }

            if (State == 2)
            {
                // The pullback has touched when the bar comes within retrace of Level from the
                // Direction side; until then the state stays 2 with no timeout.
                bool touched = Direction > 0 ? bar.Tertiary <= Level + retrace : bar.Secondary >= Level - retrace;
                if (!touched)
                {
                    Status = StringResources.Rf() + (Direction > 0 ? StringResources.Rg() : StringResources.RG()) + StringResources.RH() + MarketMath.FormatPrice(Level) + StringResources.RE();
                    return 0;
                }

                // The setup is broken if Quaternary closes more than retrace past Level on the
                // wrong side, or the extreme goes past twice that. With Level 100 and retrace 2.5,
                // a long breaks on Quaternary below 97.5 or Tertiary below 95.
                bool broken = Direction > 0
                    ? bar.Quaternary < Level - retrace || bar.Tertiary < Level - 2.0 * retrace
                    : bar.Quaternary > Level + retrace || bar.Secondary > Level + 2.0 * retrace;
                if (broken)
                {
                    Fail(StringResources.Rh());
                    return 0;
                }

                JustArmed = true;
                State = 3;
                _barsInState = 0;
                // The pullback extreme starts from this touching bar; _triggerHigh is NaN until a
                // confirming bar sets it.
                _pullbackExtreme = Direction > 0 ? bar.Tertiary : bar.Secondary;
                _triggerHigh = double.NaN;
                Status = StringResources.RI() + MarketMath.FormatPrice(Level) + StringResources.Ri();
                Detail = StringResources.RJ();
                // If the touching bar itself closes in Direction and beyond Level, it serves as
                // the confirming bar and the setup goes straight to state 4.
                if ((bar.Quaternary - bar.Primary) * Direction > 0 && (bar.Quaternary - Level) * Direction > 0)
                {
                    State = 4;
                    _triggerHigh = bar.Secondary;
                    _triggerLow = bar.Tertiary;
                    Status = StringResources.Rj();
                    Detail = StringResources.RK();
                }
                return 0;
            }

            if (State == 3 || State == 4)
            {
                _barsInState++;
                // The pullback extreme keeps moving with every bar in states 3 and 4, so the stop
                // follows the deepest point of the pullback.
                _pullbackExtreme = Direction > 0 ? Math.Min(_pullbackExtreme, bar.Tertiary) : Math.Max(_pullbackExtreme, bar.Secondary);

                // Same break test as in state 2, applied on every bar while waiting.
                if (Direction > 0
                    ? bar.Quaternary < Level - retrace || bar.Tertiary < Level - 2.0 * retrace
                    : bar.Quaternary > Level + retrace || bar.Secondary > Level + 2.0 * retrace)
                {
                    Fail(StringResources.Rk());
                    return 0;
                }

                if (State == 3)
                {
                    if ((bar.Quaternary - bar.Primary) * Direction > 0 && (bar.Quaternary - Level) * Direction > 0)
                    {
                        State = 4;
                        _barsInState = 0;
                        _triggerHigh = bar.Secondary;
                        _triggerLow = bar.Tertiary;
                        Status = StringResources.Rj();
                        Detail = StringResources.RK();
                        return 0;
                    }
                    // With no confirming bar after more than MaxRetraceBars bars, the attempt
                    // fails.
                    if (_barsInState > MaxRetraceBars)
                        Fail(StringResources.RL());
                    return 0;
                }

                // The bar must close beyond Level and beyond the confirming bar's Secondary (long)
                // or Tertiary (short). A confirming bar that merely reaches past it does not
                // count.
                bool triggered = Direction > 0
                    ? bar.Quaternary > Level && bar.Quaternary > _triggerHigh
                    : bar.Quaternary < Level && bar.Quaternary < _triggerLow;
                if (triggered)
                {
                    // A trigger too far from Level fails. With atr 10 and ratio 1.5, a long
                    // trigger more than 15 above Level is rejected.
                    if ((bar.Quaternary - Level) * Direction > MaxOvershootRatio * atr)
                    {
                        Fail(StringResources.Rl());
                        return 0;
                    }
                    if (AllowOpposite && opposingSignal == -Direction)
                    {
                        Fail(StringResources.RM());
                        return 0;
                    }
                    // Example: long, pullback extreme 99.5, tickSize 0.25, StopMultiple 2 gives a
                    // stop of 99.0.
                    stopPrice = _pullbackExtreme - Direction * stopOffset;
                    IsFinished = true;
                    State = 9;
                    reason = StringResources.Rm() + MarketMath.FormatPrice(Level) + StringResources.RN();
                    Status = Direction > 0 ? StringResources.RO() : StringResources.Rn();
                    return Direction;
                }

                // State 4 times out after more than MaxPullbackBars bars, counted from the
                // confirming bar.
                if (_barsInState > MaxPullbackBars)
                    Fail(StringResources.Ro());
                return 0;
            }

            return 0;
        }
    }

    /// <summary>
    /// Trades breaks and rejections of levels built from the last RangeBars completed 15-minute
    /// merged bars before the window opens. Signals are judged only on closed AggregateMinutes
    /// merged bars. Each of the two levels can produce at most one signal per bar date.
    /// </summary>
    public sealed class RangeRetestStrategy
    {
        /// <summary>
        /// Set once a level has produced a signal; cleared when the first in-window bar of a new
        /// date rebuilds the levels.
        /// </summary>
        private bool _upperUsed;
        private bool _lowerUsed;
        /// <summary>
        /// Merges bars into AggregateMinutes bars; it is rebuilt with empty history when
        /// AggregateMinutes changes.
        /// </summary>
        private BarAggregator2 _aggregator;

        public TimeSpan WindowStart = new TimeSpan(9, 30, 0);
        public TimeSpan WindowEnd = new TimeSpan(11, 0, 0);
        public int RangeBars = 8;
        public int AggregateMinutes = 5;
        public double MinDriftRatio = 0.6;
        public double MinStrengthRatio = 1.2;
        public double RetestTolerance = 1.5;
        public double UpperLevel = double.NaN;
        public double LowerLevel = double.NaN;
        public string Status = StringResources.B();
        public string Detail = StringResources.B();
        /// <summary>
        /// Always merges into 15-minute bars; its Completed list supplies UpperLevel and
        /// LowerLevel.
        /// </summary>
        public readonly BarAggregator2 RangeAggregator = new BarAggregator2(15);
        private DateTime _lastSessionDate = DateTime.MinValue;

        /// <summary>
        /// Advances by one bar and returns +1, -1 or 0. On a signal, stopPrice, levelPrice and
        /// reason are filled; otherwise they stay NaN and empty.
        /// </summary>
        public int Evaluate(SlopeWindow bar, TimeSpan barTimeOfDay, DateTime barDate, double tickSize,
                            out double stopPrice, out double levelPrice, out string reason)
        {
            stopPrice = double.NaN;
            levelPrice = double.NaN;
            reason = StringResources.B();

            if (_aggregator == null || _aggregator.IntervalMinutes != AggregateMinutes)
                _aggregator = new BarAggregator2(AggregateMinutes);

            SlopeWindow rangeBar;
            // Both aggregators are fed every bar, even outside the window, so history exists when
            // the window opens.
            RangeAggregator.TryAggregate(bar, out rangeBar);
            SlopeWindow aggBar;
            bool closed = _aggregator.TryAggregate(bar, out aggBar);

            // The levels are built on the first bar of a date at or after WindowStart. Aggregation
            // runs first, so a 15-minute bar that closes at 9:30 (570 % 15 == 0) is included.
            if (barDate != _lastSessionDate && barTimeOfDay >= WindowStart)
            {
                _lastSessionDate = barDate;
                _upperUsed = _lowerUsed = false;
                List<SlopeWindow> bars = RangeAggregator.Completed;
                // With RangeBars 8 this takes up to the last eight 15-minute bars. With no
                // completed bars yet, the previous levels, or NaN, are kept.
                int count = Math.Min(RangeBars, bars.Count);
                if (count > 0)
                {
                    UpperLevel = bars.Skip(bars.Count - count).Max(x => x.Secondary);
                    LowerLevel = bars.Skip(bars.Count - count).Min(x => x.Tertiary);
                }
            }

            // Before any levels exist, outside the window, or on a date not yet anchored, the bar
            // returns 0. After WindowEnd on the anchored date, the status shows the end of the
            // window.
            if (barTimeOfDay < WindowStart || barTimeOfDay >= WindowEnd || barDate != _lastSessionDate || double.IsNaN(UpperLevel))
            {
                Status = barTimeOfDay >= WindowEnd && barDate == _lastSessionDate ? StringResources.RP() : StringResources.B();
                return 0;
            }

            Status = StringResources.Rp() + MarketMath.FormatPrice(UpperLevel) + StringResources.RQ() + MarketMath.FormatPrice(LowerLevel) + StringResources.Rq() + AggregateMinutes + StringResources.RR();
            Detail = StringResources.Rr() + AggregateMinutes + StringResources.RS();

            // Signals only come from the bar that closes an AggregateMinutes bar; tryTrigger reads
            // aggBar, which is only set on a close.
            if (!closed)
                return 0;

            // Both averages come from the short-interval aggregator: the 12-bar mean span feeds
            // the momentum size test, and the 14-bar true span sizes the tolerance and stop.
            double avgRange = _aggregator.AverageRange(12);
            double range = _aggregator.AverageTrueRange(14);
            // Example: tickSize 0.25 and a true span of 3 give max(0.5, 0.3) = 0.5.
            double stopOffset = Math.Max(2.0 * tickSize, 0.1 * range);
            double triggerStop = double.NaN;
            double triggerLevel = double.NaN;
            string summary = StringResources.B();

            Func<int, double, string, int> tryTrigger = (direction, level, label) =>
            {
                // Rejects the setup when aggBar's Quaternary ended more than RetestTolerance true
                // spans from the level. The level stays unused, so a later bar may still trigger
                // it.
                if (Math.Abs(aggBar.Quaternary - level) > RetestTolerance * range)
                {
                    Status = StringResources.CBG();
                    return 0;
                }
                // The stop goes beyond the merged bar's own extreme on the far side: below
                // Tertiary for longs, above Secondary for shorts.
                triggerStop = (direction > 0 ? aggBar.Tertiary : aggBar.Secondary) - direction * stopOffset;
                triggerLevel = level;
                summary = label + StringResources.mw() + (level == UpperLevel ? StringResources.Hl() : StringResources.HL()) + StringResources.CBg() + MarketMath.FormatPrice(level) + StringResources.CBH() + AggregateMinutes + StringResources.RR();
                // The used flag is chosen by comparing against UpperLevel, so the level that fired
                // is consumed whichever direction it traded.
                if (level == UpperLevel)
                    _upperUsed = true;
                else
                    _lowerUsed = true;
                Status = direction > 0 ? StringResources.CBI() : StringResources.CBh();
                return direction;
            };

            int signal = 0;
            // Checked in order, first match only: a close above UpperLevel with long momentum; a
            // close below LowerLevel with short momentum; a bar that reaches above UpperLevel but
            // closes back under it with short momentum; and a bar that reaches below LowerLevel
            // but closes back over it with long momentum.
            if (!_upperUsed && aggBar.Quaternary > UpperLevel && MarketMath.IsMomentumConfirmed(aggBar, 1, avgRange, MinDriftRatio, MinStrengthRatio))
                signal = tryTrigger(1, UpperLevel, StringResources.Rs());
            else if (!_lowerUsed && aggBar.Quaternary < LowerLevel && MarketMath.IsMomentumConfirmed(aggBar, -1, avgRange, MinDriftRatio, MinStrengthRatio))
                signal = tryTrigger(-1, LowerLevel, StringResources.Rs());
            else if (!_upperUsed && aggBar.Secondary > UpperLevel && aggBar.Quaternary < UpperLevel && MarketMath.IsMomentumConfirmed(aggBar, -1, avgRange, MinDriftRatio, MinStrengthRatio))
                signal = tryTrigger(-1, UpperLevel, StringResources.RT());
            else if (!_lowerUsed && aggBar.Tertiary < LowerLevel && aggBar.Quaternary > LowerLevel && MarketMath.IsMomentumConfirmed(aggBar, 1, avgRange, MinDriftRatio, MinStrengthRatio))
                signal = tryTrigger(1, LowerLevel, StringResources.RT());

            if (signal != 0)
            {
                stopPrice = triggerStop;
                levelPrice = triggerLevel;
                reason = summary;
            }
            return signal;
        }
    }

    /// <summary>
    /// Detects a run of same-sign merged bars, then trades against that run when price returns to
    /// the zone it left. State 1 marks a found run and waits for the return; state 2 waits for a
    /// turning bar in the zone; state 3 waits for a close beyond that bar. The signal returned is
    /// -Direction, and State 0 is idle.
    /// </summary>
    public sealed class TrendContinuationStrategy
    {
        public int State;
        public int Direction;
        private int _barsInState;
        private double _impulseExtreme;
        private double _pullbackExtreme;
        private double _triggerHigh;
        private double _triggerLow;
        /// <summary>
        /// Merges bars into AggregateMinutes bars, at least 1, and is rebuilt with empty history
        /// when AggregateMinutes changes.
        /// </summary>
        private BarAggregator2 _aggregator;

        public TimeSpan WindowStart = new TimeSpan(9, 45, 0);
        public TimeSpan WindowEnd = new TimeSpan(15, 30, 0);
        public int AggregateMinutes = 5;
        public int MinImpulseBars = 3;
        public int TrendLookbackBars = 2;
        public int MaxStateBars = 12;
        public int MaxRetraceBars = 3;
        public int StopBufferMultiple = 2;
        public double MinImpulseRatio = 0.5;
        public bool AllowReentry = true;
        /// <summary>
        /// Span of the TrendLookbackBars bars just before the run; they are only recomputed for a
        /// new run or a change of direction.
        /// </summary>
        public double impulseHigh = double.NaN;
        public double impulseLow = double.NaN;
        /// <summary>
        /// Set to impulseHigh for Direction 1 and impulseLow for Direction -1; only written here.
        /// </summary>
        public double trendLevel = double.NaN;
        public string Status = StringResources.B();
        public string Detail = StringResources.B();

        /// <summary>
        /// Advances by one bar and returns +1, -1 or 0. If AllowReentry is true, entryCount and
        /// lastDirection can cancel a signal. referencePrice only changes the reason text.
        /// stopPrice is filled only on a signal.
        /// </summary>
        public int Evaluate(SlopeWindow bar, TimeSpan barTimeOfDay, double tickSize, int entryCount, int lastDirection, double referencePrice,
                            out double stopPrice, out string reason)
        {
            stopPrice = double.NaN;
            reason = StringResources.B();

            if (_aggregator == null || _aggregator.IntervalMinutes != AggregateMinutes)
                _aggregator = new BarAggregator2(Math.Max(1, AggregateMinutes));

            SlopeWindow aggBar;
            bool closed = _aggregator.TryAggregate(bar, out aggBar);

            // Outside the window any setup is dropped, but the aggregator above has still taken
            // the bar.
            if (barTimeOfDay < WindowStart || barTimeOfDay >= WindowEnd)
            {
                if (State != 0)
                {
                    State = 0;
                    Status = StringResources.B();
                    Detail = StringResources.B();
                }
                return 0;
            }

            if (!closed)
                return 0;

            List<SlopeWindow> bars = _aggregator.Completed;
            double atr = _aggregator.AverageTrueRange(14);
            // Needs enough history for the run, the lookback and the true-span average. With
            // defaults, at least 3 + 2 + 2 = 7 closed merged bars and a positive true span.
            if (bars.Count < MinImpulseBars + TrendLookbackBars + 2 || double.IsNaN(atr) || atr <= 0)
                return 0;

            double stopBuffer = StopBufferMultiple * tickSize;

            // run counts trailing closed bars, starting with aggBar (the last entry in Completed),
            // whose Quaternary-minus-Primary has the same sign. Signs + + - + + + give run 3; a
            // flat aggBar gives 0.
            int run = 0;
            int sign = Math.Sign(aggBar.Quaternary - aggBar.Primary);
            if (sign != 0)
            {
                for (int i = bars.Count - 1; i >= 0 && Math.Sign(bars[i].Quaternary - bars[i].Primary) == sign; i--)
                    run++;
            }

            // The run must be long enough and must leave TrendLookbackBars earlier bars, so the
            // lookback loop stays at index 0 or above.
            if (run >= MinImpulseBars && bars.Count - run - TrendLookbackBars >= 0)
            {
                int start = bars.Count - run;
                // The run's move runs from the first run bar's Primary to aggBar's Quaternary,
                // signed. With atr 4 and ratio 0.5 it must be at least 2.
                double move = (aggBar.Quaternary - bars[start].Primary) * sign;
                if (move >= MinImpulseRatio * atr)
                {
                    // A run in the same direction while in state 2 or 3 falls through to the
                    // pullback logic instead of restarting the setup.
                    bool fresh = State == 0 || sign != Direction;
                    if (fresh || State == 1)
                    {
                        if (fresh)
                        {
                            // The zone is the widest Secondary and Tertiary of the bars just
                            // before the run began.
                            double hi = double.MinValue;
                            double lo = double.MaxValue;
                            for (int j = start - TrendLookbackBars; j < start; j++)
                            {
                                hi = Math.Max(hi, bars[j].Secondary);
                                lo = Math.Min(lo, bars[j].Tertiary);
                            }
                            impulseHigh = hi;
                            impulseLow = lo;
                        }
                        Direction = sign;
                        State = 1;
                        _barsInState = 0;
                        // Running extreme of the impulse; it is updated in state 1 but not read
                        // elsewhere here.
                        _impulseExtreme = Direction > 0 ? aggBar.Secondary : aggBar.Tertiary;
                        trendLevel = Direction > 0 ? impulseHigh : impulseLow;
                        Status = StringResources.Rt() + (Direction > 0 ? StringResources.bw() : StringResources.bv()) + StringResources.RU() + MarketMath.FormatPrice(impulseLow) + StringResources.dr() + MarketMath.FormatPrice(impulseHigh) + StringResources.Ru();
                        Detail = StringResources.RV();
                        return 0;
                    }
                }
            }

            if (State == 0)
            {
                Status = StringResources.B();
                return 0;
            }

            // Counts every closed bar after the run bar; more than MaxStateBars in any state drops
            // the setup.
            _barsInState++;
            if (_barsInState > MaxStateBars)
            {
                State = 0;
                Status = StringResources.Rv();
                Detail = StringResources.B();
                return 0;
            }

            // Signals, stops and wick tests all use the side opposite the run.
            int counter = -Direction;

            if (State == 1)
            {
                _impulseExtreme = Direction > 0 ? Math.Max(_impulseExtreme, aggBar.Secondary) : Math.Min(_impulseExtreme, aggBar.Tertiary);
                // The return counts once a bar reaches back into the pre-run zone from the run
                // side: Secondary up to impulseLow after a falling run, or Tertiary down to
                // impulseHigh after a rising one. The same bar then goes on to the state 2 checks.
                bool reached = counter > 0 ? aggBar.Secondary >= impulseLow : aggBar.Tertiary <= impulseHigh;
                if (!reached)
                    return 0;
                State = 2;
                _barsInState = 0;
                // The extreme on the counter side of the pullback starts from this bar; the stop
                // is placed beyond it.
                _pullbackExtreme = counter > 0 ? aggBar.Tertiary : aggBar.Secondary;
                Status = StringResources.RW();
                Detail = StringResources.Rw();
            }

            if (State == 2 || State == 3)
            {
                _pullbackExtreme = counter > 0 ? Math.Min(_pullbackExtreme, aggBar.Tertiary) : Math.Max(_pullbackExtreme, aggBar.Secondary);

                // The invalidation test only applies in state 3: a close more than 0.25 * atr past
                // the far edge of the zone against the counter side drops the setup.
                if (counter > 0
                    ? aggBar.Quaternary < impulseLow - 0.25 * atr && State == 3
                    : aggBar.Quaternary > impulseHigh + 0.25 * atr && State == 3)
                {
                    State = 0;
                    Status = StringResources.RX();
                    Detail = StringResources.B();
                    return 0;
                }

                if (State == 2)
                {
                    bool inZone = counter > 0 ? aggBar.Secondary >= impulseLow : aggBar.Tertiary <= impulseHigh;
                    double body = (aggBar.Quaternary - aggBar.Primary) * counter;
                    double barRange = aggBar.Secondary - aggBar.Tertiary;
                    // Wick is the part of the bar beyond its body on the side opposite counter.
                    // For counter 1, it runs from the lower of Primary and Quaternary down to
                    // Tertiary.
                    double wick = counter > 0
                        ? Math.Min(aggBar.Primary, aggBar.Quaternary) - aggBar.Tertiary
                        : aggBar.Secondary - Math.Max(aggBar.Primary, aggBar.Quaternary);
                    if (inZone && body > 0 && barRange > 0)
                    {
                        // A turning bar must sit in the zone and move in the counter direction.
                        // Either its wick is at least a quarter of its span or its body is at
                        // least half. Example: span 4 and body 1 need a wick of 1 or more.
                        if (wick >= 0.25 * barRange || body >= 0.5 * barRange)
                        {
                            State = 3;
                            _barsInState = 0;
                            _triggerHigh = aggBar.Secondary;
                            _triggerLow = aggBar.Tertiary;
                            Status = StringResources.Rx();
                            Detail = StringResources.RK();
                            return 0;
                        }
                    }
                    if (_barsInState > MaxStateBars)
                    {
                        State = 0;
                        Status = StringResources.RY();
                    }
                    return 0;
                }

                // Fires when a later bar closes beyond the turning bar's Secondary (counter 1) or
                // Tertiary (counter -1).
                if (counter > 0 ? aggBar.Quaternary > _triggerHigh : aggBar.Quaternary < _triggerLow)
                {
                    // With AllowReentry on, a signal is dropped when entryCount is at least 2 and
                    // lastDirection already equals the counter side.
                    if (AllowReentry && entryCount >= 2 && lastDirection == counter)
                    {
                        State = 0;
                        Status = StringResources.Ry();
                        Detail = StringResources.B();
                        return 0;
                    }
                    // Example: counter 1, pullback extreme 50.0, StopBufferMultiple 2 and tickSize
                    // 0.25 give a stop of 49.5.
                    stopPrice = _pullbackExtreme - counter * stopBuffer;
                    State = 0;
                    // The reason text only adds a note when referencePrice is set; the note
                    // depends on which side of it aggBar closed.
                    string note = double.IsNaN(referencePrice)
                        ? StringResources.B()
                        : counter > 0
                            ? (aggBar.Quaternary > referencePrice ? StringResources.ra() : StringResources.rA())
                            : (aggBar.Quaternary < referencePrice ? StringResources.Rz() : StringResources.RZ());
                    reason = StringResources.rB() + (Direction > 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.rb() + MarketMath.FormatPrice(impulseLow) + StringResources.dr() + MarketMath.FormatPrice(impulseHigh) + StringResources.rC() + note;
                    Status = counter > 0 ? StringResources.rD() : StringResources.rc();
                    return counter;
                }

                // With no close beyond the turning bar after more than MaxRetraceBars bars, the
                // strategy goes back to state 2 to look for a new turning bar.
                if (_barsInState > MaxRetraceBars)
                {
                    State = 2;
                    _barsInState = 0;
                    Status = StringResources.rd();
                }
                return 0;
            }

            return 0;
        }
    }
}

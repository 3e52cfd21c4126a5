/*
 * Turns a stream of price bars into trading context: an opening-range breakout tracker, a
 * two-pivot trend line with break and retest phases, a bucketer that merges bars into longer
 * periods, running EMA/ATR/RSI indicators, a per-timeframe analysis engine, a three-timeframe
 * confluence evaluator, an RSI/EMA momentum reporter, and a tracker that follows each signal's
 * later price moves. Most per-bar methods append text messages to a list the caller passes in
 * instead of returning them. The indicators keep running state, so each Update must run once per
 * closed bar in time order, while the Preview methods compute the next value without changing that
 * state. MarketStateEngine feeds one bar into its indicators and TrendEngine and returns a
 * BarAnalysis, ConfluenceEvaluator combines three of these, and MomentumEvaluator reads two
 * engines' indicators directly.
 */
using System;
using System.Collections.Generic;
using Licensing;
using VelneFenLib;

namespace Licensing
{
    /// <summary>
    /// Collects the high and low of a daily window that starts at RangeStart and lasts
    /// RangeLengthMinutes, then arms two break detectors at those levels until CutoffTime on the
    /// same date. All state is per session date: the first in-window bar of a new date resets
    /// everything.
    /// </summary>
    public sealed class OpeningRangeBreakout
    {
        public TimeSpan RangeStart = new TimeSpan(15, 30, 0);
        public int RangeLengthMinutes = 5;
        public TimeSpan CutoffTime = new TimeSpan(22, 0, 0);

        public readonly LevelBreakDetector LongLeg;
        public readonly LevelBreakDetector ShortLeg;
        /// <summary>
        /// IsRangeOpen is true while the window is collecting. IsArmed turns true when the range
        /// closes and is cleared only when a new session date begins.
        /// </summary>
        public bool IsRangeOpen;
        public bool IsArmed;
        public double RangeHigh = double.NaN;
        public double RangeLow = double.NaN;
        public int RangeStartBar = -1;
        public int RangeEndBar = -1;
        public int LastBarIndex = -1;
        public DateTime RangeStartTime;
        public DateTime SessionDate;

        /// <summary>
        /// Both flags are cleared at the start of every ProcessBar call, so they describe only the
        /// bar just processed.
        /// </summary>
        public bool StartsAtRangeOpen;
        public bool RangeJustClosed;

        /// <summary>
        /// NaN until the first range bar arrives; for example a high of 105 and a low of 101 give
        /// 103.
        /// </summary>
        public double Mid { get { return (RangeHigh + RangeLow) / 2.0; } }

        /// <summary>
        /// tv becomes the RangeUnit of both detectors.
        /// </summary>
        public OpeningRangeBreakout(double tv)
        {
            LongLeg = new LevelBreakDetector { Direction = 1, LevelName = Resources.StringResources.eM(), BreakMessage = Resources.StringResources.em(), ConfirmedBreakMessage = Resources.StringResources.eN() };
            ShortLeg = new LevelBreakDetector { Direction = -1, LevelName = Resources.StringResources.en(), BreakMessage = Resources.StringResources.eO(), ConfirmedBreakMessage = Resources.StringResources.eo() };
            LongLeg.RangeUnit = tv;
            ShortLeg.RangeUnit = tv;
        }

        /// <summary>
        /// Window and date decisions use rt, while ts is only stored as RangeStartTime. The window
        /// check comes first, then the range close, then break evaluation, so the bar that closes
        /// the range is tested against the new levels on that same bar.
        /// </summary>
        public void ProcessBar(int ai, DateTime ts, DateTime rt, double hi, double lo, double cl, List<string> ec)
        {
            StartsAtRangeOpen = false;
            RangeJustClosed = false;
            var tod = rt.TimeOfDay;
            var day = rt.Date;
            // The window is half-open: with 15:30 and 5 minutes, 15:30:00 is inside and a bar
            // stamped 15:35:00 is already outside.
            bool inWin = tod >= RangeStart && tod < RangeStart.Add(TimeSpan.FromMinutes(RangeLengthMinutes));

            if (inWin)
            {
                if (day != SessionDate)
                {
                    IsRangeOpen = true; IsArmed = false; SessionDate = day;
                    RangeHigh = hi; RangeLow = lo; RangeStartBar = ai; LastBarIndex = ai; RangeStartTime = ts;
                    // Only true when the session's first bar is stamped exactly at RangeStart; if
                    // the data begins at 15:31 the flag stays false for that session.
                    StartsAtRangeOpen = (tod == RangeStart);
                    // Disarming and clearing both levels means the previous session's levels are
                    // not evaluated while the new range builds.
                    LongLeg.SetLevel(double.NaN); ShortLeg.SetLevel(double.NaN);
                }
                else if (IsRangeOpen)
                {
                    RangeHigh = Math.Max(RangeHigh, hi);
                    RangeLow = Math.Min(RangeLow, lo);
                }
                // No breaks are evaluated during the window.
                return;
            }

            // The first bar after the window on the same date closes the range, and RangeEndBar
            // takes the index just before it. If no such bar arrives that date, the range is never
            // armed and the next day's window replaces it.
            if (IsRangeOpen && day == SessionDate)
            {
                IsRangeOpen = false; IsArmed = true; RangeEndBar = ai - 1; RangeJustClosed = true;
                LongLeg.SetLevel(RangeHigh); ShortLeg.SetLevel(RangeLow);
            }

            if (IsArmed && day == SessionDate && tod < CutoffTime)
            {
                // The long leg is checked first, so when both legs fire on one bar the long
                // message comes first in ec.
                if (LongLeg.Evaluate(ai, hi, lo, cl) != ScLevelEvent.Ninguno) ec.Add(LongLeg.Message);
                if (ShortLeg.Evaluate(ai, hi, lo, cl) != ScLevelEvent.Ninguno) ec.Add(ShortLeg.Message);
            }
        }

        public bool IsTradingWindow(DateTime rt)
        {
            // This is the same test that gates break evaluation in ProcessBar.
            return IsArmed && rt.Date == SessionDate && rt.TimeOfDay < CutoffTime;
        }
    }

    /// <summary>
    /// A straight line through two points given as (bar index, price). Phase is moved by
    /// TrendLineDetector: 0 while intact, 1 after a break, 2 after a confirmed break, and
    /// IsRetestConfirmed marks a later retest. PhaseChangeBar is the bar where phase 1 began.
    /// </summary>
    public sealed class TrendLine
    {
        public int Direction;
        public int StartIndex;
        public int EndIndex;
        public double StartPrice;
        public double EndPrice;
        public DateTime StartTime;
        public DateTime EndTime;
        public int Id;
        public int Phase;
        public bool IsRetestConfirmed;
        public int PhaseChangeBar;

        public double PriceAt(int ai)
        {
            // Interpolates or extrapolates linearly. With start (10, 100) and end (20, 110), bar
            // 25 gives 100 + 10 × 15 / 10 = 115. When both indices are equal the line is flat at
            // EndPrice.
            return EndIndex != StartIndex ? StartPrice + (EndPrice - StartPrice) * (ai - StartIndex) / (EndIndex - StartIndex) : EndPrice;
        }
    }

    /// <summary>
    /// Builds a trend line from recent ZoneTouch pivots in the direction given by the sign of the
    /// trend state's BarIndex, then follows its break, break confirmation and retest. All price
    /// thresholds are multiplied by VolatilityScale; with the defaults the minimum pivot gap is
    /// 2.5, the break tolerance 0.5 and the retest tolerance 0.75.
    /// </summary>
    public sealed class TrendLineDetector
    {
        public int MinPivotSpacing = 10;
        public double MinPivotPriceGap = 10.0;
        public double BreakMultiplier = 2.0;
        public double RetestMultiplier = 3.0;
        public double VolatilityScale = 0.25;

        public TrendLine ActiveTrendLine;
        public int PendingDirection;
        private int nextLineId = 1;

        /// <summary>
        /// PendingDirection is reset on every call and set to the line direction only on a bar
        /// where the close breaks the line. A new line is looked for only when the direction is
        /// nonzero and there is no line, the line has reached phase 2, or the direction has
        /// changed.
        /// </summary>
        public void UpdateTrendLine(int ai, SlopeWindow bc, List<ZoneTouch> rs, TrendState bs, List<string> ec)
        {
            PendingDirection = 0;
            if (bs != null && bs.BarIndex != 0 && (ActiveTrendLine == null || ActiveTrendLine.Phase == 2 || ActiveTrendLine.Direction != bs.BarIndex))
            {
                ZoneTouch pv = null, lv = null;
                // Walks from the newest touch: lv becomes the newest touch that qualifies, and pv
                // the first older one that is at least MinPivotSpacing bars earlier, far enough
                // away in price and on the correct side. For a positive direction pv must be lower
                // than lv, so the line rises.
                for (int k = rs.Count - 1; k >= 0; k--)
                {
                    var x = rs[k];
                    bool ok = bs.BarIndex > 0
                        ? (!x.Flag && (x.Note == Resources.StringResources.dW() || x.Note == Resources.StringResources.B()))
                        : (x.Flag && (x.Note == Resources.StringResources.dv() || x.Note == Resources.StringResources.B()));
                    if (!ok) continue;
                    if (lv == null) lv = x;
                    else
                    {
                        bool dv = lv.Index - x.Index >= MinPivotSpacing && Math.Abs(lv.Price - x.Price) >= MinPivotPriceGap * VolatilityScale;
                        if (dv && (bs.BarIndex > 0 ? x.Price < lv.Price : x.Price > lv.Price)) { pv = x; break; }
                    }
                }
                // A line with the same end bar and direction is not replaced, so its phase and Id
                // are kept.
                if (pv != null && lv != null && (ActiveTrendLine == null || ActiveTrendLine.EndIndex != lv.Index || ActiveTrendLine.Direction != bs.BarIndex))
                    ActiveTrendLine = new TrendLine { Direction = bs.BarIndex, StartIndex = pv.Index, StartPrice = pv.Price, StartTime = pv.Time, EndIndex = lv.Index, EndPrice = lv.Price, EndTime = lv.Time, Id = nextLineId++ };
            }
            // Nothing is evaluated on or before the line's own end bar.
            if (ActiveTrendLine == null || ai <= ActiveTrendLine.EndIndex) return;

            var nv = ActiveTrendLine.PriceAt(ai);
            var tl = BreakMultiplier * VolatilityScale;
            var hv = RetestMultiplier * VolatilityScale;
            var dr = ActiveTrendLine.Direction;
            var nm = dr > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB();
            // Secondary, Tertiary and Quaternary act as high, low and close, as in the aggregator.
            // bw is a wick break and cq a close break; with the line at 100 and tolerance 0.5, a
            // rising line breaks on a low, or for cq a close, below 99.5.
            var bw = dr > 0 ? bc.Tertiary < nv - tl : bc.Secondary > nv + tl;
            var cq = dr > 0 ? bc.Quaternary < nv - tl : bc.Quaternary > nv + tl;

            // A break from phase 0 sets phase 1 and returns, so phase-1 handling starts on the
            // next bar. A close break also sets PendingDirection and uses its own message.
            if (ActiveTrendLine.Phase == 0 && (bw || cq))
            {
                ActiveTrendLine.Phase = 1; ActiveTrendLine.PhaseChangeBar = ai;
                if (cq) { PendingDirection = dr; ec.Add(Resources.StringResources.eP() + nm + Resources.StringResources.ep()); }
                else ec.Add(Resources.StringResources.eQ() + nm);
                return;
            }
            if (ActiveTrendLine.Phase == 1)
            {
                // True when the trend state is no longer Activa in the line's direction; with a
                // null trend state it stays false and the line cannot reach phase 2.
                var ai2 = bs != null && (bs.Phase != ScTrendPhase.Activa || bs.BarIndex != dr);
                if (cq && PendingDirection == 0 && ai > ActiveTrendLine.PhaseChangeBar) PendingDirection = dr;
                if (cq && ai2) { ActiveTrendLine.Phase = 2; ec.Add(Resources.StringResources.eq() + nm); return; }
                // With no break at all for more than 3 bars the line goes back to phase 0; after a
                // phase change at bar 50, bar 54 without a break resets it.
                if (!cq && !bw && ai - ActiveTrendLine.PhaseChangeBar > 3) { ActiveTrendLine.Phase = 0; return; }
            }
            else if (ActiveTrendLine.Phase == 2 && !ActiveTrendLine.IsRetestConfirmed && ai > ActiveTrendLine.PhaseChangeBar + 1)
            {
                // The retest is looked for only from the second bar after PhaseChangeBar. For a
                // rising line the high must come back within the retest tolerance below the line
                // while the close stays below it. It can be confirmed only once.
                var bv = dr > 0 ? (bc.Secondary >= nv - hv && bc.Quaternary < nv) : (bc.Tertiary <= nv + hv && bc.Quaternary > nv);
                if (bv) { ActiveTrendLine.IsRetestConfirmed = true; ec.Add(Resources.StringResources.eR() + nm); }
            }
        }
    }

    /// <summary>
    /// Merges incoming bars into buckets of PeriodMinutes aligned to midnight, each identified by
    /// its end time. Each call returns the bars it completed, which can be none, one or two.
    /// </summary>
    public sealed class TimeframeAggregator
    {
        public int PeriodMinutes;
        bool hasOpenBar;
        SlopeWindow currentBar;
        DateTime currentBarEnd;
        int barCount = -1;

        /// <summary>
        /// Periods below 1 become 1.
        /// </summary>
        public TimeframeAggregator(int ps) { PeriodMinutes = Math.Max(1, ps); }

        DateTime GetBarEnd(DateTime ai)
        {
            // Timestamps are treated as bar close times: subtracting a minute, truncating to the
            // minute and rounding up to a multiple of the period sends 10:01 through 10:05 to the
            // bucket ending 10:05 with a 5-minute period, and 10:06 to 10:10.
            var k = ai.AddMinutes(-1);
            var x = new DateTime(k.Year, k.Month, k.Day, k.Hour, k.Minute, 0);
            var rm = (int)x.TimeOfDay.TotalMinutes % PeriodMinutes;
            return x.AddMinutes(PeriodMinutes - rm);
        }

        public List<SlopeWindow> Aggregate(SlopeWindow bc, DateTime ts)
        {
            var er = new List<SlopeWindow>();
            var barEnd = GetBarEnd(ts);
            // A bar from a different bucket first emits the open bucket. This covers gaps where no
            // bar stamped on the boundary arrived.
            if (hasOpenBar && barEnd != currentBarEnd) { er.Add(currentBar); hasOpenBar = false; }

            if (!hasOpenBar)
            {
                // barCount starts at -1, so the first bucket gets Index 0.
                hasOpenBar = true; currentBarEnd = barEnd; barCount++;
                currentBar = bc;
                currentBar.Index = barCount; currentBar.Quinary = bc.Quinary; currentBar.Senary = bc.Senary; currentBar.IsFlagged = bc.IsFlagged;
            }
            else
            {
                // Merging keeps the highest Secondary, the lowest Tertiary and the latest
                // Quaternary, adds up Quinary and Senary, combines IsFlagged with AND, and takes
                // every other field from the newest bar.
                currentBar.Secondary = Math.Max(currentBar.Secondary, bc.Secondary); currentBar.Tertiary = Math.Min(currentBar.Tertiary, bc.Tertiary); currentBar.Quaternary = bc.Quaternary;
                currentBar.Quinary += bc.Quinary; currentBar.Senary += bc.Senary; currentBar.IsFlagged = currentBar.IsFlagged && bc.IsFlagged;
                currentBar.StartStamp = bc.StartStamp; currentBar.EndStamp = bc.EndStamp; currentBar.Weight = bc.Weight; currentBar.IsActive = bc.IsActive; currentBar.Slope = bc.Slope;
            }
            // A bar stamped at or after the bucket end closes the bucket straight away instead of
            // waiting for the next call.
            if (ts >= currentBarEnd) { er.Add(currentBar); hasOpenBar = false; }
            return er;
        }
    }

    public static class TrendAlignmentText
    {
        /// <summary>
        /// Directions are the signs of each state's BarIndex, with null counted as 0. The checks
        /// run in priority order and the first match returns.
        /// </summary>
        public static string DescribeAlignment(TrendState dr, TrendState pr, TrendState ar)
        {
            var d1 = dr != null ? dr.BarIndex : 0;
            var d2 = pr != null ? pr.BarIndex : 0;
            var d3 = ar != null ? ar.BarIndex : 0;
            bool tr = pr != null && (pr.Phase == ScTrendPhase.Transicion || pr.Phase == ScTrendPhase.Debilitandose);
            bool cf = ar != null && (ar.Phase == ScTrendPhase.Transicion || ar.Phase == ScTrendPhase.CambioConfirmado);

            // A missing or flat first or third direction gives the neutral text before any other
            // check.
            if (d1 == 0 || d3 == 0) return Resources.StringResources.er();
            if (d1 == d2 && d2 == d3 && !tr) return d3 > 0 ? Resources.StringResources.es() : Resources.StringResources.eS();
            // The first and third directions agree, but the second state is in Transicion or
            // Debilitandose.
            if (d1 == d3 && tr) return Resources.StringResources.eT() + (d1 > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB()) + Resources.StringResources.et();
            // Whenever the first and third directions differ, the same text is returned whatever
            // the third state's phase.
            if (d1 != d3 && (cf || (ar != null && ar.Phase == ScTrendPhase.Activa && ar.IsConfirmed))) return Resources.StringResources.eU();
            if (d1 != d3) return Resources.StringResources.eU();
            return Resources.StringResources.eu();
        }
    }

    /// <summary>
    /// Holds one signal, its context labels, its risk plan and the price moves measured after
    /// entry, and writes them as one delimited text line.
    /// </summary>
    public sealed class SignalRecord
    {
        public DateTime EntryTime;
        public string Symbol, Timeframe, SignalName;
        public int Side;
        public double EntryPrice;
        public string TrendStatus, PhaseLabel, AlignmentLabel, ZoneLabel, BiasLabel, ConfirmationLabel, TrendLabel, MomentumLabel, VolumeLabel, StrengthLabel;
        /// <summary>
        /// The bar counts after entry at which LevelMoves are captured, index by index.
        /// </summary>
        public static readonly int[] LevelBarCounts = { 5, 10, 20, 30 };
        /// <summary>
        /// Each entry stays NaN if the record ends before that many bars, for example when it is
        /// drained early.
        /// </summary>
        public double[] LevelMoves = { double.NaN, double.NaN, double.NaN, double.NaN };
        public double StopPrice, FirstTarget, SecondTarget;
        public double PlannedRisk, RiskAmount;
        public bool HasRisk;
        public int BarCount;
        public double MaxFavorableMove, MaxAdverseMove;
        public int BarsElapsed;
        public bool IsTracked;
        public int OpposingSide;
        public string OutcomeText = Resources.StringResources.B();
        public bool TargetReached;
        public bool Expired;
        public int OutcomeBar = -1;
        /// <summary>
        /// Copied from the tracker's TickSize by Track.
        /// </summary>
        internal double EntryTickSize;

        public static string DefaultLabel()
        {
            return Resources.StringResources.eV();
        }

        public string ToCsvLine()
        {
            // Invariant culture keeps the decimal separator the same on every machine locale.
            var f5 = System.Globalization.CultureInfo.InvariantCulture;
            Func<double, string> ff = v => double.IsNaN(v) ? Resources.StringResources.B() : v.ToString(Resources.StringResources.Eo(), f5);
            // The column order is fixed. NaN values, a RiskAmount without HasRisk and a negative
            // OutcomeBar are written with the same placeholder, and each flag is written as one of
            // two fixed strings.
            return string.Join(Resources.StringResources.Bp(), new[]
            {
                EntryTime.ToString(Resources.StringResources.BQ(), f5), Symbol, Timeframe, SignalName, Side.ToString(f5), EntryPrice.ToString(Resources.StringResources.Bq(), f5),
                TrendStatus, PhaseLabel, AlignmentLabel, StrengthLabel, ZoneLabel,
                ff(StopPrice), ff(FirstTarget), ff(SecondTarget), TrendLabel, MomentumLabel, VolumeLabel, BiasLabel, ConfirmationLabel,
                PlannedRisk.ToString(Resources.StringResources.BR(), f5), HasRisk ? RiskAmount.ToString(Resources.StringResources.BR(), f5) : Resources.StringResources.B(),
                HasRisk ? Resources.StringResources.Br() : Resources.StringResources.BR(), BarCount.ToString(f5),
                ff(LevelMoves[0]), ff(LevelMoves[1]), ff(LevelMoves[2]), ff(LevelMoves[3]), ff(MaxFavorableMove), ff(MaxAdverseMove),
                IsTracked ? Resources.StringResources.Br() : Resources.StringResources.BR(), OutcomeText, OutcomeBar >= 0 ? OutcomeBar.ToString(f5) : Resources.StringResources.B(),
                TargetReached ? Resources.StringResources.Br() : Resources.StringResources.BR(), Expired ? Resources.StringResources.Br() : Resources.StringResources.BR()
            });
        }
    }

    public sealed class PendingSignalTracker
    {
        /// <summary>
        /// A tracked record that has no trend outcome after this many bars gets the
        /// no-follow-through outcome.
        /// </summary>
        public int NoFollowThroughBars = 120;
        public double TickSize = 0.25;
        readonly List<SignalRecord> pending = new List<SignalRecord>();

        public void Track(SignalRecord ss) { ss.EntryTickSize = TickSize; pending.Add(ss); }

        /// <summary>
        /// Call once per bar with its high, low and close. The list is walked backwards so that
        /// RemoveAt does not skip the next record.
        /// </summary>
        public void UpdateOutcomes(double hv, double lv, double cl, TrendState bs, List<SignalRecord> fn)
        {
            for (int k = pending.Count - 1; k >= 0; k--)
            {
                var ss = pending[k];
                ss.BarsElapsed++;
                // Price moves are measured only during the first 30 bars and only for signals with
                // a side.
                if (ss.Side != 0 && ss.BarsElapsed <= 30)
                {
                    // Moves are in ticks. A long entered at 100 with a high of 101.5 and a tick of
                    // 0.25 gives 6 favorable ticks. The maxima start at 0, so they never go
                    // negative.
                    var mp = ss.Side > 0 ? hv - ss.EntryPrice : ss.EntryPrice - lv;
                    var dm = ss.Side > 0 ? ss.EntryPrice - lv : hv - ss.EntryPrice;
                    ss.MaxFavorableMove = Math.Max(ss.MaxFavorableMove, mp / TickSize);
                    ss.MaxAdverseMove = Math.Max(ss.MaxAdverseMove, dm / TickSize);
                    // At bars 5, 10, 20 and 30 the close's move is recorded, signed by side: a
                    // short from 100 closing at 99 on bar 10 records (99 − 100) × −1 / 0.25 = 4.
                    for (int m = 0; m < 4; m++)
                        if (ss.BarsElapsed == SignalRecord.LevelBarCounts[m])
                            ss.LevelMoves[m] = (cl - ss.EntryPrice) * ss.Side / TickSize;
                }
                // A zero-length OutcomeText means the outcome is still open. The checks run in
                // order: confirmed trend on the signal's side, then an active breakout on the
                // opposing side, then the timeout, which does not set OutcomeBar.
                if (ss.IsTracked && ss.OutcomeText.Length == 0 && bs != null)
                {
                    if (bs.IsConfirmed && bs.BarIndex == ss.Side) { ss.OutcomeText = Resources.StringResources.Ed(); ss.OutcomeBar = ss.BarsElapsed; }
                    else if (bs.BarIndex == ss.OpposingSide && bs.Phase == ScTrendPhase.Activa && bs.IsBreakout) { ss.OutcomeText = Resources.StringResources.ev(); ss.OutcomeBar = ss.BarsElapsed; }
                    else if (ss.BarsElapsed >= NoFollowThroughBars) ss.OutcomeText = Resources.StringResources.eW();
                }
                // A record stays pending for at least 30 bars. A tracked one also waits for an
                // outcome, which with the defaults can take up to 120 bars.
                bool fin = ss.BarsElapsed >= 30 && (!ss.IsTracked || ss.OutcomeText.Length > 0);
                if (fin) { fn.Add(ss); pending.RemoveAt(k); }
            }
        }

        public void DrainAll(List<SignalRecord> fn)
        {
            // Records drained here are marked Expired whatever their state.
            foreach (var ss in pending) { ss.Expired = true; fn.Add(ss); }
            pending.Clear();
        }
    }

    public static class NearestKeyFormatter
    {
        /// <summary>
        /// Keeps levels within at of cl, skips NaN, sorts them by distance and joins up to mx
        /// names. With cl 100, at 5 and levels A=103, B=98, C=110 the result lists B then A. Ties
        /// have no guaranteed order because List.Sort is unstable.
        /// </summary>
        public static string FormatNearestKeys(double cl, Dictionary<string, double> l, double at, int mx)
        {
            var en = new List<KeyValuePair<string, double>>();
            foreach (var m in l)
                if (!double.IsNaN(m.Value) && Math.Abs(m.Value - cl) <= at) en.Add(m);
            en.Sort((a, b) => Math.Abs(a.Value - cl).CompareTo(Math.Abs(b.Value - cl)));
            var rs = new List<string>();
            for (int k = 0; k < en.Count && k < mx; k++) rs.Add(en[k].Key);
            return string.Join(Resources.StringResources.DI(), rs.ToArray());
        }
    }

    /// <summary>
    /// Seeded with the first value, then smoothed with factor 2/(period+1). With period 9 the
    /// factor is 0.2, so 100 and then a close of 105 give 101. Value exists from the first update,
    /// but Ready waits for period updates.
    /// </summary>
    public sealed class ExponentialMovingAverage
    {
        private readonly int period;
        private int count;
        private double current = double.NaN;

        public ExponentialMovingAverage(int period) { this.period = Math.Max(1, period); }

        public double Value { get { return current; } }
        public bool Ready { get { return count >= period; } }
        public double Update(double cl) { count++; current = double.IsNaN(current) ? cl : current + (cl - current) * 2.0 / (period + 1); return current; }
        /// <summary>
        /// Same formula as Update, without storing the result or counting the bar.
        /// </summary>
        public double Preview(double cl) => double.IsNaN(current) ? cl : current + (cl - current) * 2.0 / (period + 1);
    }

    /// <summary>
    /// Wilder-smoothed average of the true range, seeded with the first bar's range.
    /// </summary>
    public sealed class AverageTrueRange
    {
        private readonly int period;
        private int count;
        private double current = double.NaN;
        private double previousClose = double.NaN;

        public AverageTrueRange(int period) { this.period = Math.Max(1, period); }

        public double Value { get { return current; } }
        public bool Ready { get { return count >= period; } }
        /// <summary>
        /// Without a previous close the true range is just high minus low.
        /// </summary>
        static double TrueRange(double c, double l, double p) => double.IsNaN(p) ? c - l : Math.Max(c - l, Math.Max(Math.Abs(c - p), Math.Abs(l - p)));
        /// <summary>
        /// p is this bar's close, kept only for the next bar's true range. With period 14, current
        /// 2.0 and a true range of 3.0, the result is (2.0 × 13 + 3.0) / 14 ≈ 2.071.
        /// </summary>
        public double UpdateAtr(double h, double l, double p)
        {
            var tr = TrueRange(h, l, previousClose);
            count++;
            current = double.IsNaN(current) ? tr : (current * (period - 1) + tr) / period;
            previousClose = p;
            return current;
        }
        /// <summary>
        /// Returns the smoothed average as if this bar were applied, not the raw true range, and
        /// changes no state.
        /// </summary>
        public double PreviewTrueRange(double h, double l)
        {
            var tr = TrueRange(h, l, previousClose);
            return double.IsNaN(current) ? tr : (current * (period - 1) + tr) / period;
        }
    }

    /// <summary>
    /// Wilder RSI. The first close is only stored, the next period changes are summed as a seed,
    /// and the averages exist only after period + 1 closes. Until then Value reads 50.
    /// </summary>
    public sealed class RelativeStrengthIndex
    {
        private readonly int period;
        private int seedCount;
        private double gainSum;
        private double lossSum;
        private double avgGain = double.NaN;
        private double avgLoss = double.NaN;
        private double lastClose = double.NaN;

        public RelativeStrengthIndex(int period) { this.period = Math.Max(2, period); }

        public double Value { get { return ComputeRsi(avgGain, avgLoss); } }
        public bool Ready { get { return !double.IsNaN(avgGain); } }
        public double Update(double cl)
        {
            if (double.IsNaN(lastClose)) { lastClose = cl; return 50.0; }
            var c = cl - lastClose; lastClose = cl;
            double g = c > 0 ? c : 0, s = c < 0 ? -c : 0;
            if (double.IsNaN(avgGain))
            {
                seedCount++; gainSum += g; lossSum += s;
                // The seed averages divide by period, which is the number of changes added.
                if (seedCount >= period) { avgGain = gainSum / period; avgLoss = lossSum / period; }
                return Value;
            }
            avgGain = (avgGain * (period - 1) + g) / period;
            avgLoss = (avgLoss * (period - 1) + s) / period;
            return Value;
        }
        public double Preview(double cl)
        {
            // Before seeding, Preview returns the current Value unchanged.
            if (double.IsNaN(lastClose) || double.IsNaN(avgGain)) return Value;
            var c = cl - lastClose; double g = c > 0 ? c : 0, s = c < 0 ? -c : 0;
            return ComputeRsi((avgGain * (period - 1) + g) / period, (avgLoss * (period - 1) + s) / period);
        }
        static double ComputeRsi(double a, double b)
        {
            if (double.IsNaN(a)) return 50.0;
            // If the average loss is effectively zero the result is 100, or 50 if the average gain
            // is also zero. Otherwise gain 1 and loss 0.5 give RS 2 and 100 − 100 / 3 ≈ 66.7.
            if (b <= 1e-12) return a <= 1e-12 ? 50 : 100;
            return 100.0 - 100.0 / (1.0 + a / b);
        }
    }

    /// <summary>
    /// Result of one MarketStateEngine.Analyze call. BarId is the engine's Id and BarIndex its own
    /// count of bars.
    /// </summary>
    public sealed class BarAnalysis
    {
        public int BarId;
        public bool IsReady;
        public int BarIndex;
        public int Bias;
        public double Score;
        public double Strength;
        public int ShortMomentum;
        public TrendState TrendSnapshot;
        public double Slope;
        public double Efficiency;
        public bool IsChoppy;
        public bool IsCounterTrend;
        public bool IsResumption;
        public bool IsExhausting;
        public string Label = Resources.StringResources.bZ();
        public double EmaValue = double.NaN;
        public double AtrValue = double.NaN;
        public double RsiValue = 50.0;
    }
}

namespace Trading3
{
    /// <summary>
    /// Analyzes one timeframe's bars. Each call updates EMA, ATR, RSI and the trend engine with the
    /// bar, then scores direction and strength from the trend direction, the EMA slope and the
    /// close's distance from the EMA.
    /// </summary>
    public sealed class MarketStateEngine
    {
        public readonly int Id;
        private readonly int warmupBars;
        private readonly TrendEngine trendEngine;
        private readonly ExponentialMovingAverage ema;
        private readonly AverageTrueRange atr;
        private readonly RelativeStrengthIndex rsi;
        private int barCount;
        private int phaseStartBar;
        private int lastDirection;
        private ScTrendPhase lastPhase;
        /// <summary>
        /// These two lists stay the same length.
        /// </summary>
        private readonly List<double> closes = new List<double>();
        private readonly List<double> emaValues = new List<double>();

        public TrendEngine TrendEngine { get { return trendEngine; } }
        public RelativeStrengthIndex Rsi { get { return rsi; } }
        public ExponentialMovingAverage Ema { get { return ema; } }
        public AverageTrueRange Atr { get { return atr; } }

        public BarAnalysis LastAnalysis = new BarAnalysis();

        public MarketStateEngine(int magnitud, AnalyzerSettings config, int emaPeriodo, int atrPeriodo, int rsiPeriodo, int warmup)
        {
            Id = magnitud;
            trendEngine = new TrendEngine(config);
            ema = new ExponentialMovingAverage(emaPeriodo);
            atr = new AverageTrueRange(atrPeriodo);
            rsi = new RelativeStrengthIndex(rsiPeriodo);
            warmupBars = warmup;
            LastAnalysis.BarId = magnitud;
        }

        public BarAnalysis Analyze(SlopeWindow be)
        {
            barCount++;
            double em = ema.Update(be.Quaternary);
            double at = atr.UpdateAtr(be.Secondary, be.Tertiary, be.Quaternary);
            rsi.Update(be.Quaternary);
            closes.Add(be.Quaternary); emaValues.Add(em);
            // Past 400 entries the oldest 100 are dropped, which still leaves the 11 closes that
            // the lookbacks below need.
            if (closes.Count > 400) { closes.RemoveRange(0, 100); emaValues.RemoveRange(0, 100); }

            var ry = trendEngine.Update(be);
            var np = new BarAnalysis
            {
                BarId = Id, BarIndex = barCount, TrendSnapshot = ry,
                EmaValue = em, AtrValue = at, RsiValue = rsi.Value
            };
            np.IsReady = barCount >= warmupBars && at > 0;
            int pp = closes.Count;
            // EMA change over the last 5 bars, per bar, in ATR units: EMA 100 to 101 with ATR 2
            // gives 0.1.
            if (pp > 5 && at > 0) np.Slope = (emaValues[pp - 1] - emaValues[pp - 6]) / 5.0 / at;
            if (pp > 10)
            {
                double rk = 0;
                for (int m = pp - 10; m < pp; m++) rk += Math.Abs(closes[m] - closes[m - 1]);
                // Net move over 10 bars divided by the sum of the bar-to-bar moves, so 1 is a
                // straight run and values near 0 mean back and forth. It needs 11 closes.
                np.Efficiency = rk > 0 ? Math.Abs(closes[pp - 1] - closes[pp - 11]) / rk : 0.0;
            }
            if (pp > 3 && at > 0)
            {
                double cm = closes[pp - 1] - closes[pp - 4];
                // A 3-bar change of at least 0.6 ATR up or down sets ShortMomentum to 1 or −1.
                np.ShortMomentum = cm >= 0.6 * at ? 1 : (cm <= -0.6 * at ? -1 : 0);
            }
            double ts = ry.BarIndex;
            double sv = Clamp(np.Slope / 0.12);
            double fl = at > 0 ? Clamp((be.Quaternary - em) / at) : 0.0;
            // Trend direction 1, slope 0.06 (0.5 after scaling and clamping) and a close 1 ATR
            // above the EMA give 0.5 + 0.15 + 0.2 = 0.85, so Bias 1 and Strength 0.85.
            np.Score = 0.5 * ts + 0.3 * sv + 0.2 * fl;
            np.IsChoppy = (np.Efficiency < 0.25 && Math.Abs(np.Slope) < 0.05) || (ry.BarIndex == 0 && Math.Abs(np.Score) < 0.3);
            np.Bias = np.IsChoppy || Math.Abs(np.Score) < 0.3 ? 0 : Math.Sign(np.Score);
            np.Strength = Math.Max(0.1, Math.Min(1.0, Math.Abs(np.Score)));
            np.IsCounterTrend = ry.BarIndex != 0 && (be.Quaternary - em) * ry.BarIndex < 0;

            // phaseStartBar marks where the current trend phase and direction began, which limits
            // IsResumption to the first 20 bars of a Transicion phase.
            if (ry.Phase != lastPhase || ry.BarIndex != lastDirection) { phaseStartBar = barCount; lastPhase = ry.Phase; lastDirection = ry.BarIndex; }
            np.IsResumption = ry.Phase == ScTrendPhase.Transicion && np.IsCounterTrend && !(barCount - phaseStartBar > 20);
            np.IsExhausting = (ry.Phase == ScTrendPhase.Debilitandose || ry.Phase == ScTrendPhase.Transicion) && (np.IsCounterTrend || np.Slope * ry.BarIndex < 0.03);

            // Labels are picked in priority order, and a bar that is not ready always gets Bias 0
            // and Strength 0.
            if (!np.IsReady) { np.Bias = 0; np.Label = Resources.StringResources.ew(); np.Strength = 0; }
            else if (np.Bias == 0) np.Label = Resources.StringResources.eX();
            else if (np.IsResumption && ry.BarIndex == np.Bias) np.Label = np.Bias > 0 ? Resources.StringResources.eY() : Resources.StringResources.ex();
            else if (np.IsExhausting && ry.BarIndex == np.Bias) np.Label = Resources.StringResources.ey();
            else np.Label = np.Bias > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB();
            return LastAnalysis = np;
        }
        static double Clamp(double v) { return Math.Max(-1.0, Math.Min(1.0, v)); }
    }

    public sealed class ConfluenceResult
    {
        public BarAnalysis PrimaryAnalysis;
        public BarAnalysis SecondaryAnalysis;
        public BarAnalysis TertiaryAnalysis;
        public string PrimaryLabel = Resources.StringResources.B(), SecondaryLabel = Resources.StringResources.B(), TertiaryLabel = Resources.StringResources.B();
        public double Confluence;
        public int Direction;
        public string Summary = Resources.StringResources.B();
        public double Strength;
        public bool IsAligned, IsConflicting, IsPartial;
        public int DominantBias;
    }

    public static class ConfluenceEvaluator
    {
        /// <summary>
        /// Averages the Scores of the ready analyses by weight. With weights 3, 2, 1 and scores
        /// 0.8, 0.4, −0.2 the result is (2.4 + 0.8 − 0.2) / 6 = 0.5, so Direction is 1.
        /// </summary>
        public static ConfluenceResult Evaluate(BarAnalysis sv, BarAnalysis mv, BarAnalysis lv, int ws, int wm, int wl, double decay)
        {
            var en = new ConfluenceResult { PrimaryAnalysis = sv, SecondaryAnalysis = mv, TertiaryAnalysis = lv };
            double wt = 0, nm = 0;
            if (sv.IsReady) { nm += ws * sv.Score; wt += ws; }
            if (mv.IsReady) { nm += wm * mv.Score; wt += wm; }
            if (lv.IsReady) { nm += wl * lv.Score; wt += wl; }
            en.Confluence = wt > 0 ? nm / wt : 0.0;
            en.IsPartial = !sv.IsReady || !mv.IsReady;
            // The primary bias is used when it is ready and nonzero, otherwise the secondary bias.
            int pm = sv.IsReady && sv.Bias != 0 ? sv.Bias : (mv.IsReady ? mv.Bias : 0);
            en.Direction = Math.Abs(en.Confluence) >= 0.25 ? Math.Sign(en.Confluence) : 0;
            // A nonzero primary bias vetoes a direction against it, and the next line brings the
            // direction back when primary and secondary biases agree.
            if (sv.IsReady && sv.Bias != 0 && en.Direction == -sv.Bias) en.Direction = 0;
            if (en.Direction == 0 && pm != 0 && mv.IsReady && mv.Bias == pm) en.Direction = pm;
            // Partial results, where the primary or secondary is not ready, are cut to 60 percent
            // and then scaled by decay.
            en.Strength = Math.Min(1.0, Math.Abs(en.Confluence)) * (en.IsPartial ? 0.6 : 1.0) * decay;
            en.PrimaryLabel = sv.Label; en.SecondaryLabel = mv.Label; en.TertiaryLabel = lv.Label;
            int d1 = sv.IsReady ? sv.Bias : 0, d2 = mv.IsReady ? mv.Bias : 0, d3 = lv.IsReady ? lv.Bias : 0;
            int od = d1 != 0 ? d1 : d2;
            // The tertiary label is replaced when the tertiary's short momentum or bias opposes
            // the leading short-term bias.
            if (lv.IsReady && od != 0 && (lv.ShortMomentum == -od || d3 == -od)) en.TertiaryLabel = od < 0 ? Resources.StringResources.ez() : Resources.StringResources.eZ();
            en.IsAligned = d1 != 0 && d1 == d2 && d2 == d3;
            en.IsConflicting = !en.IsAligned && ((d1 != 0 && d2 != 0 && d1 != d2) || (d1 != 0 && d3 != 0 && d1 != d3) || (d2 != 0 && d3 != 0 && d2 != d3));
            // Summary cases are checked in order. Primary and secondary agreeing against a
            // replaced tertiary label clears IsConflicting and leaves no dominant bias.
            if (!sv.IsReady && !mv.IsReady)
            { en.Summary = Resources.StringResources.FA(); en.DominantBias = 0; }
            else if (en.IsAligned)
            { en.Summary = Resources.StringResources.Fa() + (d1 > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB()); en.DominantBias = d1; }
            else if (d1 != 0 && d1 == d2 && (en.TertiaryLabel == Resources.StringResources.ez() || en.TertiaryLabel == Resources.StringResources.eZ()))
            { en.Summary = Resources.StringResources.eT() + (d1 > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB()) + Resources.StringResources.FB(); en.DominantBias = 0; en.IsConflicting = false; }
            else if (en.IsConflicting)
            { en.Summary = Resources.StringResources.Fb(); en.DominantBias = 0; }
            else if (od != 0)
            { en.Summary = Resources.StringResources.eT() + (od > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB()) + (d3 == 0 ? Resources.StringResources.FC() : Resources.StringResources.B()); en.DominantBias = od; }
            else { en.Summary = Resources.StringResources.Fc(); en.DominantBias = 0; }
            if (en.IsPartial && mv.IsReady && !sv.IsReady) en.Summary += Resources.StringResources.FD();
            return en;
        }
    }

    public sealed class MomentumReport
    {
        public int Zone;
        public double RsiValue = 50.0, SecondaryRsi = 50.0, NormalizedScore;
        public string TrendNote = Resources.StringResources.B(), RsiDescription = Resources.StringResources.Fd();
        public double EmaDistance;
        public int DistanceBand, DistanceSign;
        public string EmaDescription = Resources.StringResources.Fd();
        public bool IsReady;
    }

    /// <summary>
    /// Keeps the previous zone and the bars since the RSI last left an extreme zone, so call it
    /// once per bar in order.
    /// </summary>
    public sealed class MomentumEvaluator
    {
        public double OverboughtLevel = 70, OversoldLevel = 30, StrongOverboughtLevel = 80, StrongOversoldLevel = 20, NearEmaThreshold = 1.5, FarEmaThreshold = 2.5;
        int previousZone, lastExitSide, barsSinceExit = 99;

        /// <summary>
        /// vp selects stored indicator values or a preview with cl. df supplies only the secondary
        /// RSI.
        /// </summary>
        public MomentumReport EvaluateMomentum(MarketStateEngine ef, MarketStateEngine df, double cl, double at, double ev, bool vp)
        {
            var en = new MomentumReport { IsReady = ef.Rsi.Ready && ef.Atr.Ready };
            en.RsiValue = vp ? ef.Rsi.Value : ef.Rsi.Preview(cl);
            en.SecondaryRsi = df.Rsi.Value;
            // With the default levels, RSI 75 gives zone 1, 82 gives 2, 25 gives −1 and 18 gives
            // −2.
            en.Zone = en.RsiValue >= StrongOverboughtLevel ? 2 : (en.RsiValue >= OverboughtLevel ? 1 : (en.RsiValue <= StrongOversoldLevel ? -2 : (en.RsiValue <= OversoldLevel ? -1 : 0)));
            int s = Math.Sign(en.Zone), ps = Math.Sign(previousZone);
            // Entering or switching sides gets one note, and staying in a zone gets an easing or
            // holding note. Leaving starts the after-exit count, and the exit note is repeated
            // while fewer than 3 bars have passed.
            if (s != 0 && ps != s) en.TrendNote = Resources.StringResources.FE();
            else if (s != 0) en.TrendNote = Math.Abs(en.Zone) < Math.Abs(previousZone) ? Resources.StringResources.FF() : Resources.StringResources.Fe();
            else if (ps != 0) { en.TrendNote = Resources.StringResources.FF(); barsSinceExit = 0; lastExitSide = ps; }
            else if (barsSinceExit < 3) en.TrendNote = Resources.StringResources.FF();
            // The count rises on each neutral bar, including the exit bar itself, so the exit bar
            // reads 1 afterwards.
            if (s == 0) barsSinceExit++;
            string z = en.Zone > 0 ? Resources.StringResources.DQ() : Resources.StringResources.Dp();
            if (en.Zone == 0) en.RsiDescription = barsSinceExit <= 3 && lastExitSide != 0 ? Resources.StringResources.Ff() + (lastExitSide > 0 ? Resources.StringResources.Fg() : Resources.StringResources.FG()) : Resources.StringResources.Fd();
            else en.RsiDescription = z + (Math.Abs(en.Zone) == 2 ? Resources.StringResources.FH() : Resources.StringResources.B()) + Resources.StringResources.a() + en.TrendNote;
            // Maps RSI to the range −1 to 1 with a 1.6 gain: RSI 65 gives 0.48, and any RSI from
            // 81.25 up gives 1.
            en.NormalizedScore = Math.Max(-1.0, Math.Min(1.0, (en.RsiValue - 50.0) / 50 * 1.6));
            previousZone = en.Zone;

            double ee = vp ? ef.Ema.Value : ef.Ema.Preview(cl);
            double ae = vp ? ef.Atr.Value : ef.Atr.Value;
            if (!double.IsNaN(ee) && ae > 0)
            {
                // Distance in ATR units: close 105, EMA 100 and ATR 2 give 2.5, which is band 2
                // with the defaults.
                en.EmaDistance = (cl - ee) / ae;
                en.DistanceSign = Math.Sign(en.EmaDistance);
                en.DistanceBand = Math.Abs(en.EmaDistance) >= FarEmaThreshold ? 2 : (Math.Abs(en.EmaDistance) >= NearEmaThreshold ? 1 : 0);
                en.EmaDescription = en.DistanceBand == 0 ? Resources.StringResources.Fd() : (en.DistanceBand == 2 ? Resources.StringResources.FI() : Resources.StringResources.Fh()) + (en.DistanceSign > 0 ? Resources.StringResources.FJ() : Resources.StringResources.Fi());
            }
            return en;
        }
    }
}

/*
 * Builds fixed-minute bars from a stream of finer bars and, as each one closes, updates a smoothed
 * average range, finds five-bar swing pivots, records breakout signals and three-bar gap zones,
 * then raises Closed. Feed is the only way bars enter; CloseBar runs the steps in a fixed order,
 * so the breakout check sees pivots confirmed on the same bar and zones use the freshly updated
 * range. Bars live in a capped list whose trimmed prefix is counted by a base index, so Index
 * values on bars, pivots, signals and zones stay global across trims. UpdateZones and IsImpulse
 * are not called inside the class; callers pass the bars to test.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace App.Guard
{
    // One aggregated price bar.
    public sealed class Bar
    {
        /// <summary>
        /// For aggregated bars this is the end of the bucket, so a bar stamped 10:05 with Period 5
        /// covers (10:00, 10:05].
        /// </summary>
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
        /// <summary>
        /// Global index that keeps counting across trims; BarAt turns it back into a list position.
        /// </summary>
        public int Index;
        /// <summary>
        /// Stays NaN on bars closed before AtrPeriod true ranges have been collected; IsImpulse
        /// then falls back to the analyzer's current AverageRange.
        /// </summary>
        public double Atr = double.NaN;
    }

    // One confirmed five-bar swing point.
    public sealed class Pivot
    {
        /// <summary>
        /// Global index of the middle bar of the five, which is two bars older than the bar that
        /// confirmed it.
        /// </summary>
        public int Index;
        public DateTime Time;
        public double Price;
        public bool IsHigh;
        /// <summary>
        /// Set by MarkBroken once a close passes the price; LatestPivot skips broken pivots.
        /// </summary>
        public bool IsBroken;
    }

    // One breakout through the latest unbroken pivot.
    public sealed class Signal
    {
        public long Id;
        public int Period;
        public int Direction;
        /// <summary>
        /// AddSignal stores the broken pivot's price here, the breaking bar's close in Stop, and
        /// the AverageRange at that bar in Target, which is a range value rather than a price.
        /// </summary>
        public double Entry;
        public double Stop;
        public double Target;
        public DateTime Time;
        public int BarIndex;
        public string Label = StringResources.sd();
    }

    // One price gap between the first and third bar of a three-bar run.
    public sealed class Zone2
    {
        /// <summary>
        /// Drawn from the same counter as signal Ids, so signal and zone Ids never collide within
        /// one analyzer.
        /// </summary>
        public long Id;
        public int Period;
        public int Direction;
        public double Top;
        public double Bottom;
        public DateTime Time;
        public int StartIndex;
        /// <summary>
        /// Counts bars that reached the zone after it formed, including the bar that broke it.
        /// </summary>
        public int TouchCount;

        public double Mid
        {
            get { return (Top + Bottom) / 2.0; }
        }

        /// <summary>
        /// Starts at this value; UpdateZones moves it forward, and IsStaleZone only drops trimmed
        /// zones that have left this value and the one after it.
        /// </summary>
        public string Status = StringResources.sh();
        public DateTime FirstTouchTime = DateTime.MinValue;
    }

    // Aggregates incoming bars into bars of Period minutes and tracks the
    // average range, swing pivots, breakout signals and gap zones on them.
    public sealed class SwingAnalyzer
    {
        /// <summary>
        /// Bucket length in minutes; it scales the 600,000,000-tick minute used by BucketOf and
        /// Feed.
        /// </summary>
        public readonly int Period;
        /// <summary>
        /// Direction of the latest signal (1 or -1), or 0 before any; AddSignal compares it with
        /// the new direction to choose the label.
        /// </summary>
        public int LastDirection;
        public Signal LastSignal;
        /// <summary>
        /// Counts the true ranges summed for the first average; once it reaches AtrPeriod the
        /// smoothed formula takes over.
        /// </summary>
        private int _atrSamples;
        private double _atrSum;
        private Bar _pending;
        private long _nextId;
        private int _baseIndex;

        public event Action<SwingAnalyzer, Bar> Closed;

        public double MinZoneAbs = 0.25;
        public int AtrPeriod = 14;
        public double BreakoutRatio = 0.1;
        public double MinZoneRatio = 0.1;
        public double MinMoveRatio = 0.6;
        public double MinEfficiency = 0.6;
        public double MinCloseRatio = 0.25;
        public readonly List<Bar> Bars = new List<Bar>();
        public readonly List<Pivot> Pivots = new List<Pivot>();
        public readonly List<Signal> Signals = new List<Signal>();
        public readonly List<Zone2> Zones = new List<Zone2>();
        public double AverageRange = double.NaN;
        /// <summary>
        /// Bucket number of the pending bar; only meaningful while _pending is not null.
        /// </summary>
        private long _pendingBucket = long.MinValue;

        public SwingAnalyzer(int period)
        {
            Period = period;
        }

        private long BucketOf(DateTime time)
        {
            // A DateTime tick is 100 ns, so 600,000,000 ticks is one minute. Subtracting one tick
            // puts a time exactly on a boundary into the bucket that ends there: with Period 5,
            // 10:05:00 lands in the 10:00–10:05 bucket, and 10:05:01 in the next one.
            return (time.Ticks - 1L) / (600000000L * Period);
        }

        // Adds one source bar; returns the bar that was closed by it, if any.
        public Bar Feed(Bar bar)
        {
            Bar closed = null;
            long bucket = BucketOf(bar.Time);
            // A source bar from a later bucket first closes the bar still pending, so bucket gaps
            // never merge.
            if (_pending != null && bucket != _pendingBucket)
                closed = CloseBar();
            if (_pending == null)
            {
                // The new bar is stamped with its bucket's end time, (bucket + 1) periods,
                // matching the boundary rule in BucketOf.
                _pending = new Bar
                {
                    Time = new DateTime((bucket + 1L) * 600000000L * Period),
                    Open = bar.Open,
                    High = bar.High,
                    Low = bar.Low,
                    Close = bar.Close,
                    Volume = bar.Volume
                };
                _pendingBucket = bucket;
            }
            else
            {
                _pending.High = Math.Max(_pending.High, bar.High);
                _pending.Low = Math.Min(_pending.Low, bar.Low);
                _pending.Close = bar.Close;
                _pending.Volume += bar.Volume;
            }
            // A source bar stamped exactly on a boundary is the last one of its bucket, so the bar
            // closes at once instead of waiting for the next feed. If both closes happen in one
            // call, Closed fires for both bars but only the second is returned.
            if (bar.Time.Ticks % (600000000L * Period) == 0L)
                closed = CloseBar();
            return closed;
        }

        private Bar CloseBar()
        {
            Bar bar = _pending;
            _pending = null;
            if (bar == null)
                return null;
            Bars.Add(bar);
            // At 3,001 bars the oldest 1,000 go; Trim runs before Index is set, and LastIdx adds
            // the raised base index, so the new bar still gets the right global index.
            if (Bars.Count > 3000)
                Trim();
            bar.Index = LastIdx;
            // True range also covers the gap from the previous close: previous close 100, high
            // 103, low 101 gives max(2, 3, 1) = 3.
            double trueRange = Bars.Count > 1
                ? Math.Max(bar.High - bar.Low, Math.Max(Math.Abs(bar.High - Bars[Bars.Count - 2].Close), Math.Abs(bar.Low - Bars[Bars.Count - 2].Close)))
                : bar.High - bar.Low;
            if (_atrSamples < AtrPeriod)
            {
                _atrSum += trueRange;
                _atrSamples++;
                if (_atrSamples == AtrPeriod)
                    AverageRange = _atrSum / AtrPeriod;
            }
            else
            {
                // Wilder-style smoothing: with period 14, average 2.0 and true range 3.0, the new
                // value is (2.0 × 13 + 3.0) / 14 ≈ 2.071.
                AverageRange = (AverageRange * (AtrPeriod - 1) + trueRange) / AtrPeriod;
            }
            bar.Atr = AverageRange;
            // Order matters: pivots come first so CheckBreakout sees any pivot this bar confirmed,
            // and Closed fires last so handlers see every update.
            DetectPivots();
            CheckBreakout(bar);
            DetectZones();
            Action<SwingAnalyzer, Bar> handler = Closed;
            if (handler != null)
                handler(this, bar);
            return bar;
        }

        private void Trim()
        {
            int count = 1000;
            Bars.RemoveRange(0, count);
            _baseIndex += count;
            // Pivots and zones keep global indexes, so anything older than the new base is checked
            // against the trimmed range.
            Pivots.RemoveAll(IsStalePivot);
            Zones.RemoveAll(IsStaleZone);
        }

        public Bar BarAt(int index)
        {
            // Turns a global index into a list position; indexes already trimmed or not yet
            // reached return null.
            int local = index - _baseIndex;
            if (local < 0 || local >= Bars.Count)
                return null;
            return Bars[local];
        }

        public int LastIdx
        {
            get
            {
                if (Bars.Count != 0)
                    return _baseIndex + Bars.Count - 1;
                return -1;
            }
        }

        private void DetectPivots()
        {
            int count = Bars.Count;
            if (count < 5)
                return;
            Bar mid = Bars[count - 3];
            // The middle of the last five bars must beat the two earlier highs strictly and match
            // or beat the two later ones, so a flat top yields a pivot only at its first bar. One
            // bar can give both a high and a low pivot.
            bool isHigh = mid.High > Bars[count - 5].High && mid.High > Bars[count - 4].High && mid.High >= Bars[count - 2].High && mid.High >= Bars[count - 1].High;
            bool isLow = mid.Low < Bars[count - 5].Low && mid.Low < Bars[count - 4].Low && mid.Low <= Bars[count - 2].Low && mid.Low <= Bars[count - 1].Low;
            int index = _baseIndex + count - 3;
            if (isHigh)
                Pivots.Add(new Pivot { Index = index, Time = mid.Time, Price = mid.High, IsHigh = true });
            if (isLow)
                Pivots.Add(new Pivot { Index = index, Time = mid.Time, Price = mid.Low, IsHigh = false });
            // Past 400 pivots the oldest 100 are dropped, broken or not.
            if (Pivots.Count > 400)
                Pivots.RemoveRange(0, 100);
        }

        public Pivot LatestPivot(bool high)
        {
            // Scans newest first, so the most recent unbroken pivot of the side is returned even
            // when older ones are also unbroken.
            for (int i = Pivots.Count - 1; i >= 0; i--)
            {
                if (Pivots[i].IsHigh == high && !Pivots[i].IsBroken)
                    return Pivots[i];
            }
            return null;
        }

        private void CheckBreakout(Bar bar)
        {
            if (double.IsNaN(AverageRange))
                return;
            Pivot high = LatestPivot(true);
            Pivot low = LatestPivot(false);
            // The close must clear the pivot by BreakoutRatio of the range: pivot 100, range 2.0,
            // ratio 0.1 needs a close of at least 100.2. The upward case is tried first and
            // returns, so one bar yields at most one signal.
            if (high != null && bar.Close >= high.Price + BreakoutRatio * AverageRange)
            {
                MarkBroken(true, bar.Close);
                AddSignal(1, high, bar);
                return;
            }
            if (low != null && bar.Close <= low.Price - BreakoutRatio * AverageRange)
            {
                MarkBroken(false, bar.Close);
                AddSignal(-1, low, bar);
            }
        }

        private void MarkBroken(bool high, double price)
        {
            // Every unbroken pivot of that side that the close has passed is marked, not only the
            // one that triggered, so later breakouts go to pivots further out.
            foreach (Pivot pivot in Pivots)
            {
                if (pivot.IsHigh == high && !pivot.IsBroken)
                {
                    if (high ? price >= pivot.Price : price <= pivot.Price)
                        pivot.IsBroken = true;
                }
            }
        }

        private void AddSignal(int direction, Pivot pivot, Bar bar)
        {
            Signal signal = new Signal();
            signal.Id = ++_nextId;
            signal.Period = Period;
            signal.Direction = direction;
            // The label differs when the previous signal pointed the opposite way; the first
            // signal (LastDirection 0) always takes the default label.
            signal.Label = LastDirection == -direction ? StringResources.Qy() : StringResources.sd();
            signal.Entry = pivot.Price;
            signal.Stop = bar.Close;
            signal.Target = AverageRange;
            signal.Time = bar.Time;
            signal.BarIndex = LastIdx;
            Signals.Add(signal);
            // Past 300 signals the oldest 100 are dropped; LastSignal still holds the newest.
            if (Signals.Count > 300)
                Signals.RemoveRange(0, 100);
            LastDirection = direction;
            LastSignal = signal;
        }

        private void DetectZones()
        {
            int count = Bars.Count;
            if (count < 3 || double.IsNaN(AverageRange))
                return;
            Bar first = Bars[count - 3];
            Bar last = Bars[count - 1];
            // The gap must reach the larger of twice MinZoneAbs and MinZoneRatio of the range:
            // with defaults and a range of 10 that is max(0.5, 1.0) = 1.0, so an upward zone needs
            // the third bar's low at least 1.0 above the first bar's high.
            double minGap = Math.Max(2.0 * MinZoneAbs, MinZoneRatio * AverageRange);
            if (last.Low - first.High >= minGap)
            {
                // The zone is stamped with the third bar's time and index, which keeps that bar
                // from counting as a touch in UpdateZones.
                Zones.Add(new Zone2 { Id = ++_nextId, Period = Period, Direction = 1, Top = last.Low, Bottom = first.High, Time = last.Time, StartIndex = LastIdx });
            }
            else if (first.Low - last.High >= minGap)
            {
                Zones.Add(new Zone2 { Id = ++_nextId, Period = Period, Direction = -1, Top = first.Low, Bottom = last.High, Time = last.Time, StartIndex = LastIdx });
            }
            if (Zones.Count > 400)
                Zones.RemoveRange(0, 100);
        }

        public void UpdateZones(Bar bar)
        {
            foreach (Zone2 zone in Zones)
            {
                // Zones already at the status set on a break are skipped, as are zones formed at
                // or after this bar.
                if (zone.Status == StringResources.StringAt6077() || zone.Time >= bar.Time)
                    continue;
                // An upward zone is touched when the bar's low reaches the top; a downward zone
                // when the high reaches the bottom.
                bool touched = zone.Direction > 0 ? bar.Low <= zone.Top : bar.High >= zone.Bottom;
                if (!touched)
                    continue;
                if (zone.TouchCount == 0)
                    zone.FirstTouchTime = bar.Time;
                zone.TouchCount++;
                bool broken = zone.Direction > 0 ? bar.Close < zone.Bottom : bar.Close > zone.Top;
                bool deep = zone.Direction > 0 ? bar.Low <= zone.Mid : bar.High >= zone.Mid;
                // A close past the far edge overrides everything; reaching the midpoint comes
                // next; a shallow touch only moves a zone out of its starting status and otherwise
                // leaves it unchanged.
                zone.Status = broken ? StringResources.StringAt6077()
                    : deep ? StringResources.StringAt6078()
                    : zone.Status == StringResources.sh() ? StringResources.alH()
                    : zone.Status;
            }
        }

        public bool IsImpulse(Bar bar, int direction)
        {
            // Uses the range recorded on the bar when there is one, so older bars are judged by
            // the range in force when they closed.
            double atr = double.IsNaN(bar.Atr) ? AverageRange : bar.Atr;
            if (double.IsNaN(atr) || atr <= 0.0)
                return false;
            double move = (bar.Close - bar.Open) * direction;
            double range = bar.High - bar.Low;
            if (range <= 0.0 || move <= 0.0)
                return false;
            // Share of the bar's range between the close and the opposite extreme.
            double closeRatio = direction > 0 ? (bar.Close - bar.Low) / range : (bar.High - bar.Close) / range;
            // All three tests must pass. Direction 1, open 100, close 101, high 101.1, low 99.9,
            // range 1.5: move 1 ≥ 0.9, efficiency 1 / 1.2 ≈ 0.83 ≥ 0.6, close share 1.1 / 1.2 ≈
            // 0.92 ≥ 0.75, so it counts as an impulse.
            return move >= MinMoveRatio * atr && move / range >= MinEfficiency && closeRatio >= 1.0 - MinCloseRatio;
        }

        private bool IsStalePivot(Pivot pivot)
        {
            return pivot.Index < _baseIndex;
        }

        private bool IsStaleZone(Zone2 zone)
        {
            // Trimmed zones still at their starting status or the status after a shallow touch are
            // kept; all other trimmed zones are removed.
            return zone.StartIndex < _baseIndex && zone.Status != StringResources.sh() && zone.Status != StringResources.alH();
        }
    }
}

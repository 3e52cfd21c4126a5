/*
 * Keeps daily figures keyed to a trading day that starts at 18:00, votes a daily bias from them,
 * compares volume with past volume at the same minute of day, and tracks how price behaves around
 * a price band. DailySessionTracker.Update must get every bar in time order; it rolls the finished
 * day into the previous-day fields and a 30-day history that TrendClassifier.Classify reads
 * through HasPrev and RecentRange. MinuteVolumeRatio and TrendState keep their own state across
 * calls and are fed one bar at a time.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace App.Guard
{
    // Tracks the current and previous trading day (day boundary at 18:00)
    // and the overnight range.
    public sealed class DailySessionTracker
    {
        public int DayCount;

        public static DateTime TradingDate(DateTime time)
        {
            // Shifting by six hours moves times from 18:00 on into the next date: 18:30 on one day
            // becomes 00:30 the next, while 17:59 keeps its date.
            return time.AddHours(6.0).Date;
        }

        public bool NewDay { get; private set; }

        public void Update(Bar bar)
        {
            DateTime day = TradingDate(bar.Time);
            NewDay = day != currentDate;
            if (NewDay)
            {
                // Nothing is archived on the first day, so HasPrev stays false until a second
                // trading day begins.
                if (currentDate != DateTime.MinValue && !double.IsNaN(CurrentDayOpen))
                {
                    // Each history entry holds open, high, low and close, in that order;
                    // RecentRange reads positions 1 and 2.
                    _history.Add(new double[] { CurrentDayOpen, DayHigh, DayLow, LastClose });
                    if (_history.Count > 30)
                        _history.RemoveAt(0);
                    PrevDayOpen = CurrentDayOpen;
                    PrevDayHigh = DayHigh;
                    PrevDayLow = DayLow;
                    PrevDayClose = LastClose;
                }
                currentDate = day;
                CurrentDayOpen = bar.Open;
                DayHigh = bar.High;
                DayLow = bar.Low;
                // The session range restarts from the day's first bar whatever its time of day.
                SessionHigh = bar.High;
                SessionLow = bar.Low;
                DayCount++;
            }
            else
            {
                DayHigh = Math.Max(DayHigh, bar.High);
                DayLow = Math.Min(DayLow, bar.Low);
            }
            TimeSpan timeOfDay = bar.Time.TimeOfDay;
            // Overnight is after 18:00 up to and including 09:30; bars in the day session leave
            // the session range unchanged.
            bool overnight = timeOfDay > new TimeSpan(18, 0, 0) || timeOfDay <= new TimeSpan(9, 30, 0);
            if (overnight && !NewDay)
            {
                SessionHigh = Math.Max(SessionHigh, bar.High);
                SessionLow = Math.Min(SessionLow, bar.Low);
            }
            LastClose = bar.Close;
        }

        public bool IsRegularHours(DateTime time)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            // Open after 09:30 up to and including 17:00, judged on the time of day alone.
            return timeOfDay > new TimeSpan(9, 30, 0) && timeOfDay <= new TimeSpan(17, 0, 0);
        }

        // Highest high and lowest low of the last completed days.
        public void RecentRange(int days, out double high, out double low)
        {
            high = double.NaN;
            low = double.NaN;
            int count = _history.Count;
            if (count == 0)
                return;
            // Covers the last days completed days, or all of them when fewer are stored; both
            // outputs stay NaN when none are.
            for (int i = Math.Max(0, count - days); i < count; i++)
            {
                high = double.IsNaN(high) ? _history[i][1] : Math.Max(high, _history[i][1]);
                low = double.IsNaN(low) ? _history[i][2] : Math.Min(low, _history[i][2]);
            }
        }

        public bool HasPrev
        {
            get { return !double.IsNaN(PrevDayClose); }
        }

        public double CurrentDayOpen = double.NaN;
        public double PrevDayOpen = double.NaN;
        public double PrevDayHigh = double.NaN;
        public double PrevDayLow = double.NaN;
        public double PrevDayClose = double.NaN;
        public double DayHigh = double.NaN;
        public double DayLow = double.NaN;
        public double SessionHigh = double.NaN;
        public double SessionLow = double.NaN;
        public double LastClose = double.NaN;
        public DateTime currentDate = DateTime.MinValue;
        private readonly List<double[]> _history = new List<double[]>();
    }

    // Votes a daily bias from the previous day's body, the given bias and the
    // price position in the recent five-day range.
    public static class TrendClassifier
    {
        public const string LongLabel = "LONG";
        public const string ShortLabel = "SHORT";
        public const string NeutralLabel = "NEUTRAL";
        public const string ContextConflictLabel = "D1_CONTEXT_CONFLICT";

        public static string Classify(DailySessionTracker tracker, int bias, double price, out int longVotes, out int shortVotes, out int dailyDirection)
        {
            // All outputs are reset first, so a call without a previous day returns zero votes and
            // no daily direction.
            longVotes = shortVotes = 0;
            dailyDirection = 0;
            if (!tracker.HasPrev)
                return StringResources.bP();
            double prevRange = tracker.PrevDayHigh - tracker.PrevDayLow;
            double prevBody = tracker.PrevDayClose - tracker.PrevDayOpen;
            // The previous day sets a direction only when its body is at least 30% of its range:
            // open 100, close 103, high 104, low 99 gives 3 ≥ 1.5, so +1.
            if (prevRange > 0.0 && Math.Abs(prevBody) >= 0.3 * prevRange)
                dailyDirection = Math.Sign(prevBody);
            double high, low;
            tracker.RecentRange(5, out high, out low);
            // Position within the five-day range, from 0 at the low to 1 at the high; with no
            // usable range it is 0.5, which casts a long vote.
            double position = !double.IsNaN(high) && high > low ? (price - low) / (high - low) : 0.5;
            if (dailyDirection > 0)
                longVotes++;
            if (dailyDirection < 0)
                shortVotes++;
            if (bias > 0)
                longVotes++;
            if (bias < 0)
                shortVotes++;
            if (position >= 0.5)
                longVotes++;
            else
                shortVotes++;
            // A daily direction opposite to a non-zero bias returns before any vote counting.
            if (dailyDirection != 0 && bias != 0 && dailyDirection == -bias)
                return StringResources.StringAt6079();
            // Daily +1, bias 0, position 0.7 gives two long votes and none short, so long; with
            // position 0.3 it is 1 to 1 and falls through to the last result.
            if (longVotes >= 2 && bias >= 0 && longVotes > shortVotes)
                return StringResources.bD();
            if (shortVotes >= 2 && bias <= 0 && shortVotes > longVotes)
                return StringResources.bc();
            return StringResources.bP();
        }
    }

    // Ratio of a bar's volume to the median volume of the same minute of day.
    public sealed class MinuteVolumeRatio
    {
        private static int MinuteOfDay(DateTime time)
        {
            return time.Hour * 60 + time.Minute;
        }

        public double ComputeRatio(Bar bar)
        {
            int minute = MinuteOfDay(bar.Time);
            List<double> history;
            if (!_history.TryGetValue(minute, out history))
            {
                history = new List<double>();
                _history[minute] = history;
            }
            double ratio = double.NaN;
            // Needs five earlier samples for this minute; the current bar is compared before its
            // own volume is added, so it never counts toward its own median.
            if (history.Count >= 5)
            {
                List<double> sorted = new List<double>(history);
                sorted.Sort();
                // With history 10, 20, 30, 40, 50, 60 the median is (30 + 40) / 2 = 35, so a
                // volume of 70 gives a ratio of 2.0.
                double median = sorted.Count % 2 == 1
                    ? sorted[sorted.Count / 2]
                    : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
                if (median > 0.0)
                    ratio = bar.Volume / median;
            }
            history.Add(bar.Volume);
            // Only the latest HistoryLength volumes per minute are kept, oldest dropped first.
            if (history.Count > HistoryLength)
                history.RemoveAt(0);
            return ratio;
        }

        private readonly Dictionary<int, List<double>> _history = new Dictionary<int, List<double>>();
        public int HistoryLength = 20;
    }

    // Classifies how price reacts to one price band.
    public sealed class TrendState
    {
        public string Name;
        public int Direction;
        public int insideCount;
        public int Step;
        public double maxProgress;
        public double sumExtra;
        public double extraCount;
        /// <summary>
        /// Side from which price last entered the band; it keeps its old value when the entry
        /// happens with no known Direction.
        /// </summary>
        private int _entryDirection;
        private int _reversalDirection;
        public string Status = StringResources.Bo();
        public DateTime StatusTime = DateTime.MinValue;
        /// <summary>
        /// -1 means no reversal is being followed; otherwise it counts bars since the reversal
        /// close.
        /// </summary>
        private int _reversalBars = -1;

        public TrendState(string name)
        {
            Name = name;
        }

        private void SetStatus(string status, DateTime time)
        {
            Status = status;
            StatusTime = time;
        }

        public void Evaluate(Bar bar, double low, double high, double range, double extra)
        {
            if (double.IsNaN(low) || double.IsNaN(high) || double.IsNaN(range) || range <= 0.0)
                return;
            // A band of zero width is widened by 5% of range on each side so that touches can
            // register.
            if (high - low < 1e-09)
            {
                low -= 0.05 * range;
                high += 0.05 * range;
            }
            // Side of the close against the band: 1 above, -1 below, 0 inside; inside means the
            // bar's range overlaps the band at all.
            int side = bar.Close > high ? 1 : bar.Close < low ? -1 : 0;
            bool inside = bar.Low <= high && bar.High >= low;
            if (inside)
            {
                if (insideCount == 0)
                {
                    _entryDirection = Direction != 0 ? Direction : _entryDirection;
                    SetStatus(StringResources.KD(), bar.Time);
                    maxProgress = 0.0;
                }
                insideCount++;
                if (!double.IsNaN(extra))
                {
                    sumExtra += extra;
                    extraCount++;
                }
                // How far the bar reached into the band from the entry side: band 100–102, range
                // 4, entry from above and a low of 101 give (102 − 101) / 4 = 0.25.
                double progress = _entryDirection > 0 ? (high - bar.Low) / range
                    : _entryDirection < 0 ? (bar.High - low) / range
                    : 0.0;
                maxProgress = Math.Max(maxProgress, progress);
                // A bar that crossed the far edge of the band but closed back on the entry side
                // takes this status.
                if (side == _entryDirection && _entryDirection != 0 && (_entryDirection > 0 ? bar.Low < low : bar.High > high))
                    SetStatus(StringResources.Ir(), bar.Time);
                else if (side == 0)
                    SetStatus(StringResources.StringAt6080(), bar.Time);
            }
            // The three branches are tried in order: an opposite close within five bars of a
            // reversal ends it, with a status that depends on whether it had reached three steps;
            // a close on the other side from Direction starts a reversal; a further close on the
            // reversal side adds a step.
            if (side != 0 && _reversalBars >= 0 && side == -_reversalDirection && _reversalBars <= 5)
            {
                SetStatus(Step >= 3 ? StringResources.StringAt6082() : StringResources.StringAt6081(), bar.Time);
                _reversalBars = -1;
                Step = 0;
            }
            else if (side != 0 && Direction != 0 && side != Direction)
            {
                SetStatus(StringResources.KJ(), bar.Time);
                _reversalBars = 0;
                _reversalDirection = side;
                Step = 1;
            }
            else if (side != 0 && side == _reversalDirection && _reversalBars >= 0)
            {
                Step++;
                _reversalBars++;
                if (Step == 3)
                    SetStatus(StringResources.StringAt6083(), bar.Time);
                // Past five bars, following stops without a status change.
                if (_reversalBars > 5)
                    _reversalBars = -1;
            }
            if (!inside)
            {
                // Leaving the band clears the inside counters, so the next touch starts fresh.
                insideCount = 0;
                sumExtra = 0.0;
                extraCount = 0.0;
            }
            // Direction is updated last, so the branches above compare against the side of the
            // previous outside close.
            if (side != 0)
                Direction = side;
        }

        public int MinutesSince(DateTime time)
        {
            // Rounded to the nearest minute; -1 means the status was never set.
            if (StatusTime != DateTime.MinValue)
                return (int)Math.Round((time - StatusTime).TotalMinutes);
            return -1;
        }
    }

    /// <summary>
    /// Numeric fields stay NaN until something assigns them.
    /// </summary>
    public sealed class IndicatorSnapshot
    {
        public int BarCount;
        public double Minimum = double.NaN;
        public double Maximum = double.NaN;
        public double Average = double.NaN;
        public double Deviation = double.NaN;
        public double Median = double.NaN;
        public string Label = StringResources.B();
    }
}

/*
 * Turns a stream of price bars into time-stamped event notes and a one-row text report. RecordBar
 * is called once per bar: it updates session levels, a volume ratio, three swing analyzers and
 * four trend trackers, and appends notable changes to a capped event list. BuildReport then reads
 * that shared state, plus the latest IndicatorSnapshot, to build 70 columns. Most of those columns
 * are scaled by an average range and multiplied by the requested direction, so their sign flips
 * for the opposite side. Until enough bars have been recorded, columns that need history come out
 * as the Format placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace App.Guard
{
    public sealed class MarketReporter
    {
        public const string VersionTag = "MIE 1.0.0";
        /// <summary>
        /// Every number written into the report goes through this culture, so the output does not
        /// depend on the machine's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
        public double smoothingFactor = 0.25;
        /// <summary>
        /// The three analyzers are built with 1, 5 and 15. The fast one supplies the fallback atr
        /// when the snapshot has no usable Median, and the slow one supplies the report's preferred
        /// scaling range.
        /// </summary>
        public readonly SwingAnalyzer fastAverage = new SwingAnalyzer(1);
        public readonly SwingAnalyzer midAverage = new SwingAnalyzer(5);
        public readonly SwingAnalyzer slowAverage = new SwingAnalyzer(15);
        public readonly DailySessionTracker sessionLevels = new DailySessionTracker();
        private readonly MinuteVolumeRatio volumeRatio = new MinuteVolumeRatio();
        /// <summary>
        /// RecordBar feeds each tracker a different pair of reference levels. A tracker is logged
        /// by name when its StatusTime equals the current bar's time and its status is one of five
        /// watched values.
        /// </summary>
        public readonly TrendState fastTracker = new TrendState(StringResources.StringAt6084());
        public readonly TrendState midTracker = new TrendState(StringResources.cW());
        public readonly TrendState slowTracker = new TrendState(StringResources.hv());
        public readonly TrendState sessionTracker = new TrendState(StringResources.StringAt6085());
        /// <summary>
        /// Parallel histories: one ratio is added per bar and both lists are trimmed together, so
        /// ratios[i] always belongs to bars[i].
        /// </summary>
        private readonly System.Collections.Generic.List<Bar> bars = new System.Collections.Generic.List<Bar>();
        private readonly System.Collections.Generic.List<double> ratios = new System.Collections.Generic.List<double>();
        /// <summary>
        /// Time-stamped notes, oldest first, capped by AddEvent; BuildReport filters them by age
        /// and by text.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.DateTime, string>> events = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.DateTime, string>>();
        /// <summary>
        /// Replaced on every RecordBar; a null argument becomes an empty snapshot, so later reads
        /// never see null.
        /// </summary>
        private IndicatorSnapshot snapshot = new IndicatorSnapshot();
        public Bar LastBar;
        /// <summary>
        /// Holds the Id of the last signal already logged for each analyzer. TrackSignal updates it
        /// by ref, so a signal is not logged again while it stays the latest.
        /// </summary>
        private long lastMidSignalId;
        private long lastSlowSignalId;
        private long lastFastSignalId;
        /// <summary>
        /// 70 header names; BuildReport returns the same number of columns, in the fixed order of
        /// its Add calls.
        /// </summary>
        public static readonly string[] ColumnNames = new[] {
            StringResources.StringAt6105(),
            StringResources.StringAt6106(),
            StringResources.StringAt6107(),
            StringResources.StringAt6108(),
            StringResources.StringAt6109(),
            StringResources.StringAt6110(),
            StringResources.StringAt6111(),
            StringResources.StringAt6112(),
            StringResources.StringAt6113(),
            StringResources.StringAt6114(),
            StringResources.StringAt6115(),
            StringResources.StringAt6116(),
            StringResources.StringAt6117(),
            StringResources.StringAt6118(),
            StringResources.StringAt6119(),
            StringResources.StringAt6120(),
            StringResources.StringAt6121(),
            StringResources.StringAt6122(),
            StringResources.StringAt6123(),
            StringResources.StringAt6124(),
            StringResources.StringAt6125(),
            StringResources.StringAt6126(),
            StringResources.StringAt6127(),
            StringResources.StringAt6128(),
            StringResources.StringAt6129(),
            StringResources.StringAt6130(),
            StringResources.StringAt6131(),
            StringResources.StringAt6132(),
            StringResources.StringAt6133(),
            StringResources.StringAt6134(),
            StringResources.StringAt6135(),
            StringResources.StringAt6136(),
            StringResources.StringAt6137(),
            StringResources.StringAt6138(),
            StringResources.StringAt6139(),
            StringResources.StringAt6140(),
            StringResources.StringAt6141(),
            StringResources.StringAt6142(),
            StringResources.StringAt6143(),
            StringResources.StringAt6144(),
            StringResources.StringAt6145(),
            StringResources.StringAt6146(),
            StringResources.StringAt6147(),
            StringResources.StringAt6148(),
            StringResources.StringAt6149(),
            StringResources.StringAt6150(),
            StringResources.StringAt6151(),
            StringResources.StringAt6152(),
            StringResources.StringAt6153(),
            StringResources.StringAt6154(),
            StringResources.StringAt6155(),
            StringResources.StringAt6156(),
            StringResources.StringAt6157(),
            StringResources.StringAt6158(),
            StringResources.StringAt6159(),
            StringResources.StringAt6160(),
            StringResources.StringAt6161(),
            StringResources.StringAt6162(),
            StringResources.StringAt6163(),
            StringResources.StringAt6164(),
            StringResources.StringAt6165(),
            StringResources.StringAt6166(),
            StringResources.StringAt6167(),
            StringResources.StringAt6168(),
            StringResources.StringAt6169(),
            StringResources.StringAt6170(),
            StringResources.StringAt6171(),
            StringResources.StringAt6172(),
            StringResources.StringAt6173(),
            StringResources.StringAt6174()
        };

        public MarketReporter()
        {
            // Runs once. Field initializers run before this, so each analyzer gets 0.25; an object
            // initializer that sets smoothingFactor runs afterwards and is not copied.
            foreach (var contract in new[] { fastAverage, midAverage, slowAverage })
            {
                contract.MinZoneAbs = smoothingFactor;
            }
        }

        private void AddEvent(DateTime time, string text)
        {
            // With a cap of 200, the 201st note drops the oldest 50 and leaves 151, so the list is
            // shifted once per 50 additions rather than on each one.
            events.Add(new KeyValuePair<DateTime, string>(time, text));
            if (events.Count > 200)
            {
                events.RemoveRange(0, 50);
            }
        }

        public void RecordBar(DateTime time, double open, double high, double low, double close, double volume, IndicatorSnapshot indicators)
        {
            // This instance is stored in bars and given to the mid and slow analyzers; the fast
            // analyzer receives a separate object built from the same values.
            var bar = new Bar
            {
                Time = time,
                Open = open,
                High = high,
                Low = low,
                Close = close,
                Volume = volume
            };
            snapshot = indicators ?? new IndicatorSnapshot();
            // Updated before the level-cross checks below, so they read PrevDayHigh, SessionHigh
            // and the other levels as they stand after this call.
            sessionLevels.Update(bar);
            // Computed before the bar is appended; the ratio is stored in ratios and also passed
            // to all four trackers.
            var ratio = volumeRatio.ComputeRatio(bar);
            bars.Add(bar);
            ratios.Add(ratio);
            // At 601 bars the oldest 200 of each list are removed, leaving 401. BuildReport needs
            // at most 61 bars of history, so that history stays available.
            if (bars.Count > 600)
            {
                bars.RemoveRange(0, 200);
                ratios.RemoveRange(0, 200);
            }

            fastAverage.Feed(new Bar
            {
                Time = time,
                Open = open,
                High = high,
                Low = low,
                Close = close,
                Volume = volume
            });
            // Only the mid analyzer's return value is kept; when it is non-null, it is tested
            // below for impulses in both directions.
            var pivot = midAverage.Feed(bar);
            slowAverage.Feed(bar);
            // Runs after all three Feed calls and passes the shared bar to every analyzer,
            // including the fast one.
            foreach (var analyzer in new[] { fastAverage, midAverage, slowAverage })
            {
                analyzer.UpdateZones(bar);
            }

            // Example: a Median of NaN or 0 falls back to the fast analyzer's AverageRange, while
            // a Median of 1.8 is used as is. BuildReport repeats this same choice.
            var atr = !double.IsNaN(snapshot.Median) && snapshot.Median > 0.0
                ? snapshot.Median
                : fastAverage.AverageRange;
            // Checked after the feeds, so any change they make to LastSignal is logged under this
            // bar's time.
            TrackSignal(fastAverage, ref lastFastSignalId, time);
            TrackSignal(midAverage, ref lastMidSignalId, time);
            TrackSignal(slowAverage, ref lastSlowSignalId, time);
            if (pivot != null)
            {
                // Both sides are tested independently, so one pivot can log two notes.
                if (midAverage.IsImpulse(pivot, 1))
                {
                    AddEvent(time, StringResources.StringAt6086());
                }

                if (midAverage.IsImpulse(pivot, -1))
                {
                    AddEvent(time, StringResources.StringAt6087());
                }
            }

            // Previous-day levels are checked on every bar; session levels only when
            // IsRegularHours accepts the bar's time.
            CheckLevelCross(bar, sessionLevels.PrevDayHigh, 1, StringResources.aLc());
            CheckLevelCross(bar, sessionLevels.PrevDayLow, -1, StringResources.aLD());
            if (sessionLevels.IsRegularHours(time))
            {
                CheckLevelCross(bar, sessionLevels.SessionHigh, 1, StringResources.StringAt6088());
                CheckLevelCross(bar, sessionLevels.SessionLow, -1, StringResources.StringAt6089());
            }

            fastTracker.Evaluate(bar, snapshot.Average, snapshot.Deviation, atr, ratio);
            midTracker.Evaluate(bar, snapshot.Minimum, snapshot.Minimum, atr, ratio);
            slowTracker.Evaluate(bar, snapshot.Maximum, snapshot.Maximum, atr, ratio);
            sessionTracker.Evaluate(bar, sessionLevels.CurrentDayOpen, sessionLevels.CurrentDayOpen, atr, ratio);
            foreach (var tracker in new[] { fastTracker, midTracker, slowTracker, sessionTracker })
            {
                // The note is built from the status, a separator and the tracker's name.
                if (tracker.StatusTime == time &&
                    (tracker.Status == StringResources.Ir() || tracker.Status == StringResources.KJ() ||
                     tracker.Status == StringResources.StringAt6083() || tracker.Status == StringResources.StringAt6081() ||
                     tracker.Status == StringResources.StringAt6082()))
                {
                    AddEvent(time, tracker.Status + StringResources.Bb() + tracker.Name);
                }
            }

            // Set last, so that during this call LastBar still refers to the previous bar.
            LastBar = bar;
        }

        private void TrackSignal(SwingAnalyzer analyzer, ref long lastId, DateTime time)
        {
            // A note is written whenever the latest signal's Id differs from the stored one. It
            // joins the signal's label, a side text chosen by the sign of Direction, the
            // analyzer's Period and a suffix.
            if (analyzer.LastSignal != null && analyzer.LastSignal.Id != lastId)
            {
                lastId = analyzer.LastSignal.Id;
                AddEvent(time, analyzer.LastSignal.Label + (analyzer.LastSignal.Direction > 0 ? StringResources.StringAt6091() : StringResources.StringAt6090()) + analyzer.Period + StringResources.RR());
            }
        }

        private void CheckLevelCross(Bar bar, double level, int side, string name)
        {
            // Levels that are not yet known are NaN and produce no note.
            if (double.IsNaN(level))
            {
                return;
            }

            // Side 1 notes a bar that traded above the level but closed below it; side -1 notes
            // the mirror case. Example: level 100, high 100.4 and close 99.7 log the side-1 note,
            // while a close of exactly 100 logs nothing.
            if (side > 0 && bar.High > level && bar.Close < level)
            {
                AddEvent(bar.Time, StringResources.StringAt6092() + name + StringResources.StringAt6093());
            }

            if (side < 0 && bar.Low < level && bar.Close > level)
            {
                AddEvent(bar.Time, StringResources.StringAt6092() + name + StringResources.StringAt6094());
            }
        }

        /// <summary>
        /// Skips NaN entries: {2, NaN, 4} gives 3. An empty or all-NaN input gives NaN.
        /// </summary>
        private static double Average(IEnumerable<double> values)
        {
            double sum = 0.0;
            var count = 0;
            foreach (double value in values)
            {
                if (!double.IsNaN(value))
                {
                    sum += value;
                    count++;
                }
            }

            return count == 0 ? double.NaN : sum / count;
        }

        private string Format(double value, string format = "0.###")
        {
            // NaN and infinities, including those from dividing by a zero range, become the
            // resource placeholder instead of numeric text.
            return !double.IsNaN(value) && !double.IsInfinity(value)
                ? value.ToString(format, Invariant)
                : StringResources.B();
        }

        /// <summary>
        /// direction picks the side the report is read from. Values multiplied by it change sign
        /// for -1, and a direction of 0 zeroes them.
        /// </summary>
        public string[] BuildReport(int direction)
        {
            var columns = new List<string>();
            var last = LastBar;
            var barTime = last?.Time ?? DateTime.MinValue;
            var slowRange = slowAverage.AverageRange;
            var atr = !double.IsNaN(snapshot.Median) && snapshot.Median > 0.0 ? snapshot.Median : fastAverage.AverageRange;
            // This is the scaling range for most columns: the slow analyzer's AverageRange when it
            // is positive, else four times atr. Example: a slowRange of NaN with atr 2.5 gives 10.
            var averageRange = !double.IsNaN(slowRange) && slowRange > 0.0 ? slowRange : atr * 4.0;
            var barCount = bars.Count;
            // Net close change over count bars in range units, defined only when there are more
            // than count bars. Example: count 15, a close of 105 fifteen bars back, a last close
            // of 110 and a range of 10 give 0.5.
            Func<int, double> changeOverBars = count =>
            {
                if (barCount <= count)
                {
                    return double.NaN;
                }

                return (bars[barCount - 1].Close - bars[barCount - 1 - count].Close) / averageRange;
            };
            var efficiency = double.NaN;
            var againstBars = 0;
            // Efficiency over the last 30 close-to-close steps, which needs 31 bars: the net move
            // divided by the summed absolute steps, from 0 to 1. Thirty steps of +1 give 30/30 =
            // 1, alternating moves give close to 0, and a flat path gives 0.
            if (barCount > 30)
            {
                var path = 0.0;
                for (int index = barCount - 30; index < barCount; index++)
                {
                    path += Math.Abs(bars[index].Close - bars[index - 1].Close);
                }

                efficiency = path > 0.0 ? Math.Abs(bars[barCount - 1].Close - bars[barCount - 31].Close) / path : 0.0;
            }

            // Counts the bars among the last 15 whose body points against direction; bars with
            // Close equal to Open count for neither side.
            if (barCount > 15)
            {
                for (int index = barCount - 15; index < barCount; index++)
                {
                    if ((bars[index].Close - bars[index].Open) * direction < 0.0)
                    {
                        againstBars++;
                    }
                }
            }

            var change30 = changeOverBars(30);
            // Example: efficiency 0.5 with change30 at -1.2 takes the third branch, and the sign
            // of change30 picks StringAt6096. Efficiency 0.25 falls to StringAt6095 whatever the
            // change, and efficiency below 0.2 gives eX().
            var regime = double.IsNaN(efficiency)
                ? StringResources.B()
                : efficiency < 0.2
                    ? StringResources.eX()
                    : Math.Abs(change30) >= 1.0 && efficiency >= 0.35
                        ? change30 > 0.0 ? StringResources.StringAt6097() : StringResources.StringAt6096()
                        : StringResources.StringAt6095();
            // The comparison parses as (change30 > 0) == (direction > 0), so a zero direction is
            // treated like a down side. Regimes without the prefix pass through unchanged.
            var regimeSide = regime.StartsWith(StringResources.StringAt6098())
                ? change30 > 0.0 == direction > 0 ? StringResources.StringAt6100() : StringResources.StringAt6099()
                : regime;
            // Mean bar range of the last 5 bars over the mean of the 20 bars before them. The 1e-9
            // floor keeps a flat history from dividing by zero. Example: 3 over 2 gives 1.5, which
            // is at least 1.3, so the label is StringAt6103.
            var rangeExpansion = barCount <= 25
                ? double.NaN
                : Average(bars.Skip(barCount - 5).Select(bar => bar.High - bar.Low)) /
                  Math.Max(1e-09, Average(bars.Skip(barCount - 25).Take(20).Select(bar => bar.High - bar.Low)));
            var expansionLabel = double.IsNaN(rangeExpansion)
                ? StringResources.B()
                : rangeExpansion >= 1.3
                    ? StringResources.StringAt6103()
                    : rangeExpansion <= 0.7
                        ? StringResources.StringAt6102()
                        : StringResources.StringAt6101();
            // Five-bar close change in range units, signed by direction.
            var momentum = barCount > 5 ? (bars[barCount - 1].Close - bars[barCount - 6].Close) * direction / averageRange : double.NaN;
            var lastRatio = ratios.Count > 0 ? ratios[ratios.Count - 1] : double.NaN;
            var recentRatio = ratios.Count >= 5 ? Average(ratios.Skip(ratios.Count - 5)) : double.NaN;
            // The baseline is the 15 ratios just before the last 5, so the two windows do not
            // overlap. The ratio column below is NaN when either average is NaN.
            var baseRatio = ratios.Count >= 20 ? Average(ratios.Skip(ratios.Count - 20).Take(15)) : double.NaN;
            columns.Add(StringResources.StringAt6104());
            columns.Add(Format(atr, StringResources.Eo()));
            columns.Add(Format(slowRange, StringResources.Eo()));
            columns.Add(Format(changeOverBars(15), StringResources.Bew()));
            columns.Add(Format(change30, StringResources.Bew()));
            columns.Add(Format(changeOverBars(60), StringResources.Bew()));
            columns.Add(Format(efficiency, StringResources.Bew()));
            columns.Add(againstBars.ToString(Invariant));
            columns.Add(regime);
            columns.Add(regimeSide);
            columns.Add(Format(rangeExpansion, StringResources.Bew()));
            columns.Add(expansionLabel);
            columns.Add(Format(momentum, StringResources.Bew()));
            columns.Add(Format(lastRatio, StringResources.Bew()));
            columns.Add(Format(recentRatio, StringResources.Bew()));
            columns.Add(Format(recentRatio / baseRatio, StringResources.Bew()));
            var lastPrice = last?.Close ?? double.NaN;
            // Distance of the last close outside the band from low to high, zero inside it.
            // Example: band 100 to 102, close 105, range 10 and direction -1 give -0.3.
            Func<double, double, double> zoneDistance = (low, high) =>
            {
                if (double.IsNaN(low))
                {
                    return double.NaN;
                }

                return (lastPrice > high ? lastPrice - high : lastPrice < low ? lastPrice - low : 0.0) / averageRange * direction;
            };
            // The fast tracker block has seven columns; the mid, slow and session blocks below
            // have four each.
            columns.Add((fastTracker.Direction * direction).ToString(Invariant));
            columns.Add(fastTracker.Status);
            columns.Add(fastTracker.MinutesSince(barTime).ToString(Invariant));
            columns.Add(Format(fastTracker.maxProgress, StringResources.Bew()));
            columns.Add(fastTracker.insideCount.ToString(Invariant));
            // NaN when extraCount is zero, so Format prints the placeholder.
            columns.Add(Format(fastTracker.extraCount > 0d ? fastTracker.sumExtra / fastTracker.extraCount : double.NaN, StringResources.Bew()));
            columns.Add(Format(zoneDistance(snapshot.Average, snapshot.Deviation), StringResources.Bew()));
            columns.Add((midTracker.Direction * direction).ToString(Invariant));
            columns.Add(midTracker.Status);
            columns.Add(midTracker.MinutesSince(barTime).ToString(Invariant));
            columns.Add(Format(zoneDistance(snapshot.Minimum, snapshot.Minimum), StringResources.Bew()));
            columns.Add((slowTracker.Direction * direction).ToString(Invariant));
            columns.Add(slowTracker.Status);
            columns.Add(slowTracker.MinutesSince(barTime).ToString(Invariant));
            columns.Add(Format(zoneDistance(snapshot.Maximum, snapshot.Maximum), StringResources.Bew()));
            columns.Add((sessionTracker.Direction * direction).ToString(Invariant));
            columns.Add(sessionTracker.Status);
            columns.Add(sessionTracker.MinutesSince(barTime).ToString(Invariant));
            columns.Add(Format(zoneDistance(sessionLevels.CurrentDayOpen, sessionLevels.CurrentDayOpen), StringResources.Bew()));
            // Unlike zoneDistance, this is not multiplied by direction: a positive value means the
            // level is above the last close.
            Func<double, double> distanceFromLast = level => double.IsNaN(level) ? double.NaN : (level - lastPrice) / averageRange;
            columns.Add(Format(distanceFromLast(sessionLevels.PrevDayHigh), StringResources.Bew()));
            columns.Add(Format(distanceFromLast(sessionLevels.PrevDayLow), StringResources.Bew()));
            columns.Add(Format(distanceFromLast(sessionLevels.SessionHigh), StringResources.Bew()));
            columns.Add(Format(distanceFromLast(sessionLevels.SessionLow), StringResources.Bew()));
            // Keeps notes stamped no more than 30 minutes before the last bar's time; notes
            // stamped later also pass.
            Func<KeyValuePair<DateTime, string>, bool> isRecent = item => (barTime - item.Key).TotalMinutes <= 30.0;
            var recentEvents = events
                .Where(isRecent)
                .Select(item => item.Value)
                .ToList();
            // Break tests look only at the sI() prefix and at one of the suffixes StringAt6093 and
            // StringAt6094; which suffix counts as with or against flips with direction.
            Func<string, bool> isAgainstBreak = note => note.StartsWith(StringResources.sI()) && note.EndsWith(direction > 0
            ? StringResources.StringAt6094()
            : StringResources.StringAt6093());
            Func<string, bool> isWithBreak = note => note.StartsWith(StringResources.sI()) && note.EndsWith(direction > 0
            ? StringResources.StringAt6093()
            : StringResources.StringAt6094());
            Func<string, bool> isImpulse = note => note == (direction > 0
            ? StringResources.StringAt6086()
            : StringResources.StringAt6087());
            Func<string, bool> isWithNote = note => IsDirectionalNote(note, direction);
            Func<string, bool> isAgainstNote = note => IsDirectionalNote(note, -direction);
            // Each yes/no column is written as Br() when true and BR() otherwise.
            columns.Add(recentEvents.Any(isAgainstBreak) ? StringResources.Br() : StringResources.BR());
            columns.Add(recentEvents.Any(isWithBreak) ? StringResources.Br() : StringResources.BR());
            // Three columns per analyzer: signed direction, label, and whole minutes since the
            // signal, rounded. BR() or B() stand in when there is no signal.
            foreach (var analyzer in new[] { fastAverage, midAverage, slowAverage })
            {
                var signal = analyzer.LastSignal;
                columns.Add(signal != null ? (signal.Direction * direction).ToString(Invariant) : StringResources.BR());
                columns.Add(signal == null ? StringResources.B() : signal.Label);
                columns.Add(signal == null
                    ? StringResources.B()
                    : ((int)Math.Round((barTime - signal.Time).TotalMinutes)).ToString(Invariant));
            }

            columns.Add((snapshot.BarCount * direction).ToString(Invariant));
            columns.Add(snapshot.Label ?? StringResources.B());
            // A NaN score from too little history prints the placeholder.
            columns.Add(Format(ComputeStrengthScore(direction), StringResources.BR()));
            columns.Add(recentEvents.Any(isImpulse) ? StringResources.Br() : StringResources.BR());
            // For the mid and slow analyzers, finds the nearest open zone on the report's side and
            // on the other side. The distance is unsigned and is 0 when the last close is inside a
            // zone.
            foreach (var analyzer in new[] { midAverage, slowAverage })
            {
                var withZone = NearestZone(analyzer, direction, lastPrice);
                var againstZone = NearestZone(analyzer, -direction, lastPrice);
                columns.Add(withZone == null ? StringResources.B() : withZone.Status);
                columns.Add(withZone == null ? StringResources.B() : Format(DistanceToZone(withZone, lastPrice) / averageRange, StringResources.Bew()));
                columns.Add(againstZone == null ? StringResources.B() : Format(DistanceToZone(againstZone, lastPrice) / averageRange, StringResources.Bew()));
            }

            // Position of the last close within today's range: low 100, high 110 and close 107
            // give 0.7. A flat or unset day gives NaN.
            var dayPosition = sessionLevels.DayHigh > sessionLevels.DayLow
                ? (lastPrice - sessionLevels.DayLow) / (sessionLevels.DayHigh - sessionLevels.DayLow)
                : double.NaN;
            sessionLevels.RecentRange(5, out var rangeHigh, out var rangeLow);
            var trend = TrendClassifier.Classify(sessionLevels, slowAverage.LastDirection, lastPrice, out var firstScore, out var secondScore, out var trendStrength);
            columns.Add(Format(sessionLevels.CurrentDayOpen, StringResources.Bq()));
            columns.Add(Format(sessionLevels.PrevDayClose, StringResources.Bq()));
            columns.Add(Format(dayPosition, StringResources.Bew()));
            // The same position measure over the range RecentRange returns for 5; NaN when that
            // range is unset or flat.
            columns.Add(Format(!double.IsNaN(rangeHigh) && rangeHigh > rangeLow ? (lastPrice - rangeLow) / (rangeHigh - rangeLow) : double.NaN, StringResources.Bew()));
            columns.Add(trend);
            // Maps bD() to StringAt6100 for an up direction and to StringAt6099 otherwise; bc()
            // maps the reverse way. Any other label is copied.
            columns.Add(trend == StringResources.bD() ? direction > 0 ? StringResources.StringAt6100() : StringResources.StringAt6099() : trend == StringResources.bc() ? direction < 0 ? StringResources.StringAt6100() : StringResources.StringAt6099() : trend);
            columns.Add((trendStrength * direction).ToString(Invariant));
            // Takes the last five notes of the whole log, not only the recent ones, joined with
            // agW().
            columns.Add(string.Join(StringResources.agW(), events.Skip(Math.Max(0, events.Count - 5)).Select(item => item.Value).ToArray()));
            // Counts over the 30-minute window only; a note matching both sides or neither counts
            // for none.
            var withNotes = recentEvents.Count(isWithNote);
            var againstNotes = recentEvents.Count(isAgainstNote);
            columns.Add(withNotes.ToString(Invariant));
            columns.Add(againstNotes.ToString(Invariant));
            return columns.ToArray();
        }

        private static bool IsDirectionalNote(string note, int side)
        {
            // Notes without the sI() prefix are judged by which suffix text they contain. Prefixed
            // notes are judged by their ending, with the suffixes swapped: a prefixed note ending
            // in StringAt6094 counts as up. A side of 0 or below asks for down only.
            bool up = note.Contains(StringResources.StringAt6093()) && !note.StartsWith(StringResources.sI()) || note.StartsWith(StringResources.sI()) && note.EndsWith(StringResources.StringAt6094());
            bool down = note.Contains(StringResources.StringAt6094()) && !note.StartsWith(StringResources.sI()) || note.StartsWith(StringResources.sI()) && note.EndsWith(StringResources.StringAt6093());
            return side <= 0 ? down && !up : up && !down;
        }

        /// <summary>
        /// Unsigned gap from price to the zone, 0 inside it. Example: Bottom 50 and price 48 give
        /// 2, unlike PriceZone.DistanceFromZone, which keeps the sign.
        /// </summary>
        private static double DistanceToZone(Zone2 zone, double price)
        {
            if (price > zone.Top)
            {
                return price - zone.Top;
            }

            return price < zone.Bottom ? zone.Bottom - price : 0.0;
        }

        private static Zone2 NearestZone(SwingAnalyzer analyzer, int side, double price)
        {
            // Zones on another side or with status StringAt6077 are skipped. The strict less-than
            // keeps the first of equally near zones, and null is returned when none qualify.
            Zone2 nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (Zone2 zone in analyzer.Zones)
            {
                if (zone.Direction == side && zone.Status != StringResources.StringAt6077())
                {
                    var distance = DistanceToZone(zone, price);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = zone;
                    }
                }
            }

            return nearest;
        }

        // Confidence in 0-100, monotone in movement quality rather than a classifier.
        public double ComputeStrengthScore(int direction)
        {
            // Needs 6 bars in the mid analyzer and both ranges known, else returns NaN. Example: a
            // best directional body of 0.6 mid ranges gives 20, an excursion of one slow range
            // gives 20, and 3 of 6 bars agreeing gives 10, for a total of 50.
            var count = midAverage.Bars.Count;
            if (count < 6 || double.IsNaN(midAverage.AverageRange) || double.IsNaN(slowAverage.AverageRange))
            {
                return double.NaN;
            }

            var recent = midAverage.Bars.Skip(count - 6).ToList();
            var bodyScore = recent.Max(bar => (bar.Close - bar.Open) * direction) / midAverage.AverageRange;
            // Measured from the open of the first of the six bars to the highest high for an up
            // direction, or down to the lowest low otherwise.
            var excursion = direction > 0 ? recent.Max(bar => bar.High) - recent.First().Open : recent.First().Open - recent.Min(bar => bar.Low);
            var excursionScore = excursion / slowAverage.AverageRange;
            var agreement = recent.Count(bar => (bar.Close - bar.Open) * direction > 0.0) / 6.0;
            return Math.Max(0.0, Math.Min(40.0, 40.0 * bodyScore / 1.2)) +
                   Math.Max(0.0, Math.Min(40.0, 40.0 * excursionScore / 2.0)) +
                   20.0 * agreement;
        }
    }
}

/*
 * Accumulates one instrument's minute bars into session-day buckets of running extremes,
 * volume-weighted sums and volume profiles, and hands each accepted bar to one IndicatorEngine per
 * timeframe. AddBar updates the buckets: it drops bars not newer than the last one and moves
 * CurrentBucket into PreviousBucket when the session date changes. It then updates each time
 * window, treating a bar stamped T as covering the minute from T-1 to T. GetValue turns a
 * configured level name into a bucket field, a window extreme, a VWAP-style band, an engine value
 * or a retracement, and TryGetRange supplies the retracement's bounds, sometimes by calling
 * GetValue again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Indicators
{
    /// <summary>
    /// Per-instrument minute-bar accumulator. A bar that is not newer than the last-processed one
    /// is ignored, so a repeated bar changes nothing.
    /// </summary>
    public sealed class PeriodicAnalyzer
    {
        /// <summary>
        /// Relies on the static _intervals array already being initialised, so Periods ends up with
        /// one engine each for 1, 3, 5, 15 and 60 minutes.
        /// </summary>
        public PeriodicAnalyzer()
        {
            foreach (int minutes in _intervals)
                Periods[minutes] = new IndicatorEngine(minutes);
        }

        /// <summary>
        /// Keyed by timeframe length in minutes, and the 1-minute key is the fallback both
        /// GetPeriod overloads use.
        /// </summary>
        public readonly Dictionary<int, IndicatorEngine> Periods = new Dictionary<int, IndicatorEngine>();
        /// <summary>
        /// Passed unchanged to every VolumeProfile.AddVolume and GetValueArea call, so changing it
        /// between bars mixes two settings in one profile.
        /// </summary>
        public double Smoothing = 0.25;

        /// <summary>
        /// Never assigned here, so it is set from outside, and until then the session levels and
        /// the bWx retracement mode give NaN.
        /// </summary>
        public ValueSnapshot Session;
        /// <summary>
        /// Rebuilt whenever a bar's session date differs from its Time, and null only before the
        /// first accepted bar.
        /// </summary>
        public IndicatorValues CurrentBucket;
        public IndicatorValues PreviousBucket;
        public Bar LastBar;
        /// <summary>
        /// GetValue gates the overnight and pre-open levels on this time of day, so it must advance
        /// together with LastBar.
        /// </summary>
        public DateTime LastBarTime;
        /// <summary>
        /// Counts accepted bars only, because rejected out-of-order or repeated bars return before
        /// the increment.
        /// </summary>
        public int BarCount;

        /// Regular hours run 09:30-16:00; the pre-open window starts at 03:00 and a new session day starts at 18:00.
        private static readonly TimeSpan _sessionStart = new TimeSpan(9, 30, 0);
        private static readonly TimeSpan _sessionEnd = new TimeSpan(16, 0, 0);
        private static readonly TimeSpan _prevStart = new TimeSpan(3, 0, 0);
        /// <summary>
        /// Also the session-day boundary in SessionDate and the upper limit of GetValue's
        /// availability checks.
        /// </summary>
        private static readonly TimeSpan _prevEnd = new TimeSpan(18, 0, 0);

        /// Bars after 18:00 belong to the next session day.
        public static DateTime SessionDate(DateTime bar)
        {
            // The strict comparison keeps a bar stamped exactly 18:00 on the same day, while 18:01
            // on Monday maps to Tuesday.
            return bar.TimeOfDay > _prevEnd ? bar.Date.AddDays(1) : bar.Date;
        }

        /// Advances the engine by the given bar. Returns the timeframes whose aggregation reported a change.
        public List<int> AddBar(Bar bar)
        {
            var changed = new List<int>();
            // The check comes before any state change, so a rejected bar leaves the buckets,
            // counters and engines untouched and returns an empty list.
            if (LastBar != null && bar.Time <= LastBar.Time)
                return changed;

            DateTime date = SessionDate(bar.Time);
            // The old bucket survives only one rollover, so values from two session days back are
            // gone.
            if (CurrentBucket == null || date != CurrentBucket.Time)
            {
                PreviousBucket = CurrentBucket;
                CurrentBucket = new IndicatorValues() { Time = date };
            }

            LastBar = bar;
            LastBarTime = bar.Time;
            BarCount++;

            IndicatorValues pre = CurrentBucket;
            TimeSpan time = bar.Time.TimeOfDay;
            // mid is the start of the minute the bar covers, and the mid < time checks below
            // reject the bar stamped 00:00, whose start 23:59 wraps past midnight.
            TimeSpan mid = bar.Time.AddMinutes(-1).TimeOfDay;

            pre.History.Add(bar);
            // Caps the buffer at 1500 bars by dropping the oldest, so window searches over History
            // cannot see bars older than that.
            if (pre.History.Count > 1500)
                pre.History.RemoveAt(0);

            /// max (high), min (low), close
            pre.Ema = double.IsNaN(pre.Ema) ? bar.High : Math.Max(pre.Ema, bar.High);
            pre.Sma = double.IsNaN(pre.Sma) ? bar.Low : Math.Min(pre.Sma, bar.Low);
            // Across the whole session day, Ema keeps the running high, Sma the running low and
            // Atr the latest close.
            pre.Atr = bar.Close;

            // Regular-hours bars are those stamped 09:31 through 16:00, and the bar stamped 09:30
            // still counts as overnight for isEvent.
            bool isLive = mid >= _sessionStart && time <= _sessionEnd && mid < time;
            // Covers bars stamped 18:01 through 09:30 of the session day, the part of the day
            // ahead of regular hours.
            bool isEvent = mid >= _prevEnd || time <= _sessionStart;
            if (isLive)
            {
                // Keeps the open of the first regular-hours bar, while Rsi, Momentum and Wma track
                // that period's high, low and last close.
                if (double.IsNaN(pre.Highest))
                    pre.Highest = bar.Open;
                pre.Rsi = double.IsNaN(pre.Rsi) ? bar.High : Math.Max(pre.Rsi, bar.High);
                pre.Momentum = double.IsNaN(pre.Momentum) ? bar.Low : Math.Min(pre.Momentum, bar.Low);
                pre.Wma = bar.Close;
            }
            if (isEvent)
            {
                pre.Lowest = double.IsNaN(pre.Lowest) ? bar.High : Math.Max(pre.Lowest, bar.High);
                pre.Slope = double.IsNaN(pre.Slope) ? bar.Low : Math.Min(pre.Slope, bar.Low);
            }
            // The 18:01 to 03:00 part of the night, stored in Spread and Stochastic.
            if (mid >= _prevEnd || time <= _prevStart)
            {
                pre.Spread = double.IsNaN(pre.Spread) ? bar.High : Math.Max(pre.Spread, bar.High);
                pre.Stochastic = double.IsNaN(pre.Stochastic) ? bar.Low : Math.Min(pre.Stochastic, bar.Low);
            }
            // Bars stamped 03:01 through 09:30, stored in Cci and Volatility.
            if (mid >= _prevStart && time <= _sessionStart && mid < time)
            {
                pre.Cci = double.IsNaN(pre.Cci) ? bar.High : Math.Max(pre.Cci, bar.High);
                pre.Volatility = double.IsNaN(pre.Volatility) ? bar.Low : Math.Min(pre.Volatility, bar.Low);
            }

            double typical = (bar.High + bar.Low + bar.Close) / 3.0;
            // Negative volume is clamped to zero so it cannot subtract from the weighted sums.
            double vol = Math.Max(0, bar.Volume);
            if (isLive)
            {
                // Regular-hours sums of price times volume, volume, and price squared times
                // volume, used by GetValue for VWAP and standard deviation.
                pre.Open += typical * vol;
                pre.High += vol;
                pre.Low += typical * typical * vol;
            }
            // The same three sums over every bar of the session day, the full-day counterpart of
            // the block above.
            pre.Close += typical * vol;
            pre.Volume += vol;
            pre.Range += typical * typical * vol;

            // UpVolumeProfile takes every bar and DownVolumeProfile only regular-hours bars, and
            // GetValue picks one of them from its config.
            pre.UpVolumeProfile.AddVolume(bar.Low, bar.High, vol, Smoothing);
            if (isLive)
                pre.DownVolumeProfile.AddVolume(bar.Low, bar.High, vol, Smoothing);

            // Each engine decides for itself whether the bar changes its aggregate, and the
            // returned list holds the minute keys of those that said so.
            foreach (var tf in Periods)
            {
                if (tf.Value.Aggregate(bar))
                    changed.Add(tf.Key);
            }
            return changed;
        }

        /// Resolves a configured level name to its price; NaN when the level is unknown or not yet available.
        public double GetValue(ConfigNode q, string label, int sign)
        {
            // The label names which config entry holds the level name, and a negative sign swaps
            // the name for its mirrored counterpart before lookup.
            string name = q.GetText(label, StringResources.cW());
            if (sign < 0) name = SetupCatalog.MirrorValue(name);

            IndicatorValues pre = CurrentBucket;
            IndicatorValues prev = PreviousBucket;
            // With no bar yet every level is NaN, while the previous-day branches below still
            // return NaN until one rollover has happened.
            if (pre == null) return double.NaN;

            TimeSpan last = LastBarTime.TimeOfDay;

            // These six return the previous session day's full-day high, low and last close and
            // its regular-hours high, low and close.
            if (name == StringResources.aLc()) return prev == null ? double.NaN : prev.Ema;
            if (name == StringResources.aLD()) return prev == null ? double.NaN : prev.Sma;
            if (name == StringResources.bva()) return prev == null ? double.NaN : prev.Atr;
            if (name == StringResources.bvB()) return prev == null ? double.NaN : prev.Rsi;
            if (name == StringResources.bvb()) return prev == null ? double.NaN : prev.Momentum;
            if (name == StringResources.bvC()) return prev == null ? double.NaN : prev.Wma;
            // Overnight values are returned only while the last bar's time is from 09:30 to 18:00,
            // after the window filling them has closed.
            if (name == StringResources.StringAt6088()) { if (last >= _sessionStart && last <= _prevEnd) return pre.Lowest; return double.NaN; }
            if (name == StringResources.StringAt6089()) { if (last >= _sessionStart && last <= _prevEnd) return pre.Slope; return double.NaN; }
            // Gated from 03:00, when the 18:01 to 03:00 window stops changing.
            if (name == StringResources.bvc()) { if (last >= _prevStart && last <= _prevEnd) return pre.Spread; return double.NaN; }
            if (name == StringResources.bvD()) { if (last >= _prevStart && last <= _prevEnd) return pre.Stochastic; return double.NaN; }
            // Gated from 09:30, when the 03:01 to 09:30 window stops changing.
            if (name == StringResources.bvd()) { if (last >= _sessionStart && last <= _prevEnd) return pre.Cci; return double.NaN; }
            if (name == StringResources.bvE()) { if (last >= _sessionStart && last <= _prevEnd) return pre.Volatility; return double.NaN; }
            // Returned without a time gate, so it stays NaN until the first regular-hours bar.
            if (name == StringResources.aAZ()) return pre.Highest;

            if (name == StringResources.bvg() || name == StringResources.bvH())
            {
                /// Regular-hours bars only; the last buffered bar is left out.
                double hi = double.NaN, lo = double.NaN;
                // Stopping at Count - 1 skips the newest bar, and an empty History runs no
                // iterations and returns NaN.
                for (int i = 0; i < pre.History.Count - 1; i++)
                {
                    Bar b = pre.History[i];
                    TimeSpan mid = b.Time.AddMinutes(-1).TimeOfDay;
                    // Same regular-hours test as isLive in AddBar, applied to each buffered bar.
                    if (mid < _sessionStart || b.Time.TimeOfDay > _sessionEnd || mid > b.Time.TimeOfDay) continue;
                    hi = double.IsNaN(hi) ? b.High : Math.Max(hi, b.High);
                    lo = double.IsNaN(lo) ? b.Low : Math.Min(lo, b.Low);
                }
                return name == StringResources.bvg() ? hi : lo;
            }

            if (name == StringResources.bve() || name == StringResources.bvF())
            {
                TimeSpan start;
                if (!TimeSpan.TryParse(q.GetText(StringResources.bWj(), StringResources.aQh()), CultureInfo.InvariantCulture, out start)) return double.NaN;
                // The window length is also the expected bar count, so a 15-minute window from
                // 09:30 ends at 09:45 and needs exactly the 15 bars stamped 09:31 to 09:45.
                int win = Math.Max(1, (int)q.GetNumber(StringResources.bWL(), 15));
                return WindowExtreme(pre, start, start.Add(TimeSpan.FromMinutes(win)), win, name == StringResources.bve());
            }

            if (name == StringResources.bvf() || name == StringResources.bvG())
            {
                TimeSpan start, end;
                if (!TimeSpan.TryParse(q.GetText(StringResources.bWj(), StringResources.aQh()), CultureInfo.InvariantCulture, out start) || !TimeSpan.TryParse(q.GetText(StringResources.bWm(), StringResources.bWn()), CultureInfo.InvariantCulture, out end)) return double.NaN;
                // Passing 0 as the count turns the exact-count check off, so gaps in this
                // start-to-end window are tolerated.
                return WindowExtreme(pre, start, end, 0, name == StringResources.bvf());
            }

            if (name == StringResources.cW() || name == StringResources.bVx() || name == StringResources.bVY() || name == StringResources.bVy() || name == StringResources.bVZ())
            {
                // Picks the full-day sums when the config text matches, otherwise the
                // regular-hours sums built only from live bars.
                bool fullDay = q.GetText(StringResources.bWo(), StringResources.bWp()) == StringResources.bWQ();
                double vol = fullDay ? pre.Volume : pre.High;
                double num = fullDay ? pre.Close : pre.Open;
                double sumSq = fullDay ? pre.Range : pre.Low;
                // No volume yet in the chosen period would divide by zero, so NaN is returned
                // instead.
                if (vol <= 0) return double.NaN;
                double vwap = num / vol;
                /// Population standard deviation: Var = E[x^2] - E[x]^2.
                double sd = Math.Sqrt(Math.Max(0, sumSq / vol - vwap * vwap));
                if (name == StringResources.cW()) return vwap;
                // Example: num 1000, vol 10 and sumSq 100040 give VWAP 100 and variance 10004 -
                // 10000 = 4, so sd is 2 and the 2-degree upper band is 104.
                int degrees = name.EndsWith(StringResources.aWT()) ? 2 : 1;
                return name.StartsWith(StringResources.bWF()) ? vwap + degrees * sd : vwap - degrees * sd;
            }

            if (name == StringResources.bVz() || name == StringResources.bvA())
            {
                // The timeframe text goes through GetPeriod, so an unknown value silently uses the
                // 1-minute engine, and the window defaults to 20 and is at least 1.
                IndicatorEngine engine = GetPeriod(q.GetText(StringResources.bWI(), StringResources.aWS()));
                int window = Math.Max(1, (int)q.GetNumber(StringResources.bWH(), 20));
                return name == StringResources.bVz() ? engine.Ema(window, 0) : engine.Sma(window, 0);
            }

            if (name == StringResources.bvh() || name == StringResources.bvI())
            {
                // The pivot strength defaults to 2, the name decides which kind of pivot is
                // searched for, and a missing pivot becomes NaN.
                IndicatorEngine.Pivot pivot = GetPeriod(q.GetText(StringResources.bWI(), StringResources.aWS())).FindPivot((int)q.GetNumber(StringResources.mH(), 2), name == StringResources.bvh(), 0);
                return pivot == null ? double.NaN : pivot.Price;
            }

            if (name == StringResources.tu())
            {
                double striking = q.GetNumber(StringResources.bWq(), 0.0);
                // A fixed price taken from config, where zero or a negative value means none is
                // set.
                return striking > 0 ? q.GetNumber(StringResources.bWq(), 0.0) : double.NaN;
            }

            if (name == StringResources.bvi() || name == StringResources.bvJ())
            {
                bool fullDay = q.GetText(StringResources.bWo(), StringResources.bWp()) == StringResources.bWQ();
                double n = fullDay ? pre.Volume : pre.High;
                double cvol = fullDay ? pre.Close : pre.Open;
                double csq = fullDay ? pre.Range : pre.Low;
                if (n <= 0) return double.NaN;
                double ctr = cvol / n;
                double std = Math.Sqrt(Math.Max(0, csq / n - ctr * ctr));
                // Same mean and population deviation as the VWAP branch, but with a configurable
                // multiplier that defaults to 2.7 and cannot go below zero.
                double deg = Math.Max(0, q.GetNumber(StringResources.bWr(), 2.7));
                return name == StringResources.bvi() ? ctr + deg * std : ctr - deg * std;
            }

            if (name == StringResources.hv() || name == StringResources.bFl() || name == StringResources.bFM() || name == StringResources.bvj() || name == StringResources.bvK() || name == StringResources.bvk())
            {
                // A name with the byX suffix reads the previous session day's profile, and before
                // the first rollover that gives NaN.
                IndicatorValues zoneBasis = name.EndsWith(StringResources.byX()) ? prev : pre;
                if (zoneBasis == null) return double.NaN;
                // The regular-hours profile is used only when the config text equals bWp, and any
                // other value takes the full-day profile.
                VolumeProfile zb = q.GetText(StringResources.bWT(), StringResources.bWQ()) == StringResources.bWp() ? zoneBasis.DownVolumeProfile : zoneBasis.UpVolumeProfile;
                // The percentage defaults to 70 and is passed as a fraction, and the three
                // returned prices are picked by the name's prefix.
                double[] zone = zb.GetValueArea(Smoothing, q.GetNumber(StringResources.bWu(), 70.0) / 100.0);
                if (zone == null) return double.NaN;
                if (name.StartsWith(StringResources.hv())) return zone[0];
                return name.StartsWith(StringResources.bFl()) ? zone[1] : zone[2];
            }

            if (name == StringResources.bvL())
            {
                double hLo, hHi;
                // Needs a strictly positive range, so equal bounds or bounds given in reverse
                // order give NaN.
                if (!TryGetRange(q, sign, out hLo, out hHi) || !(hHi > hLo)) return double.NaN;
                double pct = q.GetNumber(StringResources.bWz(), 61.8) / 100.0;
                // Example: lo 100, hi 110 and the default 61.8 percent give 103.82 for a positive
                // sign and 106.18 for a negative one.
                return sign > 0 ? hHi - pct * (hHi - hLo) : hLo + pct * (hHi - hLo);
            }

            if (name == StringResources.bVw())
                return Session == null ? double.NaN : Session.Current;

            if (name == StringResources.bVX())
                return Session == null ? double.NaN : Session.Previous;

            return double.NaN;
        }

        /// Resolves the low/high pair a retracement level is measured across, according to the configured mode.
        private bool TryGetRange(ConfigNode q, int sign, out double lo, out double hi)
        {
            lo = hi = double.NaN;
            // When the mode is not configured, the default is the pivot mode handled below.
            string mode = q.GetText(StringResources.bWW(), StringResources.StringAt6213());

            if (mode == StringResources.bWx())
            {
                if (Session == null)
                    return false;
                // The average is taken as lo and the previous average as hi without sorting, so
                // when the average is higher the caller's hi > lo check fails.
                lo = Session.Average;
                hi = Session.AveragePrevious;
                return !double.IsNaN(lo) && !double.IsNaN(hi);
            }

            if (mode == StringResources.StringAt6213())
            {
                List<IndicatorEngine.Pivot> pivots = GetPeriod(q.GetText(StringResources.bWI(), StringResources.aWS())).GetPivots((int)q.GetNumber(StringResources.mH(), 2));
                // Walks back to the newest pivot whose kind matches the sign, a peak for a
                // positive sign and a trough otherwise.
                int i = pivots.Count - 1;
                while (i >= 0 && pivots[i].IsPeak != (sign > 0))
                    i--;
                if (i < 0)
                    return false;
                IndicatorEngine.Pivot latest = pivots[i];
                int j = i - 1;
                // Then finds the nearest earlier pivot of the other kind, skipping any whose Index
                // is not strictly older than the matched one.
                while (j >= 0 && (pivots[j].IsPeak == (sign > 0) || pivots[j].Index >= latest.Index))
                    j--;
                if (j < 0)
                    return false;
                IndicatorEngine.Pivot earlier = pivots[j];
                lo = Math.Min(latest.Price, earlier.Price);
                hi = Math.Max(latest.Price, earlier.Price);
                return true;
            }

            string highKey, lowKey;
            // Any other mode takes a high/low pair of named levels and resolves each one through
            // GetValue, and an unrecognised mode falls back to the fixed-length window pair.
            if (mode == StringResources.bWY()) { highKey = StringResources.aLc(); lowKey = StringResources.aLD(); }
            else if (mode == StringResources.bWy()) { highKey = StringResources.bvg(); lowKey = StringResources.bvH(); }
            else if (mode == StringResources.km()) { highKey = StringResources.bvc(); lowKey = StringResources.bvD(); }
            else if (mode == StringResources.bWZ()) { highKey = StringResources.bvd(); lowKey = StringResources.bvE(); }
            else if (mode == StringResources.aDe()) { highKey = StringResources.StringAt6088(); lowKey = StringResources.StringAt6089(); }
            else { highKey = StringResources.bve(); lowKey = StringResources.bvF(); }

            // The temporary node carries only the level name plus this config's window start and
            // length, and sign 1 avoids mirroring. Every key is handled by an earlier GetValue
            // branch than the retracement branch, so the nested call does not come back here.
            hi = GetValue(ConfigNode.CreateWithValues(StringResources.BdG(), new object[] { StringResources.bQV(), highKey, StringResources.bWj(), q.GetText(StringResources.bWj(), StringResources.aQh()), StringResources.bWL(), q.GetNumber(StringResources.bWL(), 15) }), StringResources.bQV(), 1);
            lo = GetValue(ConfigNode.CreateWithValues(StringResources.BdG(), new object[] { StringResources.bQV(), lowKey, StringResources.bWj(), q.GetText(StringResources.bWj(), StringResources.aQh()), StringResources.bWL(), q.GetNumber(StringResources.bWL(), 15) }), StringResources.bQV(), 1);
            return !double.IsNaN(lo) && !double.IsNaN(hi);
        }

        /// Window aggregation over the buffered minute bars: a bar counts when its start falls inside
        /// [start, end). NaN until a bar at or after the window end has arrived, when no bar matched,
        /// or when the number of matching bars differs from the expected count.
        private static double WindowExtreme(IndicatorValues pre, TimeSpan start, TimeSpan end, int barCount, bool useHigh)
        {
            // A bar stamped exactly at the window end both counts and marks the window as closed,
            // so a 09:30 to 09:45 window resolves when the 09:45 bar arrives.
            double high = double.NaN, low = double.NaN; int n = 0; bool hasLateBar = false;
            foreach (var bar in pre.History)
            {
                TimeSpan mid = bar.Time.AddMinutes(-1).TimeOfDay;
                // The mid < end test keeps a bar whose covered minute wraps past midnight out of a
                // window ending at 00:00.
                if (mid >= start && bar.Time.TimeOfDay <= end && mid < end)
                {
                    high = double.IsNaN(high) ? bar.High : Math.Max(high, bar.High);
                    low = double.IsNaN(low) ? bar.Low : Math.Min(low, bar.Low);
                    n++;
                }
                // This is checked for every buffered bar, including bars from before the window
                // start in time of day.
                if (bar.Time.TimeOfDay >= end) hasLateBar = true;
            }
            if (!hasLateBar || n == 0) return double.NaN;
            // A missing or extra minute in a fixed-length window yields NaN rather than a partial
            // extreme.
            if (barCount > 0 && n != barCount)
                return double.NaN;
            return useHigh ? high : low;
        }

        /// <summary>
        /// Read by the constructor, and its 1-minute entry must stay because GetPeriod falls back
        /// to it.
        /// </summary>
        private static readonly int[] _intervals = { 1, 3, 5, 15, 60 };

        /// Unknown or unparsable timeframes fall back to the 1-minute engine.
        public IndicatorEngine GetPeriod(string tfKey)
        {
            int m;
            // Both a non-numeric key and a number with no engine, such as 2, resolve to the
            // 1-minute engine.
            if (!int.TryParse(tfKey, out m) || !Periods.ContainsKey(m)) m = 1;
            return Periods[m];
        }

        public IndicatorEngine GetPeriod(int minutes)
        {
            // Same fallback as the string overload, with no parsing.
            if (!Periods.ContainsKey(minutes)) return Periods[1];
            return Periods[minutes];
        }
    }
}

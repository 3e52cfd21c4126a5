/*
 * Builds higher-timeframe price bars from incoming bars, computes indicators, channels, pivots and
 * gap breakouts over them, and keeps a tick-bucketed volume profile with a value area.
 * IndicatorEngine.Aggregate merges each input bar into a pending bar and appends it to Bars once
 * its period closes. Each later query scans only the bars added since its own cached position, so
 * results build up incrementally. Indicator states, channel caches, pivot caches and the breakout
 * list all hold indexes into Bars, so CommitBar shifts or clears them when the oldest bars are
 * trimmed. VolumeProfile spreads volume evenly over ticks and widens a value area outward from the
 * busiest tick, caching the last result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Indicators
{
    public sealed class Bar {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
    }

    public sealed class IndicatorEngine {
        /// <summary>
        /// Bars kept before CommitBar trims the oldest; Evaluate also caps each stored series at
        /// this length.
        /// </summary>
        public const int MaxBars = 60000;
        public readonly int Period;
        /// <summary>
        /// Aggregate under construction; null between groups.
        /// </summary>
        private Bar pending;
        public readonly List<Bar> Bars = new List<Bar>();
        /// <summary>
        /// Group number of pending, as computed by GetBarGroup.
        /// </summary>
        private long pendingGroup = long.MinValue;
        /// <summary>
        /// One cache per ratio-and-lookback key, each with its own scan position and channel list.
        /// </summary>
        private readonly Dictionary<string, ChannelCache> channelCaches = new Dictionary<string, ChannelCache>();
        private readonly Dictionary<string, IndicatorState> states = new Dictionary<string, IndicatorState>();
        private readonly Dictionary<int, PivotCache> pivotCaches = new Dictionary<int, PivotCache>();
        /// <summary>
        /// First index ScanBreakouts has not processed; it starts at 2 because each check reads the
        /// bar two back.
        /// </summary>
        private int breakoutScanIndex = 2;
        public readonly List<Breakout> breakouts = new List<Breakout>();

        public IndicatorEngine(int period) {
            Period = period;
        }

        /// <summary>
        /// Counts whole minutes since 2000-01-01 and subtracts one before dividing, so a group runs
        /// from one minute past a multiple of period up to and including that multiple; with period
        /// 5, minutes 1 to 5 give group 0 and minute 6 gives group 1.
        /// </summary>
        private static long GetBarGroup(DateTime time, int period) {
            long barMinutes = (long)Math.Round((time - new DateTime(2000, 1, 1)).TotalMinutes);
            return (barMinutes - 1) / period;
        }

        /// <summary>
        /// Folds one input bar into the pending aggregate and returns true when this call appended
        /// a bar to Bars. The pending bar is flushed when a bar from a later group arrives, or as
        /// soon as a bar lands exactly on the period boundary. Input bars are copied and never
        /// stored, so the caller may reuse its Bar.
        /// </summary>
        public bool Aggregate(Bar bar) {
            // With a period of one, every input is its own bar and is committed at once without
            // grouping.
            if (Period == 1) {
                Bar copy = new Bar { Time = bar.Time, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume };
                CommitBar(copy);
                return true;
            }

            long barGroup = GetBarGroup(bar.Time, Period);
            bool isNewBar = false;

            // A group change means the previous aggregate is complete even though no boundary bar
            // was seen, as happens when data has gaps.
            if (pending != null && barGroup != pendingGroup) {
                CommitBar(pending);
                pending = null;
                isNewBar = true;
            }

            if (pending == null) {
                pending = new Bar {
                    Time = bar.Time,
                    Open = bar.Open,
                    High = bar.High,
                    Low = bar.Low,
                    Close = bar.Close,
                    Volume = bar.Volume
                };
                pendingGroup = barGroup;
            } else {
                // Open stays from the first bar in the group, while Time follows the latest merged
                // bar.
                pending.Time = bar.Time;
                pending.High = Math.Max(pending.High, bar.High);
                pending.Low = Math.Min(pending.Low, bar.Low);
                pending.Close = bar.Close;
                pending.Volume += bar.Volume;
            }

            long barMinutes = (long)Math.Round((bar.Time - new DateTime(2000, 1, 1)).TotalMinutes);
            // A bar on an exact multiple of Period is the last minute of its group, so minute 10
            // with period 5 commits immediately.
            if (barMinutes % Period == 0) {
                CommitBar(pending);
                pending = null;
                return true;
            }

            return isNewBar;
        }

        /// <summary>
        /// Appends a finished bar. Past MaxBars it drops the oldest 6000 and shifts every stored
        /// index down by the same amount, so cached entries keep pointing at the same bars.
        /// </summary>
        private void CommitBar(Bar bar) {
            Bars.Add(bar);
            if (Bars.Count > MaxBars) {
                int trim = 6000;
                Bars.RemoveRange(0, trim);
                // Indicator states are cleared rather than shifted, so the next Evaluate
                // recomputes each series from the first remaining bar.
                states.Clear();
                // Kept at two or more because ScanBreakouts reads Bars[i - 2].
                breakoutScanIndex = Math.Max(2, breakoutScanIndex - trim);
                foreach (Breakout breakout in breakouts) {
                    breakout.Index -= trim;
                }
                // Entries whose bar was trimmed now have negative indexes and are dropped.
                breakouts.RemoveAll(b => b.Index < 0);
                foreach (KeyValuePair<int, PivotCache> entry in pivotCaches) {
                    PivotCache cache = entry.Value;
                    // The floor equals the strength key, which is the first index that has
                    // strength bars to its left.
                    cache.ScanIndex = Math.Max(cache.ScanIndex - trim, entry.Key);
                    foreach (Pivot pivot in cache.Pivots) {
                        pivot.Index -= trim;
                    }
                    cache.Pivots.RemoveAll(p => p.Index < 0);
                }
                foreach (ChannelCache cache in channelCaches.Values) {
                    // The floor of one keeps PriorAtr(i - 1) on a real bar.
                    cache.NextScanIndex = Math.Max(cache.NextScanIndex - trim, 1);
                    foreach (Channel channel in cache.Channels) {
                        channel.StartIndex -= trim;
                        // LastTouchIndex may fall below zero here; it is only compared with i - 1
                        // when counting touches.
                        channel.LastTouchIndex -= trim;
                    }
                    cache.Channels.RemoveAll(c => c.StartIndex < 0);
                }
            }
        }

        /// <summary>
        /// Finds impulse bars whose range is at least atrRatio times the previous bar's ATR and
        /// whose body is at least half their range, and records the run of small bars just before
        /// each one as a channel. It also advances existing channels by counting touches and
        /// marking breaks. Results are cached per ratio and clamped lookback and returned as the
        /// same mutable list.
        /// </summary>
        public List<Channel> GetChannels(double atrRatio, int maxLookback) {
            // Clamps lookback to 1..10, so 0 becomes 1 and 25 becomes 10.
            maxLookback = Math.Max(1, Math.Min(10, maxLookback));
            // The key is built from the ratio formatted with invariant culture plus the lookback,
            // so equal settings share one cache in any locale.
            string cacheKey = atrRatio.ToString(StringResources.Bew(), CultureInfo.InvariantCulture) + StringResources.p() + maxLookback;
            ChannelCache cache;
            if (!channelCaches.TryGetValue(cacheKey, out cache)) {
                cache = new ChannelCache();
                channelCaches[cacheKey] = cache;
            }

            // Brings the 14-period ATR series up to date before PriorAtr reads earlier values from
            // it.
            if (cache.NextScanIndex < Bars.Count) {
                Atr(14, 0);
            }

            for (int i = cache.NextScanIndex; i < Bars.Count; i++) {
                Bar cur = Bars[i];

                foreach (Channel channel in cache.Channels) {
                    // A channel is never updated on its own start bar, only on later ones.
                    if (channel.StartIndex < i) {
                        // Snapshots taken before this bar's update let callers compare old and new
                        // values to spot a change on the latest bar.
                        channel.PreviousTouches = channel.TouchCount;
                        channel.WasBroken = channel.Broken;
                        if (!channel.Broken) {
                            // A bullish channel is touched when price dips to its top, and a
                            // bearish one when price rises to its bottom.
                            bool touched = channel.Direction > 0 ? cur.Low <= channel.Top : cur.High >= channel.Bottom;
                            if (touched) {
                                // Consecutive touching bars count as one touch; LastTouchIndex
                                // starting at -10 makes the first touch count.
                                if (channel.LastTouchIndex != i - 1)
                                    channel.TouchCount++;
                                channel.LastTouchIndex = i;
                            }

                            // A close beyond the far side breaks the channel and stops further
                            // touch counting.
                            if (channel.Direction > 0 ? cur.Close < channel.Bottom : cur.Close > channel.Top)
                                channel.Broken = true;
                        }
                    }
                }

                double range = cur.High - cur.Low;
                // Uses the previous bar's ATR, so the impulse bar's own range does not raise its
                // threshold.
                double prevAtr = PriorAtr(i - 1);
                // With prior ATR 2 and atrRatio 1.5, a bar ranging 3.5 with a body of 2 matches,
                // since 3.5 >= 3 and 2 >= 1.75.
                bool isMatch =
                    !double.IsNaN(prevAtr) &&
                    prevAtr > 0 &&
                    range >= atrRatio * prevAtr &&
                    Math.Abs(cur.Close - cur.Open) >= 0.5 * range;

                if (isMatch) {
                    int direction = cur.Close > cur.Open ? 1 : -1;
                    int count = 0;
                    double low = double.MaxValue;
                    double high = double.MinValue;

                    // Walks back at most maxLookback bars and stops at the first bar wider than
                    // half the impulse range, so only a contiguous run of small bars forms the
                    // channel.
                    for (int p = i - 1; p >= 0 && p >= i - maxLookback; p--) {
                        Bar prev = Bars[p];
                        if (prev.High - prev.Low > 0.5 * range) break;
                        count++;
                        // For a bullish impulse the channel spans the lowest low to the highest
                        // body top; for a bearish one it spans the highest high to the lowest body
                        // bottom.
                        if (direction > 0) {
                            low = Math.Min(low, prev.Low);
                            high = Math.Max(high, Math.Max(prev.Open, prev.Close));
                        } else {
                            high = Math.Max(high, prev.High);
                            low = Math.Min(low, Math.Min(prev.Open, prev.Close));
                        }
                    }

                    // Requires at least one small bar and a nonzero height.
                    if (count >= 1 && high > low) {
                        cache.Channels.Add(new Channel { StartIndex = i, Direction = direction, Bottom = low, Top = high });
                    }
                }

                cache.NextScanIndex = i + 1;
            }

            // Caps the list by dropping the oldest 200 once it passes 400.
            if (cache.Channels.Count > 400) {
                cache.Channels.RemoveRange(0, 200);
            }

            return cache.Channels;
        }

        /// <summary>
        /// Converts an absolute bar index into the barsAgo form Atr expects; with 100 bars, index
        /// 49 becomes barsAgo 50. Out-of-range indexes give NaN.
        /// </summary>
        private double PriorAtr(int barIndex) {
            if (barIndex < 0 || barIndex >= Bars.Count) return double.NaN;
            return Atr(14, Bars.Count - 1 - barIndex);
        }

        public int Count {
            get {
                return Bars.Count;
            }
        }

        public Bar BarAt(int barsAgo) {
            // barsAgo 0 is the latest bar; reaching before the first bar gives null.
            int index = Bars.Count - 1 - barsAgo;
            return index < 0 ? null : Bars[index];
        }

        private IndicatorState GetState(string key) {
            IndicatorState state;
            if (!states.TryGetValue(key, out state)) {
                state = new IndicatorState();
                states[key] = state;
            }
            return state;
        }

        /// <summary>
        /// Exponential average of closes, seeded with the first close; period 9 gives a multiplier
        /// of 0.2.
        /// </summary>
        public double Ema(int period, int barsAgo) {
            return Evaluate(StringResources.bVz() + period, barsAgo, (state, index) => {
                double multiplier = 2.0 / (period + 1);
                double close = Bars[index].Close;
                return double.IsNaN(state.Value) ? close : state.Value + multiplier * (close - state.Value);
            }, period);
        }

        /// <summary>
        /// Simple average of the last period closes including the current one, NaN until period
        /// bars exist; the window is summed again for each bar.
        /// </summary>
        public double Sma(int period, int barsAgo) {
            return Evaluate(StringResources.bvA() + period, barsAgo, (state, index) => {
                if (index + 1 < period) return double.NaN;
                double sum = 0;
                for (int k = index - period + 1; k <= index; k++)
                    sum += Bars[k].Close;
                return sum / period;
            }, period);
        }

        /// <summary>
        /// True range, smoothed by moving 1/period of the gap toward each new value and seeded with
        /// the first bar's high minus low; later bars stretch the range to the previous close when
        /// that close lies outside the bar.
        /// </summary>
        public double Atr(int period, int barsAgo) {
            return Evaluate(StringResources.aBL() + period, barsAgo, (state, index) => {
                double tr = index == 0 ? Bars[index].High - Bars[index].Low : Math.Max(Bars[index].High, Bars[index - 1].Close) - Math.Min(Bars[index].Low, Bars[index - 1].Close);
                return double.IsNaN(state.Value) ? tr : state.Value + (tr - state.Value) / period;
            }, period);
        }

        /// <summary>
        /// Keeps running gain and loss averages in the state, seeded with the first change and
        /// smoothed by 1/period, and reports a value only from index period onward. With average
        /// gain 1 and loss 0.5, RS is 2 and the result is 100 - 100/3, about 66.7; zero loss gives
        /// 100.
        /// </summary>
        public double Rsi(int period, int barsAgo) {
            return Evaluate(StringResources.bXy() + period, barsAgo, (state, index) => {
                // Index 0 has no previous close; resetting the averages here makes a recomputation
                // after trimming start fresh.
                if (index == 0) {
                    state.AverageGain = double.NaN;
                    state.AverageLoss = double.NaN;
                    return double.NaN;
                }
                double change = Bars[index].Close - Bars[index - 1].Close;
                double up = Math.Max(0, change);
                double dn = Math.Max(0, -change);
                if (double.IsNaN(state.AverageGain)) {
                    state.AverageGain = up;
                    state.AverageLoss = dn;
                } else {
                    state.AverageGain = state.AverageGain + (up - state.AverageGain) / period;
                    state.AverageLoss = state.AverageLoss + (dn - state.AverageLoss) / period;
                }
                if (index >= period) {
                    return state.AverageLoss <= 0 ? 100 : 100 - 100 / (1 + state.AverageGain / state.AverageLoss);
                }
                return double.NaN;
            }, period);
        }

        /// <summary>
        /// Averages Volume over the period bars before the current one, excluding the current bar,
        /// and gives NaN until that many earlier bars exist.
        /// </summary>
        public double Momentum(int period, int barsAgo) {
            return Evaluate(StringResources.byw() + period, barsAgo, (state, index) => {
                if (index < period) return double.NaN;
                double sum = 0;
                for (int k = index - period; k < index; k++)
                    sum += Bars[k].Volume;
                return sum / period;
            }, period);
        }

        /// <summary>
        /// Runs step once for every bar after the state's LastIndex and appends each result, so
        /// Values lines up with Bars index for index; it then reads the entry barsAgo from the end.
        /// Each key holds a separate series, and the period is part of the key.
        /// </summary>
        private double Evaluate(string key, int barsAgo, Func<IndicatorState, int, double> step, int period) {
            IndicatorState state = GetState(key);
            int i;
            for (i = state.LastIndex + 1; i < Bars.Count; i++) {
                state.Value = step(state, i);
                state.Values.Add(state.Value);
                state.LastIndex = i;
            }
            if (state.Values.Count > MaxBars) state.Values.RemoveRange(0, state.Values.Count - MaxBars);
            // A barsAgo reaching past the stored history gives NaN.
            int targetIndex = state.Values.Count - 1 - barsAgo;
            return targetIndex < 0 ? double.NaN : state.Values[targetIndex];
        }

        /// <summary>
        /// Finds swing highs and lows that need strength bars on both sides, so the newest strength
        /// bars are only judged once later bars arrive. A high must be strictly above the bars on
        /// its left but only not below those on its right, so among equal highs the first one
        /// counts; lows mirror this. Results are cached per strength and cut to 200 once past 400.
        /// </summary>
        public List<Pivot> GetPivots(int strength) {
            strength = Math.Max(1, strength);
            PivotCache cache;
            if (!pivotCaches.TryGetValue(strength, out cache)) {
                cache = new PivotCache { ScanIndex = strength };
                pivotCaches[strength] = cache;
            }
            // With 20 bars and strength 2, the last index checked is 17.
            for (int i = cache.ScanIndex; i <= Bars.Count - 1 - strength; i++) {
                bool isHigh = true;
                bool isLow = true;
                for (int j = 1; j <= strength; j++) {
                    if (Bars[i - j].High >= Bars[i].High || Bars[i + j].High > Bars[i].High) isHigh = false;
                    if (Bars[i - j].Low <= Bars[i].Low || Bars[i + j].Low < Bars[i].Low) isLow = false;
                }
                if (isHigh) cache.Pivots.Add(new Pivot { Index = i, Price = Bars[i].High, IsPeak = true });
                if (isLow) cache.Pivots.Add(new Pivot { Index = i, Price = Bars[i].Low, IsPeak = false });
                cache.ScanIndex = i + 1;
            }
            if (cache.Pivots.Count > 400) cache.Pivots.RemoveRange(0, 200);
            return cache.Pivots;
        }

        /// <summary>
        /// Returns the occurrence-th most recent peak or trough, with 0 meaning the latest, or null
        /// when there are not that many.
        /// </summary>
        public Pivot FindPivot(int strength, bool isPeak, int occurrence) {
            List<Pivot> pivots = GetPivots(strength);
            int found = 0;
            for (int i = pivots.Count - 1; i >= 0; i--) {
                if (pivots[i].IsPeak == isPeak) {
                    if (found == occurrence) return pivots[i];
                    found++;
                }
            }
            return null;
        }

        /// <summary>
        /// Detects three-bar gaps where the bar two back and the current bar do not overlap, and
        /// marks earlier gaps resolved once price crosses back through them. It resumes from
        /// breakoutScanIndex and returns the shared list.
        /// </summary>
        public List<Breakout> ScanBreakouts() {
            for (int i = breakoutScanIndex; i < Bars.Count; i++) {
                Bar first = Bars[i - 2];
                Bar cur = Bars[i];
                // An upward gap has the current low above the high two bars back; a high of 10
                // followed by a low of 10.5 records a gap from 10 to 10.5.
                if (cur.Low > first.High) breakouts.Add(new Breakout { Index = i, Direction = 1, ReferenceLevel = first.High, BreakLevel = cur.Low });
                // A downward gap stores the current high as ReferenceLevel and the earlier low as
                // BreakLevel, so ReferenceLevel is the lower edge in both directions.
                if (cur.High < first.Low) breakouts.Add(new Breakout { Index = i, Direction = -1, ReferenceLevel = cur.High, BreakLevel = first.Low });
                foreach (Breakout breakout in breakouts) {
                    // Gaps created on this same bar are skipped.
                    if (!breakout.IsResolved && breakout.Index < i) {
                        // An upward gap resolves when a low reaches its lower edge, and a downward
                        // one when a high reaches its upper edge, so price has to cross the whole
                        // gap.
                        if (breakout.Direction > 0 && cur.Low <= breakout.ReferenceLevel) breakout.IsResolved = true;
                        if (breakout.Direction < 0 && cur.High >= breakout.BreakLevel) breakout.IsResolved = true;
                    }
                }
                breakoutScanIndex = i + 1;
            }
            if (breakouts.Count > 600) breakouts.RemoveRange(0, 300);
            return breakouts;
        }

        /// <summary>
        /// Indexes refer to Bars; Direction is 1 for bullish and -1 for bearish.
        /// </summary>
        public sealed class Channel {
            public int StartIndex;
            public int Direction;
            public int TouchCount;
            public int PreviousTouches;
            public double Bottom;
            public double Top;
            public bool Broken;
            public bool WasBroken;
            public int LastTouchIndex = -10;
        }

        private sealed class ChannelCache {
            /// <summary>
            /// Starts at 1 because each scan step looks up the ATR of the bar before.
            /// </summary>
            public int NextScanIndex = 1;
            public readonly List<Channel> Channels = new List<Channel>();
        }

        private sealed class IndicatorState {
            /// <summary>
            /// -1 means no bar has been processed yet, so the first Evaluate starts at index 0.
            /// </summary>
            public int LastIndex = -1;
            /// <summary>
            /// NaN before the first step; Ema and Atr test it to decide whether to seed.
            /// </summary>
            public double Value = double.NaN;
            public double AverageGain = double.NaN;
            public double AverageLoss = double.NaN;
            public readonly List<double> Values = new List<double>();
        }

        public sealed class Pivot {
            public int Index;
            public double Price;
            public bool IsPeak;
        }

        private sealed class PivotCache {
            /// <summary>
            /// Next centre index to test, initialised to the strength.
            /// </summary>
            public int ScanIndex;
            public readonly List<Pivot> Pivots = new List<Pivot>();
        }

        public sealed class Breakout {
            public int Index;
            public int Direction;
            public double ReferenceLevel;
            public double BreakLevel;
            public bool IsResolved;
        }
    }

    /// <summary>
    /// Holds one bar's OHLCV and derived values; indicator fields default to NaN until set, and the
    /// object owns a history list and separate up and down volume profiles.
    /// </summary>
    public sealed class IndicatorValues {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
        public double Range;
        public bool IsFinal;
        public double Ema = double.NaN;
        public double Sma = double.NaN;
        public double Atr = double.NaN;
        public double Rsi = double.NaN;
        public double Momentum = double.NaN;
        public double Wma = double.NaN;
        public double Highest = double.NaN;
        public double Lowest = double.NaN;
        public double Slope = double.NaN;
        public double Spread = double.NaN;
        public double Stochastic = double.NaN;
        public double Cci = double.NaN;
        public double Volatility = double.NaN;
        public readonly List<Bar> History = new List<Bar>();
        public readonly VolumeProfile UpVolumeProfile = new VolumeProfile();
        public readonly VolumeProfile DownVolumeProfile = new VolumeProfile();
    }

    public sealed class VolumeProfile {
        /// <summary>
        /// Volume per price tick, keyed by price divided by tick size and rounded.
        /// </summary>
        private readonly Dictionary<long, double> buckets = new Dictionary<long, double>();
        private double totalVolume;
        private int barCount;
        /// <summary>
        /// Previous POC tick; equal-volume ties are broken toward it so the POC does not jump
        /// between equal buckets.
        /// </summary>
        private long lastPoc = long.MinValue;
        /// <summary>
        /// The cached result is reused only for this bar count and fraction.
        /// </summary>
        private int cachedBarCount = -1;
        private double cachedFraction = -1;
        private double[] cachedResult;

        public int Bars {
            get {
                return barCount;
            }
        }

        /// <summary>
        /// Spreads volume evenly across every tick from priceFrom to priceTo inclusive, in either
        /// order; volume 90 over 10.00 to 10.02 with tick 0.01 gives 30 to each of three ticks.
        /// Zero or negative volume or tick size and NaN prices are ignored and are not counted as a
        /// bar.
        /// </summary>
        public void AddVolume(double priceFrom, double priceTo, double volume, double tickSize) {
            if (volume <= 0 || tickSize <= 0 || double.IsNaN(priceFrom) || double.IsNaN(priceTo)) return;
            long first = (long)Math.Round(priceFrom / tickSize);
            long last = (long)Math.Round(priceTo / tickSize);
            if (last < first) {
                long swap = first;
                first = last;
                last = swap;
            }
            double share = volume / (last - first + 1);
            for (long tick = first; tick <= last; tick++) {
                double existing;
                buckets.TryGetValue(tick, out existing);
                buckets[tick] = existing + share;
            }
            totalVolume += volume;
            barCount++;
        }

        /// <summary>
        /// Returns poc, high and low as prices, in that order, or null when nothing has been added.
        /// Starting at the busiest tick, it adds the larger neighbour, taking the one above on
        /// ties, until the covered volume reaches fraction of the total or the whole span is
        /// covered.
        /// </summary>
        public double[] GetValueArea(double tickSize, double fraction) {
            if (totalVolume <= 0 || buckets.Count == 0) return null;
            if (cachedBarCount == barCount && Math.Abs(cachedFraction - fraction) < 1e-09 && cachedResult != null) return cachedResult;
            long poc = 0;
            double pocVolume = -1;
            long minTick = long.MaxValue;
            long maxTick = long.MinValue;
            foreach (KeyValuePair<long, double> entry in buckets) {
                if (entry.Key < minTick) minTick = entry.Key;
                if (entry.Key > maxTick) maxTick = entry.Key;
                // Higher volume wins; on equal volume the tick nearer the previous POC wins, or
                // the lower tick when there is no previous POC.
                if (entry.Value > pocVolume + 1e-09 || (Math.Abs(entry.Value - pocVolume) <= 1e-09 && lastPoc != long.MinValue && Math.Abs(entry.Key - lastPoc) < Math.Abs(poc - lastPoc)) || (Math.Abs(entry.Value - pocVolume) <= 1e-09 && lastPoc == long.MinValue && entry.Key < poc)) {
                    pocVolume = entry.Value;
                    poc = entry.Key;
                }
            }
            lastPoc = poc;
            long low = poc;
            long high = poc;
            double covered = VolumeAt(poc);
            fraction = Math.Max(0.05, Math.Min(1, fraction));
            while (covered < fraction * totalVolume - 1e-09 && (low > minTick || high < maxTick)) {
                // -1 marks a reached edge, so the other side is chosen; empty ticks inside the
                // span add nothing but still widen the area.
                double above = high < maxTick ? VolumeAt(high + 1) : -1;
                double below = low > minTick ? VolumeAt(low - 1) : -1;
                if (above >= below) {
                    high++;
                    covered += Math.Max(0, above);
                } else {
                    low--;
                    covered += Math.Max(0, below);
                }
            }
            cachedResult = new double[] {
                poc * tickSize,
                high * tickSize,
                low * tickSize
            };
            cachedBarCount = barCount;
            cachedFraction = fraction;
            return cachedResult;
        }

        private double VolumeAt(long tick) {
            double volume;
            return buckets.TryGetValue(tick, out volume) ? volume : 0;
        }
    }

    /// <summary>
    /// Current and previous readings of a value, its smoothed form and its average, all NaN until
    /// set.
    /// </summary>
    public sealed class ValueSnapshot {
        public double Current = double.NaN;
        public double Previous = double.NaN;
        public double Smoothed = double.NaN;
        public double SmoothedPrevious = double.NaN;
        public double Average = double.NaN;
        public double AveragePrevious = double.NaN;

        public void Reset() {
            Current = Previous = Smoothed = SmoothedPrevious = Average = AveragePrevious = double.NaN;
        }

        public ValueSnapshot Clone() {
            // A memberwise copy; every field is a double, so the copy is independent of the
            // original.
            return (ValueSnapshot)MemberwiseClone();
        }
    }
}

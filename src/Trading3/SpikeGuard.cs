/*
 * Blocks trading for BlockMinutes after a bar whose range is unusually large compared with the
 * ranges normally seen at the same time of day. Update keeps a per-minute-of-day history built
 * from earlier days and a rolling list of the last 120 ranges. It takes a median baseline from one
 * of these and sets blockedUntil and BlockReason when a bar exceeds the threshold. The query
 * methods and GetStatus only read that deadline and the latest ratio. Update always applies
 * blocks, but only IsRangeBlocked consults Enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing;
using Resources;

namespace Trading3
{
    public sealed class SpikeGuard
    {
        public double BaseThreshold = 3;
        public double RangeFactor = 2.5;
        public int HistoryLength = 10;
        public int MinSamples = 3;
        public int BlockMinutes = 15;
        public bool Enabled = true;
        public double CurrentRatio = double.NaN;
        /// <summary>
        /// The ratio of the spike range passed to Update to the baseline. It is NaN when there is
        /// no baseline or no spike range.
        /// </summary>
        public double CurrentSpikeRatio = double.NaN;
        public string BlockReason = StringResources.B();

        /// <summary>
        /// Maps each minute of the day to that minute's ranges on previous days, keeping at most
        /// HistoryLength entries, oldest first.
        /// </summary>
        private readonly Dictionary<int, List<double>> historyByMinute = new Dictionary<int, List<double>>();
        private readonly List<double> recentRanges = new List<double>();
        /// <summary>
        /// Ranges recorded today by minute of day. A later bar in the same minute overwrites the
        /// earlier one. These move into the history only when the date changes.
        /// </summary>
        private readonly Dictionary<int, double> todayRanges = new Dictionary<int, double>();
        private DateTime blockedUntil = DateTime.MinValue;
        private DateTime currentDay = DateTime.MinValue;

        /// <summary>
        /// Setting Mult also sets RangeFactor to the same 2.5:3 ratio: 3 gives 2.5 and 4.8 gives
        /// 4.0.
        /// </summary>
        public double Mult
        {
            get { return BaseThreshold; }
            set
            {
                BaseThreshold = value;
                RangeFactor = value * 2.5 / 3.0;
            }
        }

        public DateTime BlockedUntil
        {
            get { return blockedUntil; }
        }

        public bool IsBlocked(DateTime time)
        {
            return time < blockedUntil;
        }

        public bool IsBlockedAt(DateTime time)
        {
            return time < blockedUntil;
        }

        public bool IsRangeBlocked(DateTime time)
        {
            return Enabled && time < blockedUntil;
        }

        /// <summary>
        /// Blocking takes precedence over the ratio bands. Without a block, a ratio of at least 2
        /// and a ratio of at most 0.6 each pick their own text.
        /// </summary>
        public string GetStatus(DateTime time)
        {
            string ratioText = double.IsNaN(CurrentRatio)
                ? StringResources.B()
                : StringResources.Bs() + CurrentRatio.ToString(StringResources.BX(), CultureInfo.GetCultureInfo(StringResources.Iy())) + StringResources.kJ();

            string state;
            if (IsBlockedAt(time))
                state = StringResources.kK();
            else if (double.IsNaN(CurrentRatio))
                state = StringResources.kj();
            else if (CurrentRatio >= 2)
                state = StringResources.Ca();
            else if (CurrentRatio <= 0.6)
                state = StringResources.bz();
            else
                state = StringResources.Fd();
            return state + ratioText;
        }

        public void Update(SlopeWindow bar, DateTime time, double spikeRange)
        {
            // On the first bar of a new date, yesterday's minute ranges are appended to the
            // history before today's list is cleared.
            if (time.Date != currentDay)
            {
                foreach (KeyValuePair<int, double> entry in todayRanges)
                {
                    List<double> history;
                    if (!historyByMinute.TryGetValue(entry.Key, out history))
                    {
                        history = new List<double>();
                        historyByMinute[entry.Key] = history;
                    }
                    history.Add(entry.Value);
                    if (history.Count > HistoryLength)
                        history.RemoveAt(0);
                }
                todayRanges.Clear();
                currentDay = time.Date;
            }

            int minute = (int)time.TimeOfDay.TotalMinutes;
            // The current bar's range is only recorded after the checks, so it never counts toward
            // its own baseline.
            double range = bar.Secondary - bar.Tertiary;

            List<double> samples = new List<double>();
            // Samples come from the current minute and the two minutes on either side, which is
            // five slots of history.
            for (int m = minute - 2; m <= minute + 2; m++)
            {
                List<double> history;
                if (historyByMinute.TryGetValue(m, out history))
                    samples.AddRange(history);
            }

            double baseline;
            double threshold = BaseThreshold;
            // With the defaults this needs 9 samples. Failing that, the median of the recent
            // ranges is used once there are at least 30, and the threshold is raised by 1.5, from
            // 3 to 4.5.
            if (samples.Count >= MinSamples * 3)
            {
                baseline = Median(samples);
            }
            else
            {
                baseline = recentRanges.Count >= 30 ? Median(recentRanges) : double.NaN;
                threshold = BaseThreshold + 1.5;
            }

            bool hasBaseline = !double.IsNaN(baseline) && baseline > 0;
            CurrentRatio = hasBaseline ? range / baseline : double.NaN;
            CurrentSpikeRatio = hasBaseline && !double.IsNaN(spikeRange) ? spikeRange / baseline : double.NaN;

            if (hasBaseline)
            {
                // Example: with a baseline of 2 and a threshold of 3, a range above 6 blocks until
                // time plus 15 minutes. Failing that, a spike range above 2.5 × 2 × 1.2 = 6 also
                // blocks.
                if (range > threshold * baseline)
                {
                    blockedUntil = time.AddMinutes(BlockMinutes);
                    BlockReason = StringResources.kk() + (range / baseline).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.kL();
                }
                else if (!double.IsNaN(spikeRange) && spikeRange > RangeFactor * baseline * 1.2)
                {
                    blockedUntil = time.AddMinutes(BlockMinutes);
                    BlockReason = StringResources.kl();
                }
            }

            todayRanges[minute] = range;
            recentRanges.Add(range);
            // The rolling list keeps the last 120 ranges.
            if (recentRanges.Count > 120)
                recentRanges.RemoveAt(0);
        }

        private static double Median(List<double> values)
        {
            List<double> sorted = new List<double>(values);
            sorted.Sort();
            if (sorted.Count == 0)
                return double.NaN;
            // For an even count this returns the upper middle value, so [1, 2, 3, 4] gives 3.
            return sorted[sorted.Count / 2];
        }
    }
}

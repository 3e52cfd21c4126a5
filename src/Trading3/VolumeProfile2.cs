/*
 * Builds a per-tick volume profile from trades and bars, derives its point of control (POC),
 * surrounding zones and buy/sell balance, and classifies how price trades around that POC.
 * AddTrade parks trades by the minute they close in, and ProcessBar, called with that same minute
 * stamp, either takes those trades as the bar's detail or spreads the bar's volume evenly over its
 * range. ProcessBar then folds the batch into the running profile, recomputes the POC and calls
 * UpdateZones, whose results the formatting members read. PocDetector takes a POC price and an ATR
 * each bar and keeps its own state across calls to pick an MpPocState. SessionState is a separate
 * cloneable record of session fields and display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
    public sealed class VolumeProfile2
    {
        public double TickSize = 0.25;
        public int WindowMinutes = 60;
        public TimeSpan SessionStart = new TimeSpan(9, 30, 0);
        public TimeSpan SessionEnd = new TimeSpan(16, 0, 0);
        public TimeSpan RolloverTime = new TimeSpan(18, 0, 0);
        public bool IsOvernightSession;
        public MpPerfilAmbito Scope;
        /// <summary>
        /// Running profile: tick index mapped to a three-slot array of total, buy and sell volume.
        /// </summary>
        private readonly Dictionary<long, double[]> levels = new Dictionary<long, double[]>();
        /// <summary>
        /// Trades awaiting their bar, keyed by the minute boundary they round up to, so a trade at
        /// 10:05:20 waits under 10:06:00.
        /// </summary>
        private readonly Dictionary<DateTime, Dictionary<long, double[]>> pendingLevels = new Dictionary<DateTime, Dictionary<long, double[]>>();
        private readonly Dictionary<DateTime, double> pendingVolume = new Dictionary<DateTime, double>();
        /// <summary>
        /// Filled only in the rolling-window scope, so expired batches can be subtracted from
        /// levels.
        /// </summary>
        private readonly Queue<ProfileBatch> batches = new Queue<ProfileBatch>();
        /// <summary>
        /// Kept parallel to batchTimes and in the same order as batches, so RemoveAt(0) drops the
        /// entry matching each dequeued batch.
        /// </summary>
        private readonly List<bool> batchCarried = new List<bool>();
        private readonly List<DateTime> batchTimes = new List<DateTime>();
        /// <summary>
        /// POC prices after each bar that had one, capped at the 40 most recent.
        /// </summary>
        private readonly List<double> pocHistory = new List<double>();
        private DateTime sessionDate = DateTime.MinValue;
        private double totalVolume;
        /// <summary>
        /// Set once any bar this session used trade detail and cleared only when the session
        /// changes.
        /// </summary>
        private bool hasTradeDetail;
        public double PocPrice = double.NaN;
        public bool hasPoc;
        public DateTime PocSince = DateTime.MinValue;
        public double PreviousPoc = double.NaN;
        public double ExpansionRatio = 0.7;
        public double MinGapRatio = 0.6;
        public double ValueAreaRatio = 0.7;
        public bool IsConfirmed;
        public bool IsPartial;
        public bool WasCarried;
        public bool IsGlobexSession;
        public bool WasConfirmed;
        public DateTime PreviousSessionStart;
        public double ReferencePrice;
        public double Volume;
        public bool HasValueArea;
        public double ValueAreaLow = double.NaN;
        public double ValueAreaHigh = double.NaN;
        public double SecondaryLow = double.NaN;
        public double SecondaryHigh = double.NaN;
        public double SecondaryPrice = double.NaN;
        /// <summary>
        /// -9 means no balance could be measured; GetBalance returns 1, 0 or -1 otherwise.
        /// </summary>
        public int BalanceState = -9;
        public int SecondaryBalance = -9;
        public double ExpandedHigh = double.NaN;
        public double ExpandedLow = double.NaN;

        /// <summary>
        /// In Globex mode, times from the rollover onward and before SessionStart count, minus the
        /// hour starting 17:00; for example 18:30 Monday is included and dated Tuesday. Overnight
        /// mode keeps every hour but 17. Otherwise only SessionStart up to SessionEnd counts.
        /// </summary>
        private DateTime GetSessionDate(DateTime time, out bool include)
        {
            if (this.IsGlobexSession)
            {
                include = time.Hour != 17 && (time.TimeOfDay < SessionStart || time.TimeOfDay >= this.RolloverTime);
                if (time.TimeOfDay < this.RolloverTime) return time.Date;
                return time.Date.AddDays(1d);                                    // tras el rollover pertenece al día siguiente
            }
            else if (IsOvernightSession)
            {
                include = time.Hour != 17;
                if (time.TimeOfDay < this.RolloverTime) return time.Date;
                return time.Date.AddDays(1d);
            }
            else
            {
                include = time.TimeOfDay >= SessionStart && time.TimeOfDay < SessionEnd;            // estricta: 09:30-16:00
                return time.Date;
            }
        }

        /// <summary>
        /// 10:05:20 becomes 10:06:00, while an exact 10:05:00 stays as it is, so each trade lands
        /// on the stamp of the bar that closes its minute.
        /// </summary>
        private static DateTime CeilToMinute(DateTime time)
        {
            DateTime minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            if (time <= minute) return minute;
            return minute.AddMinutes(1d);
        }

        private long ToTick(double price)
        {
            // At TickSize 0.25, a price of 100.5 maps to tick 402; prices between ticks round to
            // the nearest one.
            return (long)Math.Round(price / TickSize);
        }

        /// <summary>
        /// sign is +1 to add a batch and -1 to remove it, so a rolling window can undo exactly what
        /// it added.
        /// </summary>
        private static void Accumulate(Dictionary<long, double[]> target, long tick, double volume, double buyVolume, double sellVolume, double sign)
        {
            double[] values;
            if (!target.TryGetValue(tick, out values))
            {
                values = new double[3];
                target[tick] = values;
            }
            values[0] += sign * volume;
            values[1] += sign * buyVolume;
            values[2] += sign * sellVolume;
        }

        /// <summary>
        /// Trades with zero or negative volume are ignored; side above zero counts as buy volume
        /// and below zero as sell volume, while zero adds to the total only.
        /// </summary>
        public void AddTrade(DateTime time, double price, double volume, int side)
        {
            if (volume <= 0d) return;
            DateTime minute = CeilToMinute(time);
            Dictionary<long, double[]> minuteLevels;
            if (!pendingLevels.TryGetValue(minute, out minuteLevels))
            {
                minuteLevels = new Dictionary<long, double[]>();
                pendingLevels[minute] = minuteLevels;
                pendingVolume[minute] = 0d;
            }
            Accumulate(minuteLevels, this.ToTick(price), volume, side > 0 ? volume : 0d, side < 0 ? volume : 0d, 1d);
            pendingVolume[minute] = pendingVolume[minute] + volume;
            // Pruning runs only once more than 30 minutes are pending, then drops every minute
            // older than ten minutes before this trade's minute.
            if (pendingLevels.Count > 30)
            {
                List<DateTime> expired = new List<DateTime>();
                foreach (DateTime key in pendingLevels.Keys)
                {
                    if (key < minute.AddMinutes(-10d)) expired.Add(key);
                }
                foreach (DateTime key in expired)
                {
                    pendingLevels.Remove(key);
                    pendingVolume.Remove(key);
                }
            }
        }

        public void ProcessBar(SlopeWindow bar, DateTime barTime)
        {
            bool include;
            // One minute is subtracted so a bar stamped 16:00, covering 15:59 to 16:00, still
            // falls inside a session ending at 16:00.
            DateTime day = this.GetSessionDate(barTime.AddMinutes(-1d), out include);
            Dictionary<long, double[]> minuteLevels;
            pendingLevels.TryGetValue(barTime, out minuteLevels);
            double minuteVolume;
            pendingVolume.TryGetValue(barTime, out minuteVolume);
            // Pending data for this minute is removed before the include check, so excluded
            // minutes do not stay in memory.
            pendingLevels.Remove(barTime);
            pendingVolume.Remove(barTime);
            if (!include) return;
            // On a new session date the last POC and its confirmation are kept as the previous
            // session's values, and the whole profile starts empty.
            if (day != this.sessionDate)
            {
                if (hasPoc)
                {
                    PreviousPoc = PocPrice;
                    this.WasConfirmed = this.IsConfirmed;
                    PreviousSessionStart = sessionDate;
                }
                this.sessionDate = day;
                this.hasPoc = false;
                this.levels.Clear();
                this.batches.Clear();
                this.batchCarried.Clear();
                this.batchTimes.Clear();
                this.pocHistory.Clear();
                this.totalVolume = 0d;
                this.PocPrice = double.NaN;
                this.hasTradeDetail = false;
            }

            var batch = new ProfileBatch
            {
                BarTime = barTime,
                Levels = new Dictionary<long, double[]>()
            };
            // Trade detail is used only when the parked trades reach 95% of the bar's Quinary
            // volume, e.g. 96 of 100; the dictionary is then owned by this batch.
            if (minuteLevels != null && bar.Quinary > 0d && minuteVolume >= 0.95 * bar.Quinary)
            {
                batch.Levels = minuteLevels;
                batch.IsCarriedForward = true;
                this.hasTradeDetail = true;
            }
            else if (bar.Quinary > 0d)
            {
                // Fallback: Quinary is split evenly over every tick from Tertiary to Secondary,
                // e.g. 100.00 to 100.50 at 0.25 gives ticks 400 to 402 and 100 each from 300, with
                // no buy or sell volume.
                long lowTick = this.ToTick(bar.Tertiary);
                long highTick = this.ToTick(bar.Secondary);
                double perTick = bar.Quinary / Math.Max(1, highTick - lowTick + 1);
                for (long tick = lowTick; tick <= highTick; tick++) Accumulate(batch.Levels, tick, perTick, 0d, 0d, 1d);
            }

            foreach (var level in batch.Levels) Accumulate(this.levels, level.Key, level.Value[0], level.Value[1], level.Value[2], 1d);
            this.batchCarried.Add(batch.IsCarriedForward);
            this.batchTimes.Add(barTime);

            if (this.Scope == MpPerfilAmbito.Ultimos60Min)
            {
                this.batches.Enqueue(batch);
                // With WindowMinutes 60 and a bar at 11:00, the 10:00 batch is removed and 10:01
                // stays, leaving 60 bars in the profile.
                while (this.batches.Count > 0 && this.batches.Peek().BarTime <= barTime.AddMinutes(-this.WindowMinutes))
                {
                    ProfileBatch oldest = this.batches.Dequeue();
                    foreach (var level in oldest.Levels) Accumulate(this.levels, level.Key, level.Value[0], level.Value[1], level.Value[2], -1d);
                    this.batchCarried.RemoveAt(0);
                    this.batchTimes.RemoveAt(0);
                }
            }
            // The POC is the tick with the largest volume, compared with a 1e-9 tolerance; on a
            // tie the tick nearer the previous POC wins, and without one the first in dictionary
            // enumeration order.
            long pocTick = 0;
            double pocVolume = 0d;
            this.totalVolume = 0d;
            long previousTick = double.IsNaN(this.PocPrice) ? long.MinValue : this.ToTick(this.PocPrice);
            List<long> emptyTicks = new List<long>();
            foreach (var level in this.levels)
            {
                double volume = level.Value[0];
                if (volume <= 1e-9) { emptyTicks.Add(level.Key); continue; }
                this.totalVolume += volume;
                if (volume > pocVolume + 1e-9 || (Math.Abs(volume - pocVolume) <= 1e-9 && previousTick != long.MinValue && Math.Abs(level.Key - previousTick) < Math.Abs(pocTick - previousTick)))
                {
                    pocVolume = volume;
                    pocTick = level.Key;
                }
            }
            // Near-zero levels left after window subtraction are removed here, outside the loop,
            // because a dictionary cannot change while it is enumerated.
            foreach (long tick in emptyTicks) this.levels.Remove(tick);
            this.hasPoc = this.totalVolume > 0d;
            this.PocPrice = this.hasPoc ? pocTick * this.TickSize : double.NaN;
            int carriedCount = 0;
            foreach (bool carried in this.batchCarried) if (carried) carriedCount++;
            // Confirmed needs every bar in the profile to have used trade detail; partial means
            // some did but not all.
            this.IsConfirmed = this.hasPoc && carriedCount == this.batchCarried.Count && this.batchCarried.Count > 0;
            this.IsPartial = carriedCount > 0 && !this.IsConfirmed;
            this.WasCarried = this.hasTradeDetail;
            this.PocSince = DateTime.MinValue;
            // Walks back over the trailing run of detailed bars; PocSince ends at the earliest
            // bar's start, one minute before its stamp, or MinValue if the latest bar lacked
            // detail.
            for (int i = this.batchCarried.Count - 1; i >= 0 && this.batchCarried[i]; i--) this.PocSince = this.batchTimes[i].AddMinutes(-1d);
            if (this.hasPoc) this.pocHistory.Add(this.PocPrice);
            if (this.pocHistory.Count > 40) this.pocHistory.RemoveAt(0);
            this.UpdateZones(pocTick, pocVolume);
        }

        private double VolumeAt(long tick)
        {
            double[] values;
            if (!this.levels.TryGetValue(tick, out values)) return 0d;
            return Math.Max(0d, values[0]);
        }

        /// <summary>
        /// Weighted 1-2-1 average of a tick and its neighbours, e.g. volumes 10, 20, 30 give (10 +
        /// 40 + 30) / 4 = 20.
        /// </summary>
        private double SmoothedVolumeAt(long tick)
        {
            return (this.VolumeAt(tick - 1) + 2d * this.VolumeAt(tick) + this.VolumeAt(tick + 1)) / 4d;
        }

        /// <summary>
        /// Spread-out bars add no buy or sell volume, so only trade detail can move the result; a
        /// buy share of 60 out of 100 gives 1, 40 gives -1, between them 0.
        /// </summary>
        private int GetBalance(long lowTick, long highTick)
        {
            if (!this.hasTradeDetail) return -9;
            double buyVolume = 0d;
            double sellVolume = 0d;
            for (long tick = lowTick; tick <= highTick; tick++)
            {
                double[] values;
                if (!this.levels.TryGetValue(tick, out values)) continue;
                buyVolume += values[1];
                sellVolume += values[2];
            }
            double total = buyVolume + sellVolume;
            if (total <= 0d) return -9;
            double buyShare = buyVolume / total;
            return buyShare >= 0.58 ? 1 : buyShare <= 0.42 ? -1 : 0;
        }

        /// <summary>
        /// Widens one tick at a time while the neighbour's smoothed volume is at least
        /// ExpansionRatio of the centre's and its raw volume is above zero; the second test stops
        /// the walk at ticks with no level.
        /// </summary>
        private void ExpandZone(long centerTick, out long lowTick, out long highTick)
        {
            double centerVolume = this.SmoothedVolumeAt(centerTick);
            lowTick = centerTick;
            highTick = centerTick;
            while (this.SmoothedVolumeAt(lowTick - 1) >= this.ExpansionRatio * centerVolume && this.VolumeAt(lowTick - 1) > 0d) lowTick--;
            while (this.SmoothedVolumeAt(highTick + 1) >= this.ExpansionRatio * centerVolume && this.VolumeAt(highTick + 1) > 0d) highTick++;
        }

        private void UpdateZones(long pocTick, double pocVolume)
        {
            // ReferencePrice receives the POC tick's volume rather than a price.
            this.ReferencePrice = this.hasPoc ? pocVolume : 0d;
            this.Volume = this.totalVolume;
            this.ValueAreaLow = this.ValueAreaHigh = this.SecondaryLow = this.SecondaryHigh = this.SecondaryPrice = this.ExpandedHigh = this.ExpandedLow = double.NaN;
            this.BalanceState = this.SecondaryBalance = -9;
            this.HasValueArea = false;
            if (!this.hasPoc) return;
            long zoneLow;
            long zoneHigh;
            // ValueAreaLow and ValueAreaHigh hold this smoothed zone around the POC, not the
            // percentage value area computed further down.
            this.ExpandZone(pocTick, out zoneLow, out zoneHigh);
            this.ValueAreaLow = zoneLow * this.TickSize;
            this.ValueAreaHigh = zoneHigh * this.TickSize;
            this.BalanceState = this.GetBalance(zoneLow, zoneHigh);
            // Candidates must lie beyond the zone by at least four ticks or the zone width plus
            // two, e.g. a zone of 400 to 405 gives a margin of 7.
            long margin = Math.Max(4, zoneHigh - zoneLow + 2);
            long secondaryTick = long.MinValue;
            double secondaryVolume = 0d;
            double pocSmoothed = this.SmoothedVolumeAt(pocTick);
            // A secondary node needs more smoothed volume than the best so far and a dip between
            // it and the POC below ExpansionRatio of its own smoothed volume.
            foreach (var level in this.levels)
            {
                long tick = level.Key;
                if (tick >= zoneLow - margin && tick <= zoneHigh + margin) continue;
                double smoothed = this.SmoothedVolumeAt(tick);
                if (smoothed <= secondaryVolume) continue;
                long from = Math.Min(tick, pocTick);
                long to = Math.Max(tick, pocTick);
                double valley = double.MaxValue;
                for (long between = from + 1; between < to; between++) valley = Math.Min(valley, this.SmoothedVolumeAt(between));
                if (valley >= this.ExpansionRatio * smoothed) continue;
                secondaryVolume = smoothed;
                secondaryTick = tick;
            }
            // Kept only if its smoothed volume reaches MinGapRatio of the POC's, e.g. 60 against
            // 100 at 0.6.
            if (secondaryTick != long.MinValue && secondaryVolume >= this.MinGapRatio * pocSmoothed)
            {
                long secondaryLowTick;
                long secondaryHighTick;
                this.ExpandZone(secondaryTick, out secondaryLowTick, out secondaryHighTick);
                this.SecondaryLow = secondaryLowTick * this.TickSize;
                this.SecondaryHigh = secondaryHighTick * this.TickSize;
                this.SecondaryPrice = secondaryTick * this.TickSize;
                this.SecondaryBalance = this.GetBalance(secondaryLowTick, secondaryHighTick);
            }

            // The percentage value area needs at least five price levels.
            if (this.totalVolume <= 0d || this.levels.Count < 5) return;
            long areaLow = pocTick;
            long areaHigh = pocTick;
            double areaVolume = this.VolumeAt(pocTick);
            long minTick = long.MaxValue;
            long maxTick = long.MinValue;
            foreach (var tick in this.levels.Keys)
            {
                if (tick < minTick) minTick = tick;
                if (tick > maxTick) maxTick = tick;
            }
            // Grows from the POC toward the larger neighbour, upward on ties, until ValueAreaRatio
            // of total volume is covered, e.g. 700 of 1000 at 0.7; missing ticks count as zero and
            // a side at its edge reports -1 so the other side is taken.
            while (areaVolume < this.ValueAreaRatio * this.totalVolume && (areaLow > minTick || areaHigh < maxTick))
            {
                double above = areaHigh < maxTick ? this.VolumeAt(areaHigh + 1) : -1d;
                double below = areaLow > minTick ? this.VolumeAt(areaLow - 1) : -1d;
                if (above >= below)
                {
                    areaHigh++;
                    areaVolume += Math.Max(0d, above);
                }
                else
                {
                    areaLow--;
                    areaVolume += Math.Max(0d, below);
                }
            }
            this.ExpandedHigh = areaHigh * this.TickSize;
            this.ExpandedLow = areaLow * this.TickSize;
            this.HasValueArea = true;
        }

        /// <summary>
        /// Renders the POC zone as one price, or low and high joined by a separator, followed by a
        /// resource string chosen by BalanceState.
        /// </summary>
        public string FormatPoc(CultureInfo culture)
        {
            if (double.IsNaN(this.ValueAreaLow)) return StringResources.jM();
            string range = this.ValueAreaLow == this.ValueAreaHigh ? this.ValueAreaLow.ToString(StringResources.Bq(), culture) : this.ValueAreaLow.ToString(StringResources.Bq(), culture) + StringResources.iw() + this.ValueAreaHigh.ToString(StringResources.Bq(), culture);
            return range + StringResources.a() + (this.BalanceState == 1 ? StringResources.jO() : this.BalanceState == -1 ? StringResources.jn() : this.BalanceState == 0 ? StringResources.jN() : StringResources.jm());
        }

        /// <summary>
        /// Difference between the newest POC and the one recorded bars entries earlier, e.g.
        /// history 100, 100.25, 100.5 with bars 2 gives 0.5; 0 when history is too short, which is
        /// always the case from 40 upward.
        /// </summary>
        public double GetPocShift(int bars)
        {
            int count = this.pocHistory.Count;
            if (count <= bars) return 0d;
            return this.pocHistory[count - 1] - this.pocHistory[count - 1 - bars];
        }

        /// <summary>
        /// Confirmed POCs get their own prefix; partial ones also show PocSince when it is set.
        /// </summary>
        public string FormatRange(CultureInfo culture)
        {
            if (!this.hasPoc) return StringResources.jo();
            string poc = this.PocPrice.ToString(StringResources.Bq(), culture);
            if (this.IsConfirmed) return StringResources.jP() + poc;
            return StringResources.jp() + poc + (this.IsPartial && this.PocSince != DateTime.MinValue ? StringResources.jq() + this.PocSince.ToString(StringResources.IF(), culture) + StringResources.aN() : StringResources.jQ());
        }

        /// <summary>
        /// Status by priority: no POC, then confirmed, then partial, then neither.
        /// </summary>
        public string Method
        {
            get
            {
                if (!this.hasPoc) return StringResources.js();
                if (this.IsConfirmed) return StringResources.jS();
                if (this.IsPartial) return StringResources.jr();
                return StringResources.jR();
            }
        }

        /// <summary>
        /// range is in ticks around price. Each PriceBand holds the price in Open, total volume in
        /// High, buy in Low and sell in Close, sorted by price.
        /// </summary>
        public List<PriceBand> GetPriceLevelsNear(double price, int range)
        {
            List<PriceBand> result = new List<PriceBand>();
            long centerTick = this.ToTick(price);
            foreach (var level in this.levels)
            {
                if (Math.Abs(level.Key - centerTick) > range || level.Value[0] <= 0d) continue;
                result.Add(new PriceBand
                {
                    Open = level.Key * this.TickSize,
                    High = level.Value[0],
                    Low = level.Value[1],
                    Close = level.Value[2]
                });
            }
            result.Sort((left, right) => left.Open.CompareTo(right.Open));
            return result;
        }

        private sealed class ProfileBatch
        {
            public DateTime BarTime;
            public Dictionary<long, double[]> Levels;
            public bool IsCarriedForward;
        }
    }

    /// <summary>
    /// Tracks price against a POC bar by bar, using ATR-scaled distances, a window of side flips
    /// and a short confirmation count to choose an MpPocState plus display text.
    /// </summary>
    public sealed class PocDetector
    {
        private int lastSide;
        private int pendingSide;
        private int pendingCount;
        private bool zoneTouched;
        private int touchSide;
        private readonly List<int> flips = new List<int>();
        /// <summary>
        /// Starts high so no earlier decision is carried into the first bars.
        /// </summary>
        private int barsSinceDecision = 999;
        public double ZoneFactor = 0.15;
        public double ProximityFactor = 0.15;
        public double ReversalFactor = 0.3;
        public double NearFactor = 0.25;
        public double TrendFactor = 0.5;
        public double MomentumFactor = 0.5;
        public int WindowSize = 20;
        public int MajorityCount = 3;
        public int ConfirmBars = 2;
        public int DecisionTimeout = 15;
        public MpPocState State;
        public int Direction;
        public int LastDecisionDirection;
        public MpPocState LastDecision;
        public bool IsInZone;
        public bool HasMajority;
        public bool IsNearReference;
        public bool HasMomentum;
        public int Trend;
        public double Distance;
        public string Headline = StringResources.B();
        public string Summary = StringResources.B();
        public string StatusText = StringResources.B();
        public string DetailText = StringResources.B();

        /// <summary>
        /// Passes momentumSide and momentum as zero, so HasMomentum stays false and the momentum
        /// check for a rejection always passes.
        /// </summary>
        public void Update(SlopeWindow bar, double poc, bool hasPoc, double reference, bool hasReference, double atr, double slope)
        {
            Update(bar, poc, hasPoc, reference, hasReference, atr, slope, 0, 0d);
        }

        public void Update(SlopeWindow bar, double poc, bool hasPoc, double reference, bool hasReference, double atr, double slope, int momentumSide, double momentum)
        {
            this.IsInZone = this.HasMajority = this.IsNearReference = this.HasMomentum = false;
            this.Trend = 0;
            this.Direction = 0;
            this.Summary = StringResources.B();
            this.barsSinceDecision++;
            // Without a POC or a positive ATR, flip history and last side are cleared so the next
            // valid bar starts fresh.
            if (!hasPoc || double.IsNaN(atr) || atr <= 0d)
            {
                this.flips.Clear(); this.lastSide = 0; this.State = MpPocState.SinDatos; this.Headline = StringResources.jo(); this.StatusText = this.DetailText = StringResources.B();
                this.Distance = double.NaN;
                return;
            }
            this.Distance = bar.Quaternary - poc;
            double zone = this.ZoneFactor * atr;
            // Quaternary at exactly the POC keeps the previous side.
            int side = bar.Quaternary > poc ? 1 : bar.Quaternary < poc ? -1 : this.lastSide;
            // Records 1 only when the side changes from a known previous side.
            this.flips.Add(this.lastSide == 0 || side == this.lastSide ? 0 : 1);
            if (this.flips.Count > this.WindowSize) this.flips.RemoveAt(0);
            int flipCount = 0;
            foreach (int flip in this.flips) flipCount += flip;
            // True when the bar's Tertiary to Secondary range touches POC plus or minus ZoneFactor
            // times ATR, e.g. 0.6 either side at ATR 4.
            this.IsInZone = bar.Tertiary <= poc + zone && bar.Secondary >= poc - zone;
            // Counts consecutive bars on one side at least ProximityFactor times ATR away; a
            // closer bar on the same side keeps the count, and a change of side resets it.
            if (side != 0 && Math.Abs(this.Distance) >= this.ProximityFactor * atr)
            {
                if (side == this.pendingSide) this.pendingCount++;
                else { this.pendingSide = side; this.pendingCount = 1; }
            }
            else if (side != this.pendingSide)
            {
                this.pendingSide = 0; this.pendingCount = 0;
            }
            // Fires only on the bar where the count equals ConfirmBars exactly, and only if a flip
            // occurred in the last ConfirmBars plus one bars.
            bool confirmed = this.pendingCount == this.ConfirmBars && this.HasRecentFlip();
            if (this.IsInZone && !this.zoneTouched) { this.zoneTouched = true; this.touchSide = bar.Primary >= poc ? 1 : -1; }
            this.HasMajority = flipCount >= this.MajorityCount;
            MpPocState state;
            // Checked in order: too many flips, confirmed crossing, rejection after a zone touch
            // with enough distance on the touch side, inside the zone, plain side; decisions
            // record their bar and clear the touch.
            if (this.HasMajority) state = MpPocState.SinDecision;
            else if (confirmed) { state = side > 0 ? MpPocState.Recuperado : MpPocState.Perdido; this.Direction = side; this.LastDecision = state; this.LastDecisionDirection = side; this.barsSinceDecision = 0; this.zoneTouched = false; }
            else if (this.zoneTouched && !this.IsInZone && side == this.touchSide && Math.Abs(this.Distance) >= this.ReversalFactor * atr && momentum * side > -0.1) { state = MpPocState.Rechazo; this.Direction = side; this.LastDecision = state; this.LastDecisionDirection = side; this.barsSinceDecision = 0; this.zoneTouched = false; }
            else if (this.IsInZone) state = MpPocState.EnPoc;
            else { state = side > 0 ? MpPocState.Encima : MpPocState.Debajo; if (Math.Abs(this.Distance) > 1d * atr) this.zoneTouched = false; }
            // A plain side state within DecisionTimeout bars of a decision in the same direction
            // keeps reporting that decision.
            if ((state == MpPocState.Encima || state == MpPocState.Debajo) && this.barsSinceDecision <= this.DecisionTimeout && this.LastDecisionDirection == side)
            {
                state = this.LastDecision; this.Direction = this.LastDecisionDirection;
            }
            this.State = state;
            this.lastSide = side;
            this.IsNearReference = hasReference && Math.Abs(poc - reference) <= this.NearFactor * atr;
            this.Trend = Math.Abs(slope) >= this.TrendFactor * atr ? Math.Sign(slope) : 0;
            this.HasMomentum = momentumSide != 0 && (bar.Quaternary - poc) * momentumSide >= this.MomentumFactor * atr;
            this.StatusText = this.IsInZone ? StringResources.jU() : side > 0 ? StringResources.jt() : StringResources.jT();
            switch (state)
            {
                case MpPocState.SinDecision: this.Headline = StringResources.ju() + flipCount + StringResources.JP(); this.DetailText = StringResources.gs(); break;
                case MpPocState.Recuperado: this.Headline = StringResources.jV(); this.DetailText = StringResources.IS(); break;
                case MpPocState.Perdido: this.Headline = StringResources.jv(); this.DetailText = StringResources.Is(); break;
                case MpPocState.Rechazo: this.Headline = this.Direction > 0 ? StringResources.jw() : StringResources.jW(); this.DetailText = StringResources.Ir(); break;
                case MpPocState.EnPoc: this.Headline = StringResources.jX(); this.DetailText = StringResources.jx(); break;
                default: this.Headline = side > 0 ? StringResources.jy() : StringResources.jY(); this.DetailText = StringResources.It(); break;
            }
            var notes = new List<string>();
            if (this.HasMomentum && state != MpPocState.EnPoc) notes.Add(StringResources.jZ());
            if (this.IsNearReference) notes.Add(StringResources.jz());
            if (this.Trend != 0) notes.Add(this.Trend > 0 ? StringResources.Ka() : StringResources.KA());
            this.Summary = string.Join(StringResources.a(), notes.ToArray());
        }

        /// <summary>
        /// With ConfirmBars 2, the last three flip entries are checked.
        /// </summary>
        private bool HasRecentFlip()
        {
            int count = this.flips.Count;
            for (int i = Math.Max(0, count - this.ConfirmBars - 1); i < count; i++)
            {
                if (this.flips[i] == 1) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds one session's prices, times, rank and display strings; Active is false for the
    /// Inactivo and Caducado states.
    /// </summary>
    public sealed class SessionState
    {
        public MpOpenState OpenState;
        public int Sequence;
        public double StopPrice = double.NaN;
        public bool IsFlagged;
        public double TargetPrice = double.NaN;
        public DateTime OpenTime = DateTime.MinValue;
        public DateTime ExpiryTime = DateTime.MinValue;
        public DateTime LastUpdate = DateTime.MinValue;
        public double HighPrice = double.NaN;
        public double LowPrice = double.NaN;
        public double OpenPrice = double.NaN;
        public int Rank = -1;
        public DateTime CloseTime = DateTime.MinValue;
        public int Level;
        public bool IsClosed;
        public double ClosePrice = double.NaN;
        public int Attempts;
        public string TitleText = StringResources.B();
        public string SubtitleText = StringResources.B();
        public string DetailText = StringResources.B();
        public string FallbackText = StringResources.KB();
        public double PeakPrice = double.NaN;
        public double TroughPrice = double.NaN;
        public string Note = StringResources.B();
        public bool Active { get { return this.OpenState != MpOpenState.Inactivo && this.OpenState != MpOpenState.Caducado; } }
        /// <summary>
        /// Every field is a value type or a string, so this memberwise copy does not share
        /// changeable state with the source.
        /// </summary>
        public SessionState Clone() { return (SessionState)MemberwiseClone(); }
    }
}

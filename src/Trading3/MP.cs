/*
 * Builds intraday market context from incoming bars and trades. VolumeProfile spreads each bar's
 * volume over price buckets and decays it, then derives a point of control, a value area, an
 * optional secondary area and a buy/sell imbalance from sided trades. TrendMeter turns recent
 * trade delta, or candle pressure, into a smoothed score with text and a signal.
 * MarketStructureTracker groups incoming bars into three-minute bars, finds swing highs and lows,
 * and tracks trend, breaks, confirmations and false breaks. It hands out MarketStructure snapshots
 * holding cloned SwingPoint lists. VolumeProfile resets itself when input falls into a new
 * session, while the tracker keeps rolling, size-capped lists.
 */
using System;
using System.Collections.Generic;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// Buckets are floor(price / TickSize). With TickSize 2, prices from 100.0 up to just below 102
    /// fall in bucket 50, whose midpoint 101 is what the point of control reports.
    /// </summary>
    public sealed class VolumeProfile
    {
        /// <summary>
        /// ValueAreaShare is the fraction of all decayed volume inside the primary area.
        /// ExpansionRatio and SecondaryRatio are fractions of a peak bucket's decayed volume.
        /// </summary>
        public double ValueAreaShare, TickSize = 2.0, ExpansionRatio = 0.7, SecondaryRatio = 0.6;
        /// <summary>
        /// Per bucket: [0] is bar volume spread by AddBar, [1] is buy trade volume and [2] is sell
        /// trade volume. It is never decayed and is cleared only at a session change.
        /// </summary>
        private readonly Dictionary<long, double[]> levels = new Dictionary<long, double[]>();
        /// <summary>
        /// Bar volume per bucket, multiplied by DecayFactor on every AddBar so older bars weigh
        /// less. The peak and the areas come from this map, not from levels.
        /// </summary>
        private readonly Dictionary<long, double> decayed = new Dictionary<long, double>();
        public double DecayFactor = 0.985;
        private DateTime sessionDate = DateTime.MinValue;
        private TimeSpan sessionStart = new TimeSpan(9, 30, 0);
        public bool HasTrades;
        /// <summary>
        /// NaN marks a level not yet computed for this session. Ready checks only PointOfControl.
        /// </summary>
        public double ValueAreaLow = double.NaN, PointOfControl = double.NaN, SecondaryLow = double.NaN;
        public double TotalVolume, ValueAreaHigh = double.NaN, SecondaryHigh = double.NaN, BarVolumeSum;
        public bool Ready { get { return !double.IsNaN(PointOfControl); } }
        /// <summary>
        /// -9 means no reading; Imbalance otherwise gives 1, -1 or 0.
        /// </summary>
        public int PrimaryImbalance = -9, SecondaryImbalance = -9;
        public DateTime FirstTradeTime = DateTime.MinValue;
        /// <summary>
        /// A time strictly after sessionStart belongs to that calendar date, and anything at or
        /// before it belongs to the previous day. With a 9:30 start, 09:30:00 still counts toward
        /// the prior session.
        /// </summary>
        private DateTime SessionOf(DateTime time) { return (time.TimeOfDay > sessionStart) ? time.Date : time.Date.AddDays(-1); }

        private void CheckSession(DateTime time)
        {
            DateTime session = SessionOf(time);
            // Any change of session wipes all buckets and published levels, so nothing carries
            // across sessions.
            if (session != sessionDate)
            {
                levels.Clear(); decayed.Clear(); sessionDate = session;
                ValueAreaLow = PointOfControl = ValueAreaHigh = SecondaryLow = SecondaryHigh = double.NaN; HasTrades = false; FirstTradeTime = DateTime.MinValue; TotalVolume = BarVolumeSum = 0;
                PrimaryImbalance = SecondaryImbalance = -9;
            }
        }

        /// <summary>
        /// Returns the bucket's array, creating a zeroed one on first use. Callers add to it
        /// through the returned reference.
        /// </summary>
        private double[] Level(long bucket)
        {
            double[] values; if (!levels.TryGetValue(bucket, out values)) { values = new double[3]; levels[bucket] = values; } return values;
        }

        /// <summary>
        /// A positive side adds to buys, a negative side to sells, and zero to neither, though
        /// TotalVolume grows in every case. The first trade of a session sets HasTrades, without
        /// which Imbalance returns -9.
        /// </summary>
        public void AddTrade(DateTime time, double price, double volume, int side)
        {
            CheckSession(time);
            double[] values = Level((long)Math.Floor(price / TickSize));
            if (side > 0) values[1] += volume; else if (side < 0) values[2] += volume;
            TotalVolume += volume;
            if (!HasTrades) { HasTrades = true; FirstTradeTime = time; }
        }

        /// <summary>
        /// Reads bar.Tertiary as the low, bar.Secondary as the high and bar.Quinary as the volume.
        /// The start passed in is stored before the session check, so it decides which session this
        /// bar belongs to.
        /// </summary>
        public void AddBar(SlopeWindow bar, DateTime time, TimeSpan start)
        {
            sessionStart = start; CheckSession(time);
            long low = (long)Math.Floor(bar.Tertiary / TickSize), high = (long)Math.Floor(bar.Secondary / TickSize);
            // Volume is split evenly: a low of 100.5 and a high of 105 at TickSize 2 give buckets
            // 50 to 52, so a volume of 300 adds 100 to each. Math.Max keeps the divisor at least
            // 1.
            double share = bar.Quinary / Math.Max(1L, high - low + 1L);
            // Decay runs before this bar is added. The keys are copied first because the
            // dictionary cannot be changed while its keys are being enumerated.
            foreach (long key in new List<long>(decayed.Keys)) decayed[key] *= DecayFactor;
            for (long bucket = low; bucket <= high; bucket++) { Level(bucket)[0] += share; double current; decayed.TryGetValue(bucket, out current); decayed[bucket] = current + share; }
            BarVolumeSum += bar.Quinary;
            long peak = 0; double peakVolume = -1;
            // Strict > means that among equal volumes, the first bucket met in enumeration stays
            // the peak.
            foreach (KeyValuePair<long, double> entry in decayed) if (entry.Value > peakVolume) { peakVolume = entry.Value; peak = entry.Key; }
            // Nothing is published until the profile covers at least five buckets, trade buckets
            // included, and the peak is positive. Earlier results then stay as they were.
            if (peakVolume <= 0 || levels.Count < 5) return;
            long areaLow, areaHigh; double areaVolume; ExpandArea(peak, peakVolume, out areaLow, out areaHigh, out areaVolume);
            // Example: peak bucket 50 and area 49..52 at TickSize 2 give POC 101, VAL 98 and VAH
            // 106. VAL is the bottom edge of the lowest bucket and VAH the top edge of the
            // highest.
            PointOfControl = (peak + 0.5) * TickSize; ValueAreaLow = areaLow * TickSize; ValueAreaHigh = (areaHigh + 1) * TickSize;
            double total = 0; foreach (KeyValuePair<long, double> entry in decayed) total += entry.Value;
            ValueAreaShare = total > 0 ? areaVolume / total : 0;
            PrimaryImbalance = Imbalance(areaLow, areaHigh);
            long second = long.MinValue; double secondVolume = -1;
            // A secondary candidate must lie more than two buckets outside the primary area. With
            // area 49..52, only buckets below 47 or above 54 count.
            foreach (KeyValuePair<long, double> entry in decayed) if ((entry.Key < areaLow - 2 || entry.Key > areaHigh + 2) && entry.Value > secondVolume) { secondVolume = entry.Value; second = entry.Key; }
            // The secondary area expands around its own peak, so its threshold is ExpansionRatio
            // times the secondary volume. If no candidate reaches SecondaryRatio of the primary
            // peak, all secondary outputs are cleared.
            if (second != long.MinValue && secondVolume >= SecondaryRatio * peakVolume) { long secondLow, secondHigh; double secondArea; ExpandArea(second, secondVolume, out secondLow, out secondHigh, out secondArea); SecondaryLow = secondLow * TickSize; SecondaryHigh = (secondHigh + 1) * TickSize; SecondaryImbalance = Imbalance(secondLow, secondHigh); }
            else { SecondaryLow = SecondaryHigh = double.NaN; SecondaryImbalance = -9; }
        }

        /// <summary>
        /// Grows the range one bucket at a time on each side while the neighbour exists in decayed
        /// and holds at least ExpansionRatio of peakVolume. A missing or weaker bucket stops that
        /// side. With peak 100 and ratio 0.7, low-side neighbours 80, 75 and 60 add 80 and 75, then
        /// stop at 60.
        /// </summary>
        private void ExpandArea(long peak, double peakVolume, out long low, out long high, out double volume)
        {
            low = peak; high = peak; volume = peakVolume;
            double next;
            while (decayed.TryGetValue(low - 1, out next) && next >= ExpansionRatio * peakVolume) { low--; volume += next; }
            while (decayed.TryGetValue(high + 1, out next) && next >= ExpansionRatio * peakVolume) { high++; volume += next; }
        }

        /// <summary>
        /// Sums sided trade volume over the inclusive bucket range. A buy share of 0.58 or more
        /// gives 1, 0.42 or less gives -1, and anything between gives 0; for example, 60 buy and 40
        /// sell give 0.6, so 1. It returns -9 with no trades this session or no sided volume in the
        /// range.
        /// </summary>
        private int Imbalance(long from, long to)
        {
            if (!HasTrades) return -9;
            double buy = 0, sell = 0;
            for (long bucket = from; bucket <= to; bucket++) { double[] values; if (levels.TryGetValue(bucket, out values)) { buy += values[1]; sell += values[2]; } }
            double total = buy + sell; if (total <= 0) return -9;
            double ratio = buy / total;
            return ratio >= 0.58 ? 1 : ratio <= 0.42 ? -1 : 0;
        }

        /// <summary>
        /// Keeps buckets within span / 2 of the price's bucket, using integer division, so span 4
        /// and span 5 both reach two buckets each side. PriceBand fields are reused: Open is the
        /// bucket midpoint price, High the bar volume, Low the buy volume and Close the sell
        /// volume. Results are sorted by price, ascending.
        /// </summary>
        public List<PriceBand> GetLevels(double price, int span)
        {
            List<PriceBand> result = new List<PriceBand>();
            long center = (long)Math.Floor(price / TickSize);
            foreach (KeyValuePair<long, double[]> entry in levels)
                if (Math.Abs(entry.Key - center) <= span / 2)
                    result.Add(new PriceBand { Open = (entry.Key + 0.5) * TickSize, High = entry.Value[0], Low = entry.Value[1], Close = entry.Value[2] });
            result.Sort(delegate(PriceBand x, PriceBand y) { return x.Open.CompareTo(y.Open); });
            return result;
        }

        /// <summary>
        /// -9 and every other value outside 1, 0 and -1 share the default text.
        /// </summary>
        public static string GetTrendText(int imbalance)
        {
            switch (imbalance) { case 1: return StringResources.JV();
            case -1: return StringResources.Ju();
            case 0: return StringResources.JU();
            default: return StringResources.Jt(); }
        }
    }
    /// <summary>
    /// Scores flow direction over the last LookbackBars bars, clamped to -1..1 and smoothed
    /// exponentially.
    /// </summary>
    public sealed class TrendMeter
    {
        public int LookbackBars = 5;
        public double SmoothingFactor = 0.35;
        /// <summary>
        /// Each entry holds delta, volume, 1 if the bar came from trades (else 0), and candle
        /// pressure. At most 30 entries are kept.
        /// </summary>
        private readonly List<double[]> history = new List<double[]>();
        private double smoothed;
        private bool initialized;
        public bool IsAligned;
        public double Value { get { return smoothed; } }
        public string TrendText = StringResources.B(), SignalText = StringResources.B();

        public void Update(SlopeWindow bar, double delta, bool fromTrades, double strength, double atr)
        {
            double span = Math.Max(1e-9, bar.Secondary - bar.Tertiary);
            // Pressure weighs volume by how far the close (Quaternary) moved from the open
            // (Primary) relative to the range. Volume 1000, a move of 2 and a range of 4 give 500;
            // the 1e-9 floor avoids dividing by zero on a flat bar.
            double pressure = bar.Quinary * (bar.Quaternary - bar.Primary) / span;
            history.Add(new double[] { delta, bar.Quinary, fromTrades ? 1 : 0, pressure });
            if (history.Count > 30) history.RemoveAt(0);
            int count = Math.Min(LookbackBars, history.Count);
            double deltaSum = 0, volumeSum = 0, pressureSum = 0; int tradeBars = 0;
            for (int i = history.Count - count; i < history.Count; i++)
            { deltaSum += history[i][0]; volumeSum += history[i][1]; pressureSum += history[i][3]; if (history[i][2] > 0) tradeBars++; }
            // The window is aligned only when every bar in it came from trades. Then the delta sum
            // is used; otherwise the pressure sum stands in, with a smaller multiplier.
            IsAligned = tradeBars == count && count > 0;
            double raw = volumeSum > 0 ? (IsAligned ? deltaSum / volumeSum : pressureSum / volumeSum) : 0;
            // Example: aligned, with deltaSum 200 over volumeSum 1000, gives 0.2 × 2.5 = 0.5.
            // Results past ±1 are clipped.
            raw = Math.Max(-1, Math.Min(1, raw * (IsAligned ? 2.5 : 1.5)));
            // The first update seeds the average with the raw value. After that, each step moves
            // SmoothingFactor of the gap, so with 0.35 going from 0 toward 0.5 the value reaches
            // 0.175.
            smoothed = initialized ? smoothed + SmoothingFactor * (raw - smoothed) : raw; initialized = true;
            // Magnitude bands: 0.5 or more picks JW, 0.2 or more picks Jv, and anything else picks
            // B(). A chosen text of zero length makes TrendText the Jx text with no direction
            // prefix.
            string strengthText = Math.Abs(smoothed) >= 0.5 ? StringResources.JW() : Math.Abs(smoothed) >= 0.2 ? StringResources.Jv() : StringResources.B();
            TrendText = strengthText.Length == 0 ? StringResources.Jx() : (smoothed > 0 ? StringResources.JX() : StringResources.Jw()) + strengthText;
            if (!IsAligned) TrendText += StringResources.JY();
            SignalText = StringResources.B();
            // A signal needs a trade-built bar with volume, a positive atr and a strength of at
            // least 2. A delta share of 0.3 or more while the bar rose less than 0.2 atr gives Jy,
            // and the mirror case gives JZ. For example, delta 400 on volume 1000 with a move of 1
            // against atr 10 (limit 2) gives Jy.
            if (fromTrades && bar.Quinary > 0 && !double.IsNaN(atr) && atr > 0 && strength >= 2)
            {
                double ratio = delta / bar.Quinary, move = bar.Quaternary - bar.Primary;
                if (ratio >= 0.3 && move < 0.2 * atr) SignalText = StringResources.Jy();
                else if (ratio <= -0.3 && move > -0.2 * atr) SignalText = StringResources.JZ();
            }
        }
    }
    public sealed class SwingPoint
    {
        /// <summary>
        /// A member copy is enough here because every field is a value type or a string.
        /// </summary>
        public SwingPoint Clone() { return (SwingPoint)MemberwiseClone(); }
        public DateTime Time;
        public double Price;
        public bool IsHigh, IsProvisional;
        public string Label = StringResources.B();
    }

    /// <summary>
    /// One snapshot per call to MarketStructureTracker.Process, built fresh by BuildState.
    /// </summary>
    public sealed class MarketStructure
    {
        public MpStructState State;
        public int Direction, BreakDirection;
        public double ReferencePrice = double.NaN, BreakPrice = double.NaN;
        public DateTime ReferenceTime, BreakTime, ConfirmTime;
        public int BreakPhase, PreviousDirection;
        public bool IsRecent;
        public List<SwingPoint> Points = new List<SwingPoint>();
        public string Summary = StringResources.B(), Detail = StringResources.B(), PendingNote = StringResources.B();
        /// <summary>
        /// True once any state other than the default is set or any swing point is listed.
        /// </summary>
        public bool Ready { get { return State != default(MpStructState) || Points.Count > 0; } }
        public MarketStructure Clone()
        {
            // Points is rebuilt with cloned items, so changes to the copy's list or points do not
            // reach the original.
            MarketStructure copy = (MarketStructure)MemberwiseClone(); copy.Points = new List<SwingPoint>();
            foreach (SwingPoint point in Points) copy.Points.Add(point.Clone());
            return copy;
        }
        /// <summary>
        /// side is compared with Direction (1, -1 or 0). With no trend it returns true, and against
        /// the trend it returns false. For the trend's own side it returns true unless a break is
        /// forming or pending.
        /// </summary>
        public bool IsActiveFor(int side)
        {
            if (Direction == 0) return true;
            if (Direction == -side) return false;
            return State != MpStructState.RupturaEnFormacion && State != MpStructState.PrimeraRuptura;
        }
    }


    /// <summary>
    /// Process is called once per incoming bar. It rolls the bars into three-minute bars, CloseBar
    /// runs swing and break logic on each completed one, and BuildState reports the result.
    /// </summary>
    public sealed class MarketStructureTracker
    {
        private struct PriceBar { public DateTime LastTime, HighTime, LowTime; public double Open, High, Low, Close; }
        private bool hasOpenBar;
        private DateTime barEnd;
        private PriceBar openBar;
        /// <summary>
        /// SwingWidth bars on each side confirm a swing. The window counts are measured in closed
        /// three-minute bars, and the minute values are compared with bar timestamps.
        /// </summary>
        public int SwingWidth = 2, FalseBreakWindow = 3, MaxBreakBars = 20, ChangeWindow = 10, MinLevelCount = 8, LookbackLevels = 4, StaleMinutes = 30, PendingTimeoutMinutes = 60;
        /// <summary>
        /// All factors multiply atr. MinSwingFactor is the least distance between alternating
        /// swings, RangeFactor the margin past a reference that counts as a break, BreakFactor the
        /// retest tolerance, and PressureFactor the band for Presion.
        /// </summary>
        public double MinSwingFactor = 0.8, PressureFactor = 0.3, RangeFactor = 0.1, BreakFactor = 0.2;
        private readonly List<PriceBar> bars = new List<PriceBar>();
        private readonly List<SwingPoint> swings = new List<SwingPoint>();
        private double atr = double.NaN, pendingLevel = double.NaN, changeLevel = double.NaN, breakPrice = double.NaN;
        /// <summary>
        /// trend is 1, -1 or 0. pendingBreak is the direction of a break awaiting confirmation,
        /// opposite to the trend, and pendingLevel is the reference it broke.
        /// </summary>
        private int trend, pendingBreak, pendingBars, holdBars;
        private double pendingExtreme;
        private DateTime pendingLevelTime, pendingStart;
        private bool pulledBack, retested;
        private DateTime changeTime, breakPriceTime, breakStartTime;
        /// <summary>
        /// A counter at -1 is inactive. CloseBar advances it only after it has been set to 0 by a
        /// confirmed change or a false break.
        /// </summary>
        private int breakPhase, barsSinceChange = -1, breakDirection, barsSinceFalseBreak = -1;
        private string note = StringResources.B();
        public int Bars3 { get { return bars.Count; } }
        public MarketStructure LastState = new MarketStructure();

        /// <summary>
        /// Rounds a time up to the next three-minute boundary, where a time already on a boundary
        /// is its own end. The one-tick shift makes 10:03:00 end at 10:03, while 10:03:30 ends at
        /// 10:06.
        /// </summary>
        private static DateTime BarEnd(DateTime time) { DateTime shifted = time.AddTicks(-1), minute = new DateTime(shifted.Year, shifted.Month, shifted.Day, shifted.Hour, shifted.Minute, 0); int offset = (int)minute.TimeOfDay.TotalMinutes % 3; return minute.AddMinutes(3 - offset); }

        /// <summary>
        /// range replaces the stored atr only when positive; otherwise the previous atr stays. A
        /// time that maps to another three-minute period first closes the open bar, then starts a
        /// new one from this input.
        /// </summary>
        public MarketStructure Process(SlopeWindow bar, DateTime time, double range)
        {
            if (!double.IsNaN(range) && range > 0) { atr = range; }
            DateTime end = BarEnd(time);
            if (hasOpenBar && end != barEnd) { CloseBar(openBar); hasOpenBar = false; }
            if (!hasOpenBar) { hasOpenBar = true; barEnd = end; openBar = new PriceBar { LastTime = bar.StartStamp, HighTime = bar.StartStamp, LowTime = bar.StartStamp, Open = bar.Primary, High = bar.Secondary, Low = bar.Tertiary, Close = bar.Quaternary }; }
            else { if (bar.Secondary > openBar.High) { openBar.High = bar.Secondary; openBar.HighTime = bar.StartStamp; } if (bar.Tertiary < openBar.Low) { openBar.Low = bar.Tertiary; openBar.LowTime = bar.StartStamp; } openBar.Close = bar.Quaternary; openBar.LastTime = bar.StartStamp; }
            // A time exactly on the boundary is its own BarEnd, so the bar closes at once and the
            // next input starts a fresh one.
            if (time >= barEnd) { CloseBar(openBar); hasOpenBar = false; }
            // The state is rebuilt on every call, even when no bar closed, so it reflects the
            // latest close inside the open bar.
            LastState = BuildState(bar);
            return LastState;
        }

        private void CloseBar(PriceBar closed)
        {
            bars.Add(closed);
            // Past 400 closed bars, the oldest 100 are dropped in one step.
            if (bars.Count > 400) bars.RemoveRange(0, 100);
            // Without a positive atr, bars are stored but no counters, swings or breaks change.
            if (double.IsNaN(atr) || atr <= 0) return;
            if (barsSinceChange >= 0) barsSinceChange++; if (barsSinceFalseBreak >= 0) barsSinceFalseBreak++;
            int swingCount = swings.Count;
            SwingPoint lastSwing = swings.Count > 0 ? swings[swings.Count - 1] : null;
            double lastSwingPrice = lastSwing != null ? lastSwing.Price : double.NaN;
            // The swing test centres SwingWidth bars back from the newest, so a swing is found
            // only after SwingWidth later bars have closed. It needs at least 2 × SwingWidth + 1
            // bars, which is 5 with the default.
            int count = bars.Count; int center = count - 1 - SwingWidth;
            if (center >= SwingWidth)
            {
                bool isHigh = true, isLow = true;
                for (int i = center - SwingWidth; i <= center + SwingWidth; i++)
                {
                    if (i == center) continue;
                    // Earlier bars may equal the centre's extreme, but later bars must stay
                    // strictly inside it. Among equal highs or lows, only the latest can qualify.
                    if (i < center ? bars[i].High > bars[center].High : bars[i].High >= bars[center].High) isHigh = false;
                    if (i < center ? bars[i].Low < bars[center].Low : bars[i].Low <= bars[center].Low) isLow = false;
                }
                // A bar that is both a swing high and a swing low adds both, in the order they
                // happened inside it, so the alternation follows time.
                if (isHigh && isLow) { if (bars[center].HighTime <= bars[center].LowTime) { AddSwing(true, bars[center].High, bars[center].HighTime); AddSwing(false, bars[center].Low, bars[center].LowTime); } else { AddSwing(false, bars[center].Low, bars[center].LowTime); AddSwing(true, bars[center].High, bars[center].HighTime); } }
                else if (isHigh) AddSwing(true, bars[center].High, bars[center].HighTime);
                else if (isLow) AddSwing(false, bars[center].Low, bars[center].LowTime);
            }
            double margin = RangeFactor * atr;
            if (pendingBreak != 0)
            {
                pendingBars++;
                bool reclaimed = pendingBreak < 0 ? closed.Close > pendingLevel : closed.Close < pendingLevel;
                // A close back past the broken level marks a false break. The trend is left as it
                // was, breakPhase becomes 2 and the false-break counter starts.
                if (reclaimed) { barsSinceFalseBreak = 0; breakPhase = 2; pendingBreak = 0; note = StringResources.Jz(); return; }
                double tolerance = BreakFactor * atr;
                bool touched = pendingBreak < 0 ? closed.High >= pendingLevel - tolerance : closed.Low <= pendingLevel + tolerance;
                if (pendingBars > 0 && touched) retested = true;
                // With atr 10 and BreakFactor 0.2 the tolerance is 2. For a break down from 100, a
                // retest is a high of 98 or more, and holding needs a close below 99.
                bool holding = pendingBreak < 0 ? closed.Close < pendingLevel - 0.5 * tolerance : closed.Close > pendingLevel + 0.5 * tolerance;
                // holdBars counts consecutive holding closes after the retest; a non-holding close
                // resets it to 0.
                if (retested && holding) holdBars++; else if (retested && !holding) holdBars = 0;
                bool withBreak = pendingBreak < 0 ? closed.Close < closed.Open : closed.Close > closed.Open;
                bool confirmedHold = retested && holdBars >= 2 && withBreak;
                // pulledBack is set further down, so the pullback must come from an earlier bar
                // than the one closing past the extreme.
                bool beyondExtreme = pulledBack && (pendingBreak < 0 ? closed.Close < pendingExtreme : closed.Close > pendingExtreme);
                SwingPoint newest = swings.Count > 0 ? swings[swings.Count - 1] : null;
                bool swingChanged = newest != null && (swings.Count != swingCount || !ReferenceEquals(newest, lastSwing) || newest.Price != lastSwingPrice);
                // This is a new or moved swing after the break began, of the opposite kind (a high
                // for a break down). It must sit no more than the tolerance past the level on the
                // old side, with the close beyond it. For a break down from 100 with tolerance 2,
                // a swing high at 101 and a close below 101 count.
                bool failedRetest = swingChanged && newest.Time > pendingStart && newest.IsHigh == pendingBreak < 0 && (pendingBreak > 0 ? newest.Price >= pendingLevel - tolerance : newest.Price <= pendingLevel + tolerance) && (pendingBreak > 0 ? closed.Close > newest.Price : closed.Close < newest.Price);
                if (!withBreak) pulledBack = true;
                if (confirmedHold || beyondExtreme || failedRetest)
                {
                    int direction = pendingBreak; double level = direction < 0 ? double.MinValue : double.MaxValue; DateTime levelTime = closed.LastTime;
                    // The change level is the extreme against the break since it started: the
                    // highest high for a break down, or the lowest low for a break up. It is
                    // scanned backward over bars from pendingStart on.
                    for (int i = bars.Count - 1; i >= 0 && bars[i].LastTime >= pendingStart; i--) if (direction < 0 ? bars[i].High > level : bars[i].Low < level) { level = direction < 0 ? bars[i].High : bars[i].Low; levelTime = direction < 0 ? bars[i].HighTime : bars[i].LowTime; }
                    // When the failed retest fired alone, that swing itself becomes the level.
                    if (failedRetest && !confirmedHold && !beyondExtreme) { level = newest.Price; levelTime = newest.Time; }
                    // The break direction becomes the trend. Phase 1 and barsSinceChange 0 open
                    // the CambioConfirmado window.
                    changeLevel = level; changeTime = levelTime; trend = direction; pendingBreak = 0; barsSinceChange = 0; breakPhase = 1; note = direction < 0 ? StringResources.ja() : StringResources.jA();
                }
                else if (pendingBars > MaxBreakBars) { pendingBreak = 0; trend = 0; note = StringResources.jB(); }
                // While still pending, the extreme follows the farthest price in the break
                // direction, for use by beyondExtreme.
                if (pendingBreak != 0) pendingExtreme = pendingBreak < 0 ? Math.Min(pendingExtreme, closed.Low) : Math.Max(pendingExtreme, closed.High);
                return;
            }
            // With no trend, only trend detection runs; breaks are looked for once a trend exists.
            if (trend == 0) { DetectTrend(); return; }
            double reference; DateTime referenceTime; GetReference(out reference, out referenceTime);
            if (double.IsNaN(reference)) return;
            // Example: in an up trend with reference 100, atr 10 and RangeFactor 0.1, a close
            // below 99 starts a pending break down.
            bool broken = trend > 0 ? closed.Close < reference - margin : closed.Close > reference + margin;
            if (broken) { pendingBreak = -trend; pendingLevel = reference; pendingLevelTime = referenceTime; pendingStart = closed.LastTime; pendingBars = 0; pendingExtreme = trend > 0 ? closed.Low : closed.High; pulledBack = false; retested = false; holdBars = 0; breakPrice = reference; breakPriceTime = referenceTime; breakStartTime = closed.LastTime; breakPhase = 0; breakDirection = pendingBreak; barsSinceChange = -1; barsSinceFalseBreak = -1; note = StringResources.jb(); }
        }

        /// <summary>
        /// Labels come from LabelSwing: du is a high above the previous high, dv a high not above
        /// it, dW a low above the previous low, dV a low not above it. du with dW sets an up trend,
        /// dv with dV sets a down trend, and any other mix leaves trend at 0.
        /// </summary>
        private void DetectTrend()
        {
            SwingPoint high = LastSwing(true), low = LastSwing(false);
            if (high == null || low == null) return;
            if (high.Label == StringResources.du() && low.Label == StringResources.dW()) trend = 1;
            else if (high.Label == StringResources.dv() && low.Label == StringResources.dV()) trend = -1;
        }

        private SwingPoint LastSwing(bool isHigh) { for (int i = swings.Count - 1; i >= 0; i--) if (swings[i].IsHigh == isHigh) return swings[i]; return null; }

        /// <summary>
        /// Finds the level whose break would end the trend: a low in an up trend, a high in a down
        /// trend. A change level from a confirmed break is used until an opposite swing forms after
        /// it.
        /// </summary>
        private void GetReference(out double level, out DateTime levelTime)
        {
            level = double.NaN; levelTime = DateTime.MinValue;
            bool up = trend > 0;
            if (!double.IsNaN(changeLevel))
            {
                SwingPoint opposite = LastSwing(!up);
                if (opposite == null || opposite.Time <= changeTime) { level = changeLevel; levelTime = changeTime; return; }
            }
            SwingPoint last = LastSwing(!up);
            if (last == null) return;
            SwingPoint extreme = LastSwing(up);
            // When the latest opposite swing follows the latest trend swing, that pullback counts
            // only once price has since gone past the trend swing. Up example: low 95, then high
            // 105, then low 100. With a high of 106 after the 100 low the reference is 100,
            // otherwise it is 95.
            if (extreme != null && extreme.Time < last.Time)
            {
                double since = ExtremeSince(last.Time, up);
                if (up ? since > extreme.Price : since < extreme.Price) { level = last.Price; levelTime = last.Time; return; }
                for (int i = swings.Count - 1; i >= 0; i--) if (swings[i].IsHigh == !up && swings[i].Time < extreme.Time) { level = swings[i].Price; levelTime = swings[i].Time; return; }
            }
            level = last.Price; levelTime = last.Time;
        }

        /// <summary>
        /// Covers closed bars later than since, plus the open bar. With none, it returns MinValue
        /// or MaxValue, which fail the comparison in GetReference.
        /// </summary>
        private double ExtremeSince(DateTime since, bool highest)
        {
            double extreme = highest ? double.MinValue : double.MaxValue;
            foreach (PriceBar item in bars) if (item.LastTime > since) extreme = highest ? Math.Max(extreme, item.High) : Math.Min(extreme, item.Low);
            if (hasOpenBar && openBar.LastTime > since) extreme = highest ? Math.Max(extreme, openBar.High) : Math.Min(extreme, openBar.Low);
            return extreme;
        }

        /// <summary>
        /// Keeps highs and lows alternating. A swing of the same kind as the last replaces its
        /// price and time only when more extreme, and is relabelled. An opposite swing closer than
        /// MinSwingFactor × atr to the last one is dropped.
        /// </summary>
        private void AddSwing(bool isHigh, double price, DateTime time)
        {
            SwingPoint last = swings.Count > 0 ? swings[swings.Count - 1] : null;
            if (last != null && last.IsHigh == isHigh) { if (isHigh ? price > last.Price : price < last.Price) { last.Price = price; last.Time = time; LabelSwing(swings.Count - 1); } return; }
            if (last != null && Math.Abs(price - last.Price) < MinSwingFactor * atr) return;
            // Past 60 swings, the oldest 20 are removed.
            swings.Add(new SwingPoint { IsHigh = isHigh, Price = price, Time = time }); if (swings.Count > 60) swings.RemoveRange(0, 20);
            LabelSwing(swings.Count - 1);
            // A swing against the trend, formed after the change, takes over as reference, so
            // changeLevel is cleared.
            if (!double.IsNaN(changeLevel) && isHigh == trend < 0 && time > changeTime) changeLevel = double.NaN;
        }

        private void LabelSwing(int index)
        {
            // A swing is compared with the nearest earlier swing of its kind; the first of its
            // kind gets B().
            SwingPoint current = swings[index], previous = null;
            for (int i = index - 1; i >= 0; i--) if (swings[i].IsHigh == current.IsHigh) { previous = swings[i]; break; }
            current.Label = previous == null ? StringResources.B() : current.IsHigh ? (current.Price > previous.Price ? StringResources.du() : StringResources.dv()) : (current.Price > previous.Price ? StringResources.dW() : StringResources.dV());
        }

        private MarketStructure BuildState(SlopeWindow bar)
        {
            MarketStructure state = new MarketStructure { Direction = trend, BreakDirection = pendingBreak };
            state.PendingNote = note;
            // The note is handed out once and then cleared, so only the snapshot right after the
            // event carries it.
            note = StringResources.B();
            double reference; DateTime referenceTime; GetReference(out reference, out referenceTime);
            state.ReferencePrice = reference; state.ReferenceTime = referenceTime;
            int first = Math.Max(0, swings.Count - LookbackLevels);
            // Only the last LookbackLevels swings with labels of nonzero length are added, as
            // clones, so callers cannot alter tracker state.
            for (int i = first; i < swings.Count; i++) if (swings[i].Label.Length > 0) state.Points.Add(swings[i].Clone());
            SwingPoint last = swings.Count > 0 ? swings[swings.Count - 1] : null;
            if (last != null && !double.IsNaN(atr))
            {
                // A provisional swing of the opposite kind is the extreme since the last confirmed
                // swing, over later closed bars and the open bar. It is shown when at least
                // MinSwingFactor × atr away, labelled against the previous swing of its kind.
                bool high = !last.IsHigh; double extreme = high ? double.MinValue : double.MaxValue; DateTime extremeTime = last.Time;
                foreach (PriceBar item in bars) if (item.LastTime > last.Time) if (high ? item.High > extreme : item.Low < extreme) { extreme = high ? item.High : item.Low; extremeTime = high ? item.HighTime : item.LowTime; }
                if (hasOpenBar) if (high ? openBar.High > extreme : openBar.Low < extreme) { extreme = high ? openBar.High : openBar.Low; extremeTime = high ? openBar.HighTime : openBar.LowTime; }
                if (extreme != double.MinValue && extreme != double.MaxValue && Math.Abs(extreme - last.Price) >= MinSwingFactor * atr)
                {
                    SwingPoint previous = LastSwing(high);
                    string label = previous == null ? StringResources.B() : high ? (extreme > previous.Price ? StringResources.du() : StringResources.dv()) : (extreme > previous.Price ? StringResources.dW() : StringResources.dV());
                    if (label.Length > 0) state.Points.Add(new SwingPoint { IsHigh = high, Price = extreme, Time = extremeTime, Label = label, IsProvisional = true });
                }
            }
            if (!double.IsNaN(breakPrice))
            {
                // A break stays visible until PendingTimeoutMinutes have passed since it began, or
                // until a false break is older than FalseBreakWindow bars. Once expired,
                // breakPrice stays NaN until the next break. IsRecent is set in phase 1 or once
                // more than StaleMinutes have passed.
                double minutes = (bar.StartStamp - breakStartTime).TotalMinutes; bool expired = minutes > PendingTimeoutMinutes || (breakPhase == 2 && barsSinceFalseBreak > FalseBreakWindow);
                if (expired) breakPrice = double.NaN;
                else { state.BreakPrice = breakPrice; state.BreakTime = breakPriceTime; state.ConfirmTime = breakStartTime; state.BreakPhase = breakPhase; state.PreviousDirection = breakDirection; state.IsRecent = breakPhase == 1 || minutes > StaleMinutes; }
            }
            double range = double.IsNaN(atr) ? 0 : atr, margin = RangeFactor * range;
            // States are checked in priority order: a recent false break, then a recent confirmed
            // change with no pending break, then a pending break, then this bar's close against
            // the reference.
            if (barsSinceFalseBreak >= 0 && barsSinceFalseBreak <= FalseBreakWindow) state.State = MpStructState.RupturaFalsa;
            else if (barsSinceChange >= 0 && barsSinceChange <= ChangeWindow && pendingBreak == 0) state.State = MpStructState.CambioConfirmado;
            else if (pendingBreak != 0) state.State = MpStructState.PrimeraRuptura;
            else if (trend != 0 && !double.IsNaN(reference) && range > 0)
            {
                // Up example with reference 100 and atr 10: a close below 99 is
                // RupturaEnFormacion, a close up to 103 is Presion, and higher closes are
                // Tendencia or PierdeFuerza.
                if (trend > 0 ? bar.Quaternary < reference - margin : bar.Quaternary > reference + margin) { state.State = MpStructState.RupturaEnFormacion; state.BreakDirection = -trend; }
                else if (trend > 0 ? bar.Quaternary <= reference + PressureFactor * range : bar.Quaternary >= reference - PressureFactor * range) state.State = MpStructState.Presion;
                else state.State = IsLosingStrength() ? MpStructState.PierdeFuerza : MpStructState.Tendencia;
            }
            else state.State = MpStructState.SinEstructura;
            Describe(state);
            return state;
        }

        /// <summary>
        /// In an up trend, returns true if the last high is labelled as not above its predecessor,
        /// or if at least MinLevelCount closed bars have followed it without exceeding it. A down
        /// trend mirrors this with lows.
        /// </summary>
        private bool IsLosingStrength()
        {
            SwingPoint last = LastSwing(trend > 0);
            if (last == null) return false;
            if (last.Label == (trend > 0 ? StringResources.dv() : StringResources.dW())) return true;
            int count = 0; double extreme = trend > 0 ? double.MinValue : double.MaxValue;
            foreach (PriceBar item in bars) if (item.LastTime > last.Time) { count++; extreme = trend > 0 ? Math.Max(extreme, item.High) : Math.Min(extreme, item.Low); }
            return count >= MinLevelCount && (trend > 0 ? extreme <= last.Price : extreme >= last.Price);
        }

        /// <summary>
        /// Fills Summary and Detail from resource text by state and, for most states, by direction.
        /// SinEstructura and any unlisted state fall to the default texts.
        /// </summary>
        private static void Describe(MarketStructure state)
        {
            bool up = state.Direction > 0;
            switch (state.State)
            {
                case MpStructState.Tendencia:
                    state.Summary = up ? StringResources.jc() : StringResources.jC();
                    state.Detail = up ? StringResources.jd() : StringResources.jD();
                    break;
                case MpStructState.PierdeFuerza:
                    state.Summary = up ? StringResources.eY() : StringResources.ex();
                    state.Detail = up ? StringResources.je() : StringResources.jE();
                    break;
                case MpStructState.Presion:
                    state.Summary = StringResources.jF();
                    state.Detail = up ? StringResources.jG() : StringResources.jf();
                    break;
                case MpStructState.RupturaEnFormacion:
                    state.Summary = StringResources.jg();
                    state.Detail = (up ? StringResources.jh() : StringResources.jH()) + StringResources.jI();
                    break;
                case MpStructState.PrimeraRuptura:
                    state.Summary = StringResources.jb();
                    state.Detail = StringResources.ji() + (state.BreakDirection < 0 ? StringResources.CH() : StringResources.Ch()) + StringResources.jJ();
                    break;
                case MpStructState.CambioConfirmado:
                    state.Summary = up ? StringResources.jA() : StringResources.ja();
                    state.Detail = up ? StringResources.jK() : StringResources.jj();
                    break;
                case MpStructState.RupturaFalsa:
                    state.Summary = StringResources.Jz();
                    state.Detail = StringResources.jk();
                    break;
                default:
                    state.Summary = StringResources.jL();
                    state.Detail = StringResources.jl();
                    break;
            }
        }
    }
}

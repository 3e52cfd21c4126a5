/*
 * Turns bar and zone data from several analyzers into entry signals through a state machine kept
 * for each zone. Each ScanForSignals call first lets RegisterZone turn new analyzer signals into
 * candidate zones keyed by direction. It then advances every tracked zone one step against the
 * newest fast bar, through a first touch, a break or repeated touches, a move away, a fresh
 * confirming impulse, and a retest that emits a TradeSignal. Zones, fingerprints, signal-id
 * markers and the log persist between calls, so each call counts as one step for ages and wait
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources;

namespace App.Guard
{
    public sealed class SignalDetector
    {
        /// <summary>
        /// ZoneId holds the direction and StartBar the source analyzer's Period. Stage runs from 0
        /// (awaiting a touch) through 1 (touched), 2 (broke or touched three times) and 3 (moved
        /// away, awaiting a newer signal) to 4 (confirmed, awaiting a retest). ConfirmBarStamp
        /// holds a signal id, and the stop is placed beyond Reference.
        /// </summary>
        private sealed class TrackedZone { public int ZoneId, StartBar, BounceCount, Stage, Age, WaitBars, RetraceCount, DisplacedBars; public double ZoneLow, ZoneHigh, Reference, Anchor, Extreme, Displacement, Depth; public Zone2 Confirmation; public bool Recovered, Consumed; public DateTime Created; public long ConfirmBarStamp; public string Reason = StringResources.B(), Fingerprint = StringResources.B(); }
        public int Active { get { return zones.Count; } }
        /// <summary>
        /// Matches ZoneId, which is a direction value, and reports the most advanced zone; a stage
        /// outside the five labels falls back to a separate resource string.
        /// </summary>
        public string DescribeZone(int zoneId)
        {
            TrackedZone zone = System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(zones, delegate (TrackedZone z) { return z.ZoneId == zoneId; }), delegate (TrackedZone z) { return z.Stage; }).FirstOrDefault();
            if (zone == null) return StringResources.StringAt6377();
            string[] stages = new string[] { StringResources.StringAt6378(), StringResources.StringAt6379(), StringResources.apw(), StringResources.StringAt6191(), StringResources.StringAt6380() };
            return zone.Reason + StringResources.Bs() + zone.StartBar + StringResources.BJs() + (zone.Stage >= 0 && zone.Stage < stages.Length ? stages[zone.Stage] : StringResources.Ce()) + (zone.Recovered ? StringResources.BJT() : StringResources.B());
        }
        /// <summary>
        /// The stop sits ToleranceFactor × TickSize beyond Reference, which is 2 × 0.25 = 0.5 price
        /// units with the defaults.
        /// </summary>
        public double TickSize = 0.25, ToleranceFactor = 2.0;
        /// <summary>
        /// Look-back for RegisterZone's event gate, truncated to whole minutes by the int cast.
        /// </summary>
        public double WindowMinutes = 60;
        public int MaxWaitBars = 20;
        /// <summary>
        /// Age grows by one per scan; past this count the zone is removed whatever its stage.
        /// </summary>
        public int MaxZoneAge = 240;
        public int MaxDisplacedBars = 60;
        public bool AllowRetry = true;
        /// <summary>
        /// Holds at most one zone per direction value. Registration returns when a same-direction
        /// zone has reached stage 2, and otherwise removes every same-direction zone before adding
        /// the new one.
        /// </summary>
        private readonly List<TrackedZone> zones = new List<TrackedZone>();
        /// <summary>
        /// Prevents re-tracking the same period, direction and bounds. The set is emptied wholesale
        /// above 2000 entries, after which old fingerprints are accepted again.
        /// </summary>
        private readonly HashSet<string> fingerprints = new HashSet<string>();
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Last signal id handled from each analyzer given to RegisterZone, so each signal is
        /// examined once; -1 means none yet.
        /// </summary>
        private long lastFastSignalId = -1, lastSlowSignalId = -1;
        private int signalCounter;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private void AddLog(string message)
        {
            // Rolling log: adding a 51st entry drops the oldest, leaving at most 50.
            Log.Add(message);
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        /// <summary>
        /// Builds a stage-0 zone from the analyzer's newest signal. Its bounds come from a zone
        /// object and/or the nearest counter-direction candle before the impulse bar. Duplicates, a
        /// more advanced zone and an overlapping zone from a larger Period each block it.
        /// </summary>
        private void RegisterZone(OpeningRangeAnalyzer analyzer, SwingAnalyzer bars, ref long lastSignalId)
        {
            Signal signal = bars.LastSignal;
            int count = bars.Bars.Count;
            if (signal == null || signal.Id == lastSignalId || count < 4) return;
            // The id is recorded before every later check, so a signal rejected below is not
            // reconsidered.
            lastSignalId = signal.Id;
            int direction = signal.Direction;
            Bar pivot = null;
            int pivotIndex = -1;
            // Searches the newest four bars, newest first, for an impulse bar in the signal's
            // direction.
            for (int k = count - 1; k >= Math.Max(0, count - 4); k--)
            {
                if (bars.IsImpulse(bars.Bars[k], direction)) { pivot = bars.Bars[k]; pivotIndex = k; break; }
            }
            if (pivot == null) return;
            DateTime time = analyzer.currentSnapshot.Time;
            // Requires at least one event of two direction-specific kinds within WindowMinutes
            // before the snapshot time, otherwise logs and stops.
            bool active = analyzer.CountEvents(time, (int)WindowMinutes, direction > 0 ? StringResources.StringAt6236() : StringResources.StringAt6234())
                        + analyzer.CountEvents(time, (int)WindowMinutes, direction > 0 ? StringResources.StringAt6237() : StringResources.StringAt6235()) > 0;
            if (!active)
            {
                AddLog(time.ToString(StringResources.IF(), Invariant) + StringResources.BJt() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + bars.Period + StringResources.BJU());
                return;
            }
            double lowerBound = double.NaN, upperBound = double.NaN;
            string reason = StringResources.B();
            // Takes the latest same-direction zone object whose status differs from the one stage
            // 4 treats as ended, and which formed no earlier than the bar before the pivot.
            Zone2 zone = bars.Zones.LastOrDefault(delegate (Zone2 z) { return z.Direction == direction && z.Status != StringResources.StringAt6077() && z.Time >= bars.Bars[Math.Max(0, pivotIndex - 1)].Time; });
            if (zone != null) { lowerBound = zone.Bottom; upperBound = zone.Top; reason = StringResources.aoK(); }
            // Only the nearest counter-direction candle among the three before the pivot is used,
            // since both branches break.
            for (int k = pivotIndex - 1; k >= Math.Max(0, pivotIndex - 3); k--)
            {
                Bar candle = bars.Bars[k];
                if ((candle.Close - candle.Open) * direction < 0)
                {
                    // An untouched reason means no zone object was found, so the candle alone sets
                    // the bounds; otherwise the bounds widen, e.g. zone 100–102 plus candle
                    // 99.5–101 gives 99.5–102.
                    if (reason == StringResources.B())
                    {
                        lowerBound = candle.Low; upperBound = candle.High; reason = StringResources.aLF();
                        break;
                    }
                    lowerBound = Math.Min(lowerBound, candle.Low);
                    upperBound = Math.Max(upperBound, candle.High);
                    reason = StringResources.BJu();
                    break;
                }
            }
            if (reason == StringResources.B()) return;
            string fingerprint = bars.Period + StringResources.p() + direction + StringResources.p() + lowerBound.ToString(StringResources.Bq(), Invariant) + StringResources.p() + upperBound.ToString(StringResources.Bq(), Invariant);
            // Stored before the checks below, so a zone they reject is not retried with the same
            // bounds.
            if (!fingerprints.Add(fingerprint)) return;
            if (fingerprints.Count > 2000) fingerprints.Clear();
            if (zones.Exists(delegate (TrackedZone z) { return z.ZoneId == direction && !(z.Stage < 2); })) return;
            // Overlap test: existing 100–102 and new 101–103 overlap since 100 ≤ 103 and 102 ≥
            // 101. The new zone is dropped only when the existing one came from a larger Period.
            TrackedZone overlapping = zones.Find(delegate (TrackedZone z) { return z.ZoneId == direction && z.ZoneLow <= upperBound && z.ZoneHigh >= lowerBound; });
            if (overlapping != null && overlapping.StartBar > bars.Period) return;
            // NaN falls back to 1.0. Displacement is the pivot body over this range, so open 100,
            // close 103 and range 2 give 1.5.
            double averageRange = double.IsNaN(bars.AverageRange) ? 1.0 : bars.AverageRange;
            zones.RemoveAll(delegate (TrackedZone z) { return z.ZoneId == direction && !(z.Stage > 1); });
            zones.Add(new TrackedZone { ZoneId = direction, StartBar = bars.Period, ZoneLow = lowerBound, ZoneHigh = upperBound, Reason = reason, Fingerprint = fingerprint, Displacement = (pivot.Close - pivot.Open) * direction / averageRange, Created = time });
            AddLog(time.ToString(StringResources.IF(), Invariant) + StringResources.BJt() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.BJV() + reason + StringResources.Bs() + bars.Period + StringResources.BJv()
                   + lowerBound.ToString(StringResources.Bq(), Invariant) + StringResources.dr() + upperBound.ToString(StringResources.Bq(), Invariant) + StringResources.BJW());
        }

        /// <summary>
        /// Advances every tracked zone one step against the newest fast-analyzer bar and returns
        /// this call's signals, possibly none.
        /// </summary>
        public List<TradeSignal> ScanForSignals(OpeningRangeAnalyzer analyzer)
        {
            List<TradeSignal> signals = new List<TradeSignal>(); Snapshot snapshot = analyzer.currentSnapshot; SwingAnalyzer bars = analyzer.Context.fastAverage;
            // Stage 1 reads the ten bars before the newest, hence 12 bars; MidValue is the unit
            // dividing depths and ratios, so NaN stops the scan.
            if (bars.Bars.Count < 12 || double.IsNaN(snapshot.MidValue)) return signals;
            // Registration runs first, so a zone added now can already reach stage 1 in this call.
            RegisterZone(analyzer, analyzer.Context.slowAverage, ref lastSlowSignalId); RegisterZone(analyzer, analyzer.Context.midAverage, ref lastFastSignalId);
            Bar last = bars.Bars[bars.Bars.Count - 1]; double unit = snapshot.MidValue, tolerance = ToleranceFactor * TickSize;
            DateTime barTime = last.Time;
            // Iterates a copy because zones are removed mid-loop; Contains skips zones removed
            // earlier in this pass, for example by a signal's RemoveAll.
            foreach (TrackedZone zone in zones.ToList())
            {
                if (!zones.Contains(zone)) continue;
                zone.Age++;
                int direction = zone.ZoneId;
                if (zone.Age > MaxZoneAge)
                {
                    zones.Remove(zone);
                    AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BJw() + zone.Reason + StringResources.Bs() + zone.StartBar + StringResources.BJX());
                    continue;
                }
                // StartBar 15 uses the slow analyzer's range, others the mid one; NaN falls back
                // to 3 × unit.
                double range = zone.StartBar == 15 ? analyzer.Context.slowAverage.AverageRange : analyzer.Context.midAverage.AverageRange;
                if (double.IsNaN(range)) range = 3.0 * unit;
                // A close beyond the far edge by over a tenth of the range invalidates the zone: a
                // long zone with low 100 and range 4 goes on a close below 99.6.
                if (direction > 0 ? last.Close < zone.ZoneLow - 0.1 * range : last.Close > zone.ZoneHigh + 0.1 * range)
                {
                    zones.Remove(zone);
                    AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BJw() + zone.Reason + StringResources.BJx());
                    continue;
                }
                bool inside = last.Low <= zone.ZoneHigh && last.High >= zone.ZoneLow;
                // Stage 0 only waits for the first bar whose span intersects the zone.
                if (zone.Stage == 0)
                {
                    if (inside) { zone.Stage = 1; zone.BounceCount++; zone.Extreme = last.Low; zone.Anchor = last.High; }
                    continue;
                }
                if (zone.Stage == 1)
                {
                    if (inside) zone.BounceCount++;
                    // Lowest low for longs, highest high for shorts, over the ten bars before the
                    // newest.
                    double extreme = direction > 0 ? double.MaxValue : double.MinValue;
                    int count = bars.Bars.Count;
                    for (int k = count - 11; k < count - 1; k++)
                    {
                        Bar prior = bars.Bars[k];
                        extreme = direction > 0 ? Math.Min(extreme, prior.Low) : Math.Max(extreme, prior.High);
                    }
                    bool broke = direction > 0 ? last.Low < extreme : last.High > extreme;
                    // A break while the bar still reaches the zone moves to stage 2, with Anchor
                    // set to the broken level. Depth is the overshoot in units, so extreme 100,
                    // low 99 and unit 2 give 0.5.
                    if (broke && (inside || (direction > 0 ? last.Low <= zone.ZoneHigh : last.High >= zone.ZoneLow)))
                    {
                        zone.Stage = 2; zone.Reference = direction > 0 ? last.Low : last.High; zone.Depth = Math.Abs(zone.Reference - extreme) / unit; zone.Anchor = extreme;
                    }
                    else if (zone.BounceCount >= 3 && inside)
                    {
                        // Without a break, a third touch also reaches stage 2, with zero depth.
                        zone.Stage = 2; zone.Reference = direction > 0 ? Math.Min(last.Low, zone.Extreme) : Math.Max(Math.Max(last.High, zone.Anchor), zone.Extreme); zone.Depth = 0; zone.Anchor = direction > 0 ? zone.Extreme : zone.Anchor;
                    }
                    zone.Extreme = direction > 0 ? Math.Min(zone.Extreme, last.Low) : Math.Max(zone.Extreme, last.High);
                    // A zone that just reached stage 2 falls through to the stage 2 check on this
                    // same bar.
                    if (zone.Stage < 2) continue;
                }
                if (zone.Stage == 2)
                {
                    zone.Reference = direction > 0 ? Math.Min(zone.Reference, last.Low) : Math.Max(zone.Reference, last.High);
                    // Advances on a close beyond Anchor in the trade direction, or more than half
                    // a unit from Reference; a long with Reference 100 and unit 2 needs a close
                    // above 101.
                    if (!((last.Close - zone.Anchor) * direction > 0) && !(direction > 0 ? last.Close > zone.Reference + 0.5 * unit : last.Close < zone.Reference - 0.5 * unit)) continue;
                    zone.Stage = 3;
                    // Stamps the current signal id so stage 3 waits for a newer one; 0 when there
                    // is none.
                    zone.ConfirmBarStamp = bars.LastSignal != null ? bars.LastSignal.Id : 0L;
                }
                else if (zone.Stage == 3)
                {
                    // Stage 3 needs, on one bar, a newer same-direction signal, a same-direction
                    // zone object timed at this bar, and an impulse among the last three bars.
                    double priorReference = zone.Reference;
                    zone.Reference = direction > 0 ? Math.Min(zone.Reference, last.Low) : Math.Max(zone.Reference, last.High);
                    Signal signal = bars.LastSignal;
                    bool fresh = signal != null && signal.Id != zone.ConfirmBarStamp && signal.Direction == direction;
                    Zone2 confirmation = bars.Zones.LastOrDefault(delegate (Zone2 z) { return z.Direction == direction && z.Time == barTime; });
                    bool impulse = false;
                    int count = bars.Bars.Count;
                    for (int k = Math.Max(0, count - 3); k < count; k++)
                    {
                        if (bars.IsImpulse(bars.Bars[k], direction)) impulse = true;
                    }
                    if (fresh && impulse && confirmation != null)
                    {
                        zone.Stage = 4; zone.Confirmation = confirmation; zone.WaitBars = 0; zone.RetraceCount = 0;
                        AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BJY() + confirmation.Bottom.ToString(StringResources.Bq(), Invariant) + StringResources.dr() + confirmation.Top.ToString(StringResources.Bq(), Invariant) + StringResources.BJy() + signal.Label + StringResources.BJZ());
                    }
                    else if (direction > 0 ? last.Low < priorReference - 0.25 * unit : last.High > priorReference + 0.25 * unit)
                    {
                        // A move more than a quarter unit beyond the previous Reference sends the
                        // zone back to stage 1 as another bounce.
                        zone.Stage = 1; zone.BounceCount++;
                    }
                }
                else if (zone.Stage == 4)
                {
                    zone.WaitBars++;
                    // Timeout or the confirmation reaching the ended status stops the wait. A zone
                    // gets one retry, since Recovered is never cleared, and is removed otherwise.
                    if (zone.WaitBars > MaxWaitBars || zone.Confirmation.Status == StringResources.StringAt6077())
                    {
                        AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BJz());
                        if (AllowRetry && !zone.Recovered && !zone.Consumed)
                        {
                            zone.Recovered = true; zone.Stage = 3; zone.DisplacedBars = 0;
                            zone.ConfirmBarStamp = bars.LastSignal != null ? bars.LastSignal.Id : 0L;
                            // The retry restarts stage 3 from the ten-bar extreme with a fresh
                            // signal stamp.
                            zone.Reference = FindExtreme(bars, direction);
                        }
                        else zones.Remove(zone);
                        continue;
                    }
                    if (zone.Recovered)
                    {
                        zone.DisplacedBars++;
                        if (zone.DisplacedBars > MaxDisplacedBars) { zones.Remove(zone); continue; }
                    }
                    // Retest for a long: the bar dips to the confirmation top or below yet closes
                    // at or above its bottom; shorts mirror this.
                    bool touched = direction > 0 ? last.Low <= zone.Confirmation.Top && last.Close >= zone.Confirmation.Bottom : last.High >= zone.Confirmation.Bottom && last.Close <= zone.Confirmation.Top;
                    if (!touched) continue;
                    zone.RetraceCount++;
                    // A retest reaching Reference removes the zone.
                    bool held = direction > 0 ? last.Low > zone.Reference : last.High < zone.Reference;
                    if (!held)
                    {
                        zones.Remove(zone);
                        AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BjA());
                        continue;
                    }
                    // Only the first two retests can trigger a signal.
                    if (zone.RetraceCount > 2) { zones.Remove(zone); continue; }
                    // A long with Reference 100 gets a stop at 99.5; an entry not beyond the stop
                    // removes the zone.
                    double stop = zone.Reference - direction * tolerance, price = last.Close;
                    if ((price - stop) * direction <= 0) { zones.Remove(zone); continue; }
                    Snapshot levels = analyzer.Finish(); ZoneCollection target = direction > 0 ? levels.Primary : levels.Secondary;
                    // Level rounds the stop to the nearest tick with banker's rounding, so 99.625
                    // / 0.25 = 398.5 → 398 → 99.5. Target is kept only when it lies beyond the
                    // entry in the trade direction.
                    TradeSignal result = new TradeSignal { Time = barTime, Direction = direction, Price = price, Level = Math.Round(stop / TickSize) * TickSize, Target = target != null && (target.referencePrice - price) * direction > 0 ? target.referencePrice : double.NaN, Note = target != null ? target.Text : StringResources.B(), ZoneLow = zone.ZoneLow, ZoneHigh = zone.ZoneHigh, KindId = zone.StartBar, Kind = zone.Reason, Bounces = zone.BounceCount, Depth = zone.Depth, Distance = zone.Displacement, Ratio = (zone.Confirmation.Top - zone.Confirmation.Bottom) / unit, Touches = zone.RetraceCount, IsRetry = zone.Recovered };
                    // The pre-incremented counter keeps keys distinct even for signals on the same
                    // bar and direction.
                    result.Key = StringResources.Bja() + barTime.ToString(StringResources.nC(), Invariant) + StringResources.Ba() + (direction > 0 ? StringResources.nc() : StringResources.NV()) + StringResources.Ba() + (++signalCounter).ToString(Invariant);
                    result.Summary = zone.Reason + StringResources.Bs() + zone.StartBar + StringResources.BjB() + zone.RetraceCount + (zone.Recovered ? StringResources.Bjb() : StringResources.B());
                    signals.Add(result);
                    // Every zone of that direction is dropped, so the next one must be registered
                    // afresh.
                    zone.Consumed = true; zones.RemoveAll(delegate (TrackedZone z) { return z.ZoneId == direction; });
                    AddLog(barTime.ToString(StringResources.IF(), Invariant) + StringResources.BjC() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + price.ToString(StringResources.Bq(), Invariant)
                           + StringResources.aWm() + result.Level.ToString(StringResources.Bq(), Invariant) + StringResources.aM() + result.Summary + StringResources.aN());
                }
            }
            return signals;
        }
        /// <summary>
        /// Unlike stage 1, this includes the newest bar; with no bars it returns the MaxValue or
        /// MinValue seed.
        /// </summary>
        private static double FindExtreme(SwingAnalyzer bars, int direction)
        {
            double extreme = direction > 0 ? double.MaxValue : double.MinValue;
            for (int k = System.Math.Max(0, bars.Bars.Count - 10); k < bars.Bars.Count; k++) extreme = direction > 0 ? System.Math.Min(extreme, bars.Bars[k].Low) : System.Math.Max(extreme, bars.Bars[k].High);
            return extreme;
        }
    }
}

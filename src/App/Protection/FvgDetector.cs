/*
 * Tracks three-bar price gaps and the zones built from them on 1, 5 and 15 minute bars, fed one
 * closed 1m bar at a time. ProcessBar first advances every known gap and zone with the new bar. It
 * then detects new gaps on the 1m bar and on each higher-timeframe bar the aggregators yield,
 * scores everything against the supplied context and prunes old or excess entries. Per-timeframe
 * ATR, structure trackers and three-bar windows live in dictionaries keyed by minutes, and Gaps
 * and Zones keep creation order. The query methods read the distances, grades and flags left by
 * the last ProcessBar call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using VelneFenLib;

namespace App.Protection
{
    /// <summary>
    /// Catálogo de FVGs y zonas multi-temporalidad (1m / 5m / 15m): detección, seguimiento de estado,
    /// contexto, scoring y poda.
    /// </summary>
    public sealed class FvgDetector
    {
        /// <summary>
        /// Left at 0 by default, so the minimum gap width is MinGapMultiplier x BaseGapUnit (4 x
        /// 0.25 = 1.0) unless this is set to an ATR fraction that exceeds it.
        /// </summary>
        public double MinZoneAtrFactor;
        /// <summary>
        /// Price unit that scales the minimum width, the invalidation buffer and the context
        /// tolerances. It also sets the fallback ATR of 4 x 0.25 = 1.0 used while an ATR is NaN.
        /// </summary>
        public double BaseGapUnit = 0.25;

        public double MinGapMultiplier = 4, MaxGapMultiplier = 4; // anchura mínima en múltiplos de BaseGapUnit y máxima en múltiplos de ATR

        public double MinBodyRatio = 0.6, MinGapAtrRatio = 1.0; // cuerpo >= 60% del rango, vela >= 1 x ATR
        public double InvalidationBuffer = 2.0;           // cierre más allá del borde: 2 x BaseGapUnit
        public double MitigationThreshold = 0.5, MaxZoneAtrWidth = 1.5;    // mitigado 50% del gap, anchura máxima de zona 1.5 x ATR
        public bool RequireDisplacement = true;            // exige vela de desplazamiento en el gap

        // Seguimiento y scoring de zonas.
        public int MaxTouchBars = 30;                                     // barras de seguimiento tras el primer toque
        /// <summary>
        /// Applied separately to gaps and to zones in Prune, which keeps the newest live entries of
        /// each timeframe.
        /// </summary>
        public int MaxActiveGapsPerPeriod = 16;                           // máximo de gaps / zonas vivos por temporalidad
        /// <summary>
        /// GetGrade maps Priority scores: 70 or more is A, 50 to 69 is B, 30 to 49 is C, and below
        /// 30 gets no grade.
        /// </summary>
        public int StrongScoreThreshold = 70, MediumScoreThreshold = 50, WeakScoreThreshold = 30; // umbrales A / B / C

        // Temporalidades: 1m / 5m / 15m.
        public readonly int[] Timeframes = {1, 5, 15};
        public readonly List<FairValueGap> Gaps = new List<FairValueGap>();  // huecos
        public readonly List<OrderBlock> Zones = new List<OrderBlock>();     // zonas

        /// <summary>
        /// The constructor fills all six dictionaries for each entry of Timeframes, so indexing
        /// them with 1, 5 or 15 cannot miss.
        /// </summary>
        private readonly Dictionary<int, BarAggregator> aggregators = new Dictionary<int, BarAggregator>();            // agregación por temporalidad
        private readonly Dictionary<int, AverageTrueRange> ranges = new Dictionary<int, AverageTrueRange>();            // ATR por temporalidad
        private readonly Dictionary<int, StructureTracker> trackers = new Dictionary<int, StructureTracker>();          // BOS/CHoCH
        private readonly Dictionary<int, List<DaySnapshot>> recentBars = new Dictionary<int, List<DaySnapshot>>();    // 3 últimas barras cerradas
        /// <summary>
        /// Shifted on each bar of that timeframe so a new zone can match its direction against
        /// either of the last two structure events.
        /// </summary>
        private readonly Dictionary<int, int[]> structureDirections = new Dictionary<int, int[]>();                   // direcciones de estructura (anterior + actual)
        private readonly Dictionary<int, string[]> structureLabels = new Dictionary<int, string[]>();                 // etiquetas de estructura (anterior + actual)

        /// <summary>
        /// Each new gap and zone gets a sequence number starting at 1; a zone stores its gap's
        /// number in TouchCount.
        /// </summary>
        private int gapSequence;
        private int zoneSequence;
        /// <summary>
        /// Counts accepted bars only; null, repeated and older bars are not counted.
        /// </summary>
        public int updateCount;

        public DateTime LastProcessedTime = DateTime.MinValue;
        public double LastClosePrice = double.NaN;
        /// <summary>
        /// Cleared at the start of each accepted bar, so it is empty after a bar that created
        /// nothing.
        /// </summary>
        public readonly List<FairValueGap> GapsUpdatedThisBar = new List<FairValueGap>(); // gaps creados en la última barra

        public FvgDetector()
        {
            foreach (int timeframe in Timeframes)
                InitTimeframe(timeframe);
        }

        private void InitTimeframe(int timeframe)
        {
            aggregators[timeframe] = new BarAggregator(timeframe);
            ranges[timeframe] = new AverageTrueRange();
            trackers[timeframe] = new StructureTracker();
            recentBars[timeframe] = new List<DaySnapshot>();
            structureDirections[timeframe] = new int[2];
            structureLabels[timeframe] = new string[] { "", "" };
        }

        // ---------------------------------------------------------------------------------------- API

        public double GetRangeAverage(int timeframe)
        {
            // Returns NaN for a timeframe outside Timeframes; callers substitute 4 x BaseGapUnit
            // whenever the result is NaN.
            AverageTrueRange range;
            if (!ranges.TryGetValue(timeframe, out range))
                return double.NaN;
            return range.Value;
        }

        public StructureTracker GetSwingTracker(int timeframe)
        {
            // Returns null for any timeframe not in Timeframes.
            StructureTracker tracker;
            if (!trackers.TryGetValue(timeframe, out tracker))
                return null;
            return tracker;
        }

        public static string DescribeZoneState(MpFvgState state)
        {
            // Any value other than the four listed states, not only Invalidado, yields the
            // invalidated text.
            switch (state)
            {
                case MpFvgState.Relleno:
                    return "relleno";
                case MpFvgState.Mitigado:
                    return "mitigado";
                case MpFvgState.Touch1:
                    return "touch1";
                case MpFvgState.Fresh:
                    return "fresh";
                default:
                    return "invalidado";
            }
        }

        /// <summary>Etiqueta estándar de temporalidad.</summary>
        public static string FormatTimeframe(int minutes)
        {
            // The number is formatted with the invariant culture, so its digits do not depend on
            // the thread culture, and a resource string is appended.
            return minutes.ToString(CultureInfo.InvariantCulture) + global::Resources.StringResources.RR();
        }

        private static int RetentionMinutes(int timeframe)
        {
            // Values between the listed ones fall into ranges: below 5 gives 30, 5 to 14 gives 90,
            // and 15 or more gives 240 minutes.
            if (timeframe < 15)
                return timeframe >= 5 ? 90 : 30;   // 1m -> 30 min ; 5m -> 90 min ; 15m -> 4 h
            return 240;
        }

        // ---------------------------------------------------------------------------------------- pipeline

        /// <summary>
        /// Nueva barra 1m cerrada. Los gaps creados en esta barra quedan en `GapsUpdatedThisBar`
        /// en orden cronológico.
        /// </summary>
        public void ProcessBar(DaySnapshot bar, FeatureVector context)
        {
            // Bars must arrive with strictly increasing start times; a null bar, a repeat or an
            // older bar leaves all state untouched.
            if (bar == null || bar.StartTime <= LastProcessedTime)
                return;
            LastProcessedTime = bar.StartTime;
            LastClosePrice = bar.ClosePrice;
            updateCount++;
            GapsUpdatedThisBar.Clear();

            // The caller's bar object is modified here.
            bar.Version = 1;
            // The 1m ATR is read before this bar updates it. Gap tracking below therefore uses the
            // ATR of earlier bars, or 1.0 (4 x 0.25) before any ATR exists.
            double atr = GetRangeAverage(1);
            // Existing entries are updated before detection runs, so a gap or zone created on this
            // bar is first tracked on a later bar; UpdateGap also skips any bar starting at or
            // before the gap's ClosedAt.
            StructureTracker structure = trackers[1];

            // (1) Seguimiento de gaps y zonas existentes con la barra.
            foreach (FairValueGap gap in Gaps)
                UpdateGap(gap, bar, double.IsNaN(atr) ? 4 * BaseGapUnit : atr, structure);
            foreach (OrderBlock zone in Zones)
                UpdateZone(zone, bar);

            // (2) BOS/ChoCH y pivotes locales sobre la temporalidad 1m.
            ProcessTimeframeBar(1, bar);

            // (3) Temporalidades superiores por agregación.
            foreach (int timeframe in Timeframes)
            {
                if (timeframe == 1)
                    continue;
                // Each bar the aggregator yields for this 1m bar is processed like a 1m bar;
                // timeframes run in the order of Timeframes, so 5m before 15m.
                foreach (DaySnapshot higherBar in aggregators[timeframe].Aggregate(bar))
                    ProcessTimeframeBar(timeframe, higherBar);
            }

            // Scoring runs after all detection, so new gaps and zones are scored in the same call.
            // Pruning runs last and uses the bar's start time as now.
            UpdateContext(context);
            Prune(bar.StartTime);
        }

        // ---------------------------------------------------------------------------------------- procesado

        private void ProcessTimeframeBar(int timeframe, DaySnapshot bar)
        {
            AverageTrueRange range = ranges[timeframe];
            // The ATR from before this bar is kept, so a gap is measured against volatility that
            // does not include the bar that completed it.
            double previousAtr = range.Value;
            range.Update(bar.HighPrice, bar.LowPrice, bar.ClosePrice);

            StructureTracker structure = trackers[timeframe];
            structure.ProcessBar(bar);

            int[] directions = structureDirections[timeframe];
            string[] labels = structureLabels[timeframe];
            // Shift the history: slot 0 gets the previous event and slot 1 the event the tracker
            // reports after this bar.
            directions[0] = directions[1];
            labels[0] = labels[1];
            directions[1] = structure.structureEvent;
            labels[1] = structure.currentLabel;

            List<DaySnapshot> window = recentBars[timeframe];
            // Keep only the last three bars of this timeframe; no gap is checked until three bars
            // exist.
            window.Add(bar);
            if (window.Count > 3)
                window.RemoveAt(0);
            if (window.Count < 3)
                return;

            // The pre-bar ATR is used if positive, else the updated ATR if positive, else 4 x
            // BaseGapUnit = 1.0. This keeps the divisions below away from zero and NaN.
            double atr = !double.IsNaN(previousAtr) && previousAtr > 0
                ? previousAtr
                : !double.IsNaN(range.Value) && range.Value > 0 ? range.Value : 4 * BaseGapUnit;

            DaySnapshot first = window[0], middle = window[1], last = window[2];
            // Bullish when the third bar's low is above the first bar's high, bearish when its
            // high is below the first bar's low; overlap means no gap. Example: first high 100 and
            // last low 101.5 give direction 1.
            int direction = last.LowPrice > first.HighPrice ? 1 : last.HighPrice < first.LowPrice ? -1 : 0;
            if (direction == 0)
                return;

            double bottom = direction > 0 ? first.HighPrice : last.HighPrice;   // borde inferior
            double top = direction > 0 ? last.LowPrice : first.LowPrice;        // borde superior
            // The size is always positive here because direction proves the edges do not overlap;
            // in the example it is 101.5 - 100 = 1.5.
            double gapSize = top - bottom;
            double candleRange = middle.HighPrice - middle.LowPrice;
            // The body is signed, so a middle candle against the gap direction gets a negative
            // body and fails the ratio.
            double body = (middle.ClosePrice - middle.OpenPrice) * direction;
            // Example with atr 1.2: a middle bar with open 100.2, close 101.3, high 101.4 and low
            // 100.1 has range 1.3 and body 1.1. Since 1.1 >= 0.78 and 1.3 >= 1.2, it is displaced.
            bool displaced = candleRange > 0 && body >= MinBodyRatio * candleRange && candleRange >= MinGapAtrRatio * atr;

            if (RequireDisplacement && !displaced)
                return;
            // The width must lie between max(4 x 0.25, MinZoneAtrFactor x atr) and 4 x atr; with
            // atr 1.2 that is 1.0 to 4.8, so 1.5 passes. The 1e-9 slack keeps rounding from
            // rejecting exact boundary values.
            if (gapSize < Math.Max(MinGapMultiplier * BaseGapUnit, MinZoneAtrFactor * atr) - 1e-9 || gapSize > MaxGapMultiplier * atr + 1e-9)
                return;

            // Sizes are stored in ATR units: in the example, Gap is 1.5 / 1.2 = 1.25 and Pivot is
            // 1.3 / 1.2 ≈ 1.08. BarIndex holds the timeframe in minutes, IsMitigated holds the
            // displacement result, and ClosedAt holds the start of the bar that completed the
            // pattern.
            FairValueGap gap = new FairValueGap
            {
                StartIndex = ++gapSequence,
                BarIndex = timeframe,
                Direction = direction,
                Bottom = bottom,
                Top = top,
                Gap = gapSize / atr,
                IsMitigated = displaced,
                Pivot = candleRange / atr,
                CreatedAt = first.ReviewTime,
                TouchedAt = last.EndTime,
                ClosedAt = bar.StartTime
            };
            Gaps.Add(gap);
            GapsUpdatedThisBar.Add(gap);

            // A zone is considered only when the middle candle was displaced, which with
            // RequireDisplacement false need not hold for every stored gap.
            if (displaced)
            {
                // A bullish zone spans from the lower of the first two lows up to the first bar's
                // high. A bearish zone spans from the first bar's low up to the higher of the
                // first two highs. The zone is dropped if it is empty or wider than 1.5 x atr.
                double zoneTop = direction > 0 ? first.HighPrice : Math.Max(first.HighPrice, middle.HighPrice);
                double zoneBottom = direction > 0 ? Math.Min(first.LowPrice, middle.LowPrice) : first.LowPrice;
                if (zoneTop - zoneBottom > 0 && zoneTop - zoneBottom <= MaxZoneAtrWidth * atr + 1e-9)
                {
                    // Sequence holds the timeframe and TouchCount the linked gap's sequence
                    // number. InvalidatedAt holds the creation bar's start, and UpdateZone ignores
                    // bars up to it. Strength and Volume hold the candle range and the gap width
                    // in ATR units.
                    OrderBlock zone = new OrderBlock
                    {
                        StartIndex = ++zoneSequence,
                        Sequence = timeframe,
                        Direction = direction,
                        Top = zoneTop,
                        Bottom = zoneBottom,
                        Strength = candleRange / atr,
                        CreatedAt = first.ReviewTime,
                        TouchedAt = last.EndTime,
                        InvalidatedAt = bar.StartTime,
                        TouchCount = gap.StartIndex,
                        Volume = gapSize / atr
                    };
                    int[] zoneDirections = structureDirections[timeframe];
                    string[] zoneLabels = structureLabels[timeframe];
                    // The label comes from the latest structure event if it matches the zone
                    // direction, else from the previous one; otherwise the zone keeps its default
                    // label.
                    if (zoneDirections[1] == direction)
                        zone.Label = zoneLabels[1];
                    else if (zoneDirections[0] == direction)
                        zone.Label = zoneLabels[0];
                    // For a fresh zone, the first two bars must pierce the last opposite swing
                    // before the pattern (a low for a bullish zone), and the third bar must close
                    // back beyond it. Example bullish: swing low 99.5, lowest low 99.3 and last
                    // close 101.6 make the zone fresh.
                    SwingPoint swing = direction > 0 ? structure.LastLowBefore(first.StartTime) : structure.LastHighBefore(first.StartTime);
                    if (swing != null)
                    {
                        double sweepLevel = direction > 0 ? Math.Min(first.LowPrice, middle.LowPrice) : Math.Max(first.HighPrice, middle.HighPrice);
                        if ((swing.Price - sweepLevel) * direction > 0 && (last.ClosePrice - swing.Price) * direction > 0)
                            zone.IsFresh = true;
                    }
                    Zones.Add(zone);
                    // The gap keeps a reference to its zone; Prune clears it if the zone is
                    // removed.
                    gap.LinkedZone = zone;
                }
            }
        }

        // ---------------------------------------------------------------------------------------- eventos

        private void AddReference(FairValueGap gap, string label, DaySnapshot bar, double price)
        {
            // Each event records the bar's start and end times and one price.
            gap.References.Add(new LevelLink { Label = label, Since = bar.StartTime, Until = bar.EndTime, Price = price });
        }

        private void UpdateGap(FairValueGap gap, DaySnapshot bar, double atr, StructureTracker structure)
        {
            // Skips gaps whose Alive is false and bars that start no later than the bar that
            // created the gap.
            if (!gap.Alive || bar.StartTime <= gap.ClosedAt)
                return;
            int direction = gap.Direction;
            double height = gap.Top - gap.Bottom;
            // A bullish gap is touched when the bar's low reaches its top, a bearish one when the
            // bar's high reaches its bottom.
            bool touched = direction > 0 ? bar.LowPrice <= gap.Top : bar.HighPrice >= gap.Bottom;

            if (touched)
            {
                // Fill is how deep the bar reached into the gap as a fraction, clamped to 0..1 and
                // kept as a running maximum in Strength; a zero-height gap counts as fully filled.
                // Example: top 101.5, bottom 100 and low 100.75 give 0.5.
                double fill = height > 0 ? (direction > 0 ? (gap.Top - bar.LowPrice) / height : (bar.HighPrice - gap.Bottom) / height) : 1;
                fill = Math.Max(0, Math.Min(1, fill));
                gap.Strength = Math.Max(gap.Strength, fill);
                // IsValid marks contact on the previous bar, so TouchCount rises only when contact
                // resumes after a bar without it; consecutive touching bars count once.
                if (!gap.IsValid)
                {
                    gap.IsValid = true;
                    gap.TouchCount++;
                    if (gap.TouchCount == 1)
                    {
                        gap.LastTouch = bar.StartTime;
                        gap.ActivationTime = bar.EndTime;
                        // The first-touch level is clipped to the gap: a bullish bar dipping below
                        // the bottom records the bottom.
                        gap.MaxPenetration = direction > 0 ? Math.Max(bar.LowPrice, gap.Bottom) : Math.Min(bar.HighPrice, gap.Top);
                        gap.Age = 0;
                        AddReference(gap, "touch1", bar, gap.MaxPenetration);
                    }
                }
            }
            else
                gap.IsValid = false;

            // Invalidation needs a close beyond the far edge by InvalidationBuffer x BaseGapUnit,
            // which is 2 x 0.25 = 0.5 by default; a wick alone does not count.
            bool invalidated = direction > 0 ? bar.ClosePrice < gap.Bottom - InvalidationBuffer * BaseGapUnit : bar.ClosePrice > gap.Top + InvalidationBuffer * BaseGapUnit;
            MpFvgState previousState = gap.State;
            // The checks apply in this order: invalidated, then fully filled, then mitigated (fill
            // of at least 0.5 or a second contact), then first touch. If none applies, the state
            // is unchanged.
            if (invalidated)
                gap.State = MpFvgState.Invalidado;
            else if (gap.Strength >= 1 - 1e-9)
                gap.State = MpFvgState.Relleno;
            else if (gap.Strength >= MitigationThreshold - 1e-9 || gap.TouchCount >= 2)
                gap.State = MpFvgState.Mitigado;
            else if (gap.TouchCount == 1)
                gap.State = MpFvgState.Touch1;

            // StartTime is written once, at the first state change seen while Extending is false.
            if (gap.State != previousState && !gap.Extending && gap.StartTime == DateTime.MinValue)
                gap.StartTime = bar.EndTime;
            // EndTime and the closing event are recorded once, on the first bar where the gap is
            // no longer alive.
            if (!gap.Alive && gap.EndTime == DateTime.MinValue)
            {
                gap.EndTime = bar.StartTime;
                AddReference(gap, gap.State == MpFvgState.Invalidado ? "invalidado" : "relleno", bar, bar.ClosePrice);
            }
            // Reaction tracking needs at least one contact and stops for good once the gap is
            // invalidated or locked by a displacement event.
            if (gap.TouchCount < 1 || gap.IsLocked || gap.State == MpFvgState.Invalidado)
                return;

            // Reacción/rechazo: hasta MaxTouchBars barras desde el inicio del contacto.
            if (gap.Age > MaxTouchBars)
                return;
            // Age restarts at 0 on the first touch and is checked before it is incremented.
            // Tracking therefore covers 31 bars, including the touch bar, before the guard above
            // stops it.
            gap.Age++;
            double body = (bar.ClosePrice - bar.OpenPrice) * direction;
            double barRange = bar.HighPrice - bar.LowPrice;

            // A sweep needs a swing opposite to the gap (a low for a bullish gap) whose Time is no
            // earlier than 60 x timeframe minutes before ClosedAt. The bar must pierce that swing
            // and close back beyond it. It is recorded once: IsFilled is set and the swing price
            // goes into FillRatio.
            if (!gap.IsFilled)
            {
                SwingPoint swing = direction > 0 ? structure.LastLowBefore(bar.StartTime) : structure.LastHighBefore(bar.StartTime);
                if (swing != null && swing.Time >= gap.ClosedAt.AddMinutes(-60 * gap.BarIndex))
                {
                    bool swept = direction > 0 ? bar.LowPrice < swing.Price && bar.ClosePrice > swing.Price : bar.HighPrice > swing.Price && bar.ClosePrice < swing.Price;
                    if (swept)
                    {
                        gap.IsFilled = true;
                        gap.FillRatio = swing.Price;
                        AddReference(gap, "sweep", bar, direction > 0 ? bar.LowPrice : bar.HighPrice);
                    }
                }
            }
            // Rejection is the first bar whose body follows the gap direction and which closes
            // beyond the gap's far edge.
            if (!gap.IsPinned && body > 0 && (direction > 0 ? bar.ClosePrice > gap.Top : bar.ClosePrice < gap.Bottom))
            {
                gap.IsPinned = true;
                AddReference(gap, "rejection", bar, bar.ClosePrice);
            }
            // Continuation is the first bar whose directional body is at least 0.6 x atr and 60%
            // of its own range; for example, atr 1.0 and range 1.5 need a body of 0.9.
            if (!gap.IsExpired && body >= 0.6 * atr && barRange > 0 && body >= 0.6 * barRange)
            {
                gap.IsExpired = true;
                AddReference(gap, "continuation", bar, bar.ClosePrice);
            }

            // The break is tested against the last swing before the first touch, a high for a
            // bullish gap, and is recorded once per gap. A close past it counts as a CHoCH when
            // the tracker trend opposes the gap, else as a BOS, and MinPenetration keeps the
            // level.
            if (!gap.IsChoch && !gap.IsBos)
            {
                SwingPoint broken = direction > 0 ? structure.LastHighBefore(gap.LastTouch) : structure.LastLowBefore(gap.LastTouch);
                if (broken != null && (bar.ClosePrice - broken.Price) * direction > 0)
                {
                    bool choch = structure.trend == -direction; // tendencia opuesta: CHoCH; si no, BOS
                    if (choch)
                        gap.IsChoch = true;
                    else
                        gap.IsBos = true;
                    gap.MinPenetration = broken.Price;
                    AddReference(gap, choch ? "choch" : "bos", bar, broken.Price);
                }
            }
            // After a break, the first strong directional bar (body at least 60% of range) that
            // closes beyond the broken level sets IsLocked, which ends reaction tracking on later
            // bars.
            if ((gap.IsChoch || gap.IsBos) && !gap.IsLocked && body > 0 && barRange > 0 && body >= 0.6 * barRange && (bar.ClosePrice - gap.MinPenetration) * direction > 0)
            {
                gap.IsLocked = true;
                AddReference(gap, "displacement", bar, bar.ClosePrice);
            }
        }

        private void UpdateZone(OrderBlock zone, DaySnapshot bar)
        {
            // Uses the same contact and fill logic as UpdateGap: IsInverted is the previous-bar
            // contact flag, Rank the contact count and Width the running fill fraction.
            if (!zone.Alive || bar.StartTime <= zone.InvalidatedAt)
                return;
            int direction = zone.Direction;
            double height = zone.Top - zone.Bottom;
            bool touched = direction > 0 ? bar.LowPrice <= zone.Top : bar.HighPrice >= zone.Bottom;

            if (touched)
            {
                double fill = height > 0 ? (direction > 0 ? (zone.Top - bar.LowPrice) / height : (bar.HighPrice - zone.Bottom) / height) : 1;
                zone.Width = Math.Max(zone.Width, Math.Max(0, Math.Min(1, fill)));
                if (!zone.IsInverted)
                {
                    zone.IsInverted = true;
                    zone.Rank++;
                    if (zone.Rank == 1)
                    {
                        zone.LastTouch = bar.StartTime;
                        zone.ActivationTime = bar.EndTime;
                        zone.Age = 0;
                    }
                }
            }
            else
                zone.IsInverted = false;

            // Within MaxTouchBars of the first contact, a bar that moves in the zone direction and
            // closes beyond the far edge sets IsDisplaced once.
            if (zone.Rank >= 1 && zone.Age <= MaxTouchBars)
            {
                zone.Age++;
                if (!zone.IsDisplaced && (bar.ClosePrice - bar.OpenPrice) * direction > 0)
                {
                    if (direction > 0 ? bar.ClosePrice > zone.Top : bar.ClosePrice < zone.Bottom)
                        zone.IsDisplaced = true;
                }
            }

            // The buffer matches the one for gaps. This branch sets EndTime and StartTime from the
            // current bar each time it is taken.
            if (direction > 0 ? bar.ClosePrice < zone.Bottom - InvalidationBuffer * BaseGapUnit : bar.ClosePrice > zone.Top + InvalidationBuffer * BaseGapUnit)
            {
                zone.State = MpZoneState.Invalidada;
                zone.EndTime = bar.StartTime;
                zone.StartTime = bar.EndTime;
            }
            else if (zone.Width >= MitigationThreshold - 1e-9 || zone.Rank >= 2)
            {
                // A fill of 0.5 or a second contact brings Mitigada; StartTime is set only when
                // the zone first enters that state.
                if (zone.State != MpZoneState.Mitigada)
                    zone.StartTime = bar.EndTime;
                zone.State = MpZoneState.Mitigada;
            }
            else if (zone.Rank == 1)
                zone.State = MpZoneState.Tocada;
        }

        // ---------------------------------------------------------------------------------------- contexto

        private static bool IsWithin(double price, double low, double high, double tolerance)
        {
            // NaN prices never match; bounds are inclusive and widened by the tolerance on both
            // sides.
            return !double.IsNaN(price) && price >= low - tolerance && price <= high + tolerance;
        }

        /// <summary>
        /// Recalcula confluencias y scoring de zonas y gaps con el contexto recibido; sin precio en el
        /// contexto se usa el último cierre conocido.
        /// </summary>
        private void UpdateContext(FeatureVector context)
        {
            // A null context is replaced by a default FeatureVector, so the scoring loops below
            // still run.
            if (context == null)
                context = new FeatureVector();
            // Distances use context.PriceHigh when it is a number, else the last processed close.
            double price = !double.IsNaN(context.PriceHigh) ? context.PriceHigh : LastClosePrice;
            // Swing confluence for zones uses the 15m tracker's pivots, whatever the zone's own
            // timeframe.
            StructureTracker higherStructure = trackers[15]; // pivotes del marco mayor
            foreach (OrderBlock zone in Zones)
            {
                if (!zone.Alive)
                {
                    // Dead zones get no grade, so SelectZones and the gap link search skip them.
                    zone.Grade = ' ';
                    continue;
                }
                double zoneAtr = GetRangeAverage(zone.Sequence);
                // The tolerance is the larger of 0.5 (2 x BaseGapUnit) and a tenth of the ATR for
                // the zone's timeframe; for example, ATR 8 gives 0.8 and ATR 3 gives 0.5.
                double tolerance = Math.Max(2 * BaseGapUnit, 0.1 * (double.IsNaN(zoneAtr) ? 4 * BaseGapUnit : zoneAtr));
                // Each flag compares one context value with the widened zone. The kill-zone flag
                // needs both Spread and Vwap, testing Spread against the bottom and Vwap against
                // the top.
                zone.HasOrderFlow = IsWithin(context.PriceLow, zone.Bottom, zone.Top, tolerance);
                zone.HasSweep = IsWithin(context.Atr, zone.Bottom, zone.Top, tolerance);
                zone.HasKillZone = !double.IsNaN(context.Vwap) && !double.IsNaN(context.Spread) && context.Spread >= zone.Bottom - tolerance && context.Vwap <= zone.Top + tolerance;
                zone.HasVolumeSpike = false;
                // HasVolumeSpike is set when any 15m swing point lies within the zone.
                if (higherStructure != null)
                {
                    foreach (SwingPoint swing in higherStructure.swingPoints)
                    {
                        if (IsWithin(swing.Price, zone.Bottom, zone.Top, tolerance))
                        {
                            zone.HasVolumeSpike = true;
                            break;
                        }
                    }
                }

                // The score sums fixed parts: size 20 or 25, label 0/15/20, gap width 10 or 15,
                // fresh 15, displaced 10, confluences up to 20, state 10/5/0 and timeframe 0/5/10.
                // Example: a 5m zone with Strength 1.8, a bos label, Volume 0.4, fresh, not
                // displaced, 2 confluences and the default state scores 25+15+15+15+0+10+10+5 =
                // 95, grade A.
                int score = 0;
                score += zone.Strength >= 1.5 ? 25 : 20;
                score += zone.Label == "choch" ? 20 : zone.Label == "bos" ? 15 : 0;
                score += 10 + (zone.Volume >= 0.25 ? 5 : 0);
                score += zone.IsFresh ? 15 : 0;
                score += zone.IsDisplaced ? 10 : 0;
                score += Math.Min(20, 5 * zone.Confluences);
                // The default state value earns 10, Tocada 5 and any other state 0.
                score += zone.State == default(MpZoneState) ? 10 : (zone.State == MpZoneState.Tocada ? 5 : 0);
                score += zone.Sequence >= 15 ? 10 : (zone.Sequence >= 5 ? 5 : 0);
                zone.Priority = score;
                zone.Grade = GetGrade(score);
            }

            foreach (FairValueGap gap in Gaps)
            {
                double gapAtr = GetRangeAverage(gap.BarIndex);
                // The tolerance follows the zone rule but uses the ATR of the gap's timeframe. The
                // Score computed next is 0 inside the gap, else the distance to the nearer edge,
                // and NaN without a price: price 103 over a top of 101.5 gives 1.5.
                double tolerance = Math.Max(2 * BaseGapUnit, 0.1 * (double.IsNaN(gapAtr) ? 4 * BaseGapUnit : gapAtr));
                // Distancia del precio al gap (0 si está dentro).
                gap.Score = double.IsNaN(price) ? double.NaN : (price > gap.Top ? price - gap.Top : (price < gap.Bottom ? gap.Bottom - price : 0));
                gap.HasBias = IsWithin(context.PriceLow, gap.Bottom, gap.Top, tolerance);
                gap.HasSweep = IsWithin(context.Atr, gap.Bottom, gap.Top, tolerance);
                gap.HasKillZone = !double.IsNaN(context.Vwap) && !double.IsNaN(context.Spread) && context.Spread >= gap.Bottom - tolerance && context.Vwap <= gap.Top + tolerance;
                // True when a sweep was recorded or the linked zone is fresh. Otherwise, any 1m
                // swing point with IsMitigated false, opposite in direction to the gap and inside
                // it, sets the flag.
                gap.HasVolumeSpike = gap.IsFilled || (gap.LinkedZone != null && gap.LinkedZone.IsFresh);
                if (!gap.HasVolumeSpike)
                {
                    StructureTracker structure = trackers[1];
                    foreach (SwingPoint swing in structure.swingPoints)
                    {
                        if (!swing.IsMitigated && swing.Direction == -gap.Direction && IsWithin(swing.Price, gap.Bottom, gap.Top, tolerance))
                        {
                            gap.HasVolumeSpike = true;
                            break;
                        }
                    }
                }
                gap.HasReferenceLevel = false;
                gap.Suffix = "";
                // The first Scores entry whose key equals the gap direction and whose value lies
                // within three tolerances of the gap sets the flag. Notes at the same index, if
                // present, becomes the Suffix.
                for (int index = 0; index < context.Scores.Count; index++)
                {
                    KeyValuePair<int, double> level = context.Scores[index];
                    if (level.Key == gap.Direction && IsWithin(level.Value, gap.Bottom, gap.Top, 3 * tolerance))
                    {
                        gap.HasReferenceLevel = true;
                        gap.Suffix = index < context.Notes.Count ? context.Notes[index] : "";
                        break;
                    }
                }
                // Without a linked zone, the first live A-grade zone of the same direction that
                // overlaps the gap within tolerance is used; zone grades were refreshed earlier in
                // this call.
                OrderBlock zone = gap.LinkedZone;
                if (zone == null)
                {
                    foreach (OrderBlock candidate in Zones)
                    {
                        if (candidate.Alive && candidate.Direction == gap.Direction && candidate.Grade == 'A' && candidate.Top >= gap.Bottom - tolerance && candidate.Bottom <= gap.Top + tolerance)
                        {
                            zone = candidate;
                            break;
                        }
                    }
                }
                // IsStale needs a live gap and a live, fresh, A-grade zone with a non-empty label,
                // plus at least one confluence between zone and gap.
                gap.IsStale = gap.Alive && zone != null && zone.Alive
                    && zone.Grade == 'A' && zone.Label.Length > 0 && zone.IsFresh
                    && zone.Confluences + gap.Confluences > 0;
            }
        }

        public char GetGrade(int score)
        {
            // Example: 75 gives A, 55 gives B, 35 gives C and 20 gives a blank.
            return score < StrongScoreThreshold ? (score < MediumScoreThreshold ? (score < WeakScoreThreshold ? ' ' : 'C') : 'B') : 'A';
        }

        // ---------------------------------------------------------------------------------------- poda

        private void Prune(DateTime now)
        {
            // Only entries with Alive false and a recorded EndTime older than their timeframe's
            // retention are removed; a dead entry without EndTime is kept. Example: a 5m gap that
            // ended 100 minutes ago exceeds 90 and is removed.
            Gaps.RemoveAll((FairValueGap gap) => !gap.Alive && gap.EndTime != DateTime.MinValue && (now - gap.EndTime).TotalMinutes > RetentionMinutes(gap.BarIndex));
            Zones.RemoveAll((OrderBlock zone) => !zone.Alive && zone.EndTime != DateTime.MinValue && (now - zone.EndTime).TotalMinutes > RetentionMinutes(zone.Sequence));

            // Live entries are counted from the end of each list, where the newest sit, so the
            // ones past MaxActiveGapsPerPeriod are the oldest and get removed. Walking backwards
            // keeps earlier indices valid during RemoveAt.
            foreach (int timeframe in Timeframes)
            {
                int liveGaps = 0;
                for (int index = Gaps.Count - 1; index >= 0; index--)
                {
                    if (Gaps[index].BarIndex != timeframe || !Gaps[index].Alive)
                        continue;
                    liveGaps++;
                    if (liveGaps > MaxActiveGapsPerPeriod)
                        Gaps.RemoveAt(index);
                }
                int liveZones = 0;
                for (int index = Zones.Count - 1; index >= 0; index--)
                {
                    if (Zones[index].Sequence != timeframe || !Zones[index].Alive)
                        continue;
                    liveZones++;
                    if (liveZones > MaxActiveGapsPerPeriod)
                        Zones.RemoveAt(index);
                }
            }
            // Reparar referencias a zonas podadas.
            foreach (FairValueGap gap in Gaps)
            {
                if (gap.LinkedZone != null && !Zones.Contains(gap.LinkedZone))
                    gap.LinkedZone = null;
            }
        }

        // ---------------------------------------------------------------------------------------- consultas

        /// <summary>Gap vigente cercano al precio (a menos de atrMultiple x ATR 1m), de 15m, con nivel de
        /// referencia o ligado a una zona A confirmada.</summary>
        public bool IsNearZone(FairValueGap gap, double atrMultiple)
        {
            // Only gaps with Extending true qualify.
            if (gap == null || !gap.Extending)
                return false;
            double atr = GetRangeAverage(1);
            // Example: atrMultiple 2 with a 1m ATR of 1.5 allows a distance of 3; a NaN ATR falls
            // back to 1.0 per multiple.
            double maxDistance = atrMultiple * (double.IsNaN(atr) ? 4 * BaseGapUnit : atr);
            // Any 15m gap, any gap with a reference level and any gap with IsStale passes
            // regardless of distance.
            return (!double.IsNaN(gap.Score) && gap.Score <= maxDistance) || gap.BarIndex >= 15 || gap.HasReferenceLevel || gap.IsStale;
        }

        /// <summary>Gaps de una temporalidad: vigentes primero por cercanía, luego los más recientes no vigentes.</summary>
        public List<FairValueGap> SelectGaps(int timeframe, bool nearOnly, double atrMultiple, int maxCount)
        {
            List<FairValueGap> active = new List<FairValueGap>();
            List<FairValueGap> inactive = new List<FairValueGap>();
            foreach (FairValueGap gap in Gaps)
            {
                if (gap.BarIndex != timeframe)
                    continue;
                // With nearOnly, gaps that fail IsNearZone are dropped entirely and the inactive
                // list stays empty.
                if (nearOnly)
                {
                    if (IsNearZone(gap, atrMultiple))
                        active.Add(gap);
                }
                else
                {
                    if (gap.Extending)
                        active.Add(gap);
                    else
                        inactive.Add(gap);
                }
            }
            // Sorts nearest first; a NaN distance counts as 1e9, after every real distance.
            active.Sort((first, second) =>
            {
                double firstDistance = double.IsNaN(first.Score) ? 1e9 : first.Score;
                return firstDistance.CompareTo(double.IsNaN(second.Score) ? 1e9 : second.Score);
            });
            // Sorts by newest ClosedAt first.
            inactive.Sort((first, second) => second.ClosedAt.CompareTo(first.ClosedAt));

            List<FairValueGap> result = new List<FairValueGap>();
            foreach (FairValueGap gap in active)
            {
                if (result.Count >= maxCount)
                    break;
                result.Add(gap);
            }
            // Inactive gaps take at most half of maxCount, rounded down, and only the room left
            // after active ones: maxCount 5 with 4 active adds at most 1, and with 1 active at
            // most 2.
            int inactiveLimit = Math.Max(0, maxCount / 2);
            int added = 0;
            foreach (FairValueGap gap in inactive)
            {
                if (result.Count >= maxCount || added >= inactiveLimit)
                    break;
                result.Add(gap);
                added++;
            }
            return result;
        }

        /// <summary>Zonas vivas con grado mínimo, mayor prioridad primero.</summary>
        public List<OrderBlock> SelectZones(char minGrade, int maxCount)
        {
            List<OrderBlock> result = new List<OrderBlock>();
            foreach (OrderBlock zone in Zones)
            {
                // Grades compare as characters, so Grade > minGrade drops weaker grades: minGrade
                // 'B' keeps A and B.
                if (!zone.Alive || zone.Grade == ' ' || zone.Grade > minGrade)
                    continue;
                result.Add(zone);
            }
            // Sorts by highest Priority first; ties put the higher timeframe first.
            result.Sort((first, second) => second.Priority == first.Priority ? second.Sequence.CompareTo(first.Sequence) : second.Priority.CompareTo(first.Priority));
            if (result.Count > maxCount)
                result.RemoveRange(maxCount, result.Count - maxCount);
            return result;
        }

        /// <summary>Gap vigente más cercano al precio del marco mayor disponible (15m→5m→1m).</summary>
        public FairValueGap FindNearestExtendingGap()
        {
            // The first timeframe in this order that has any Extending gap wins, even if a lower
            // timeframe has a nearer one. Within it, a NaN distance counts as 1e9 and ties keep
            // the earlier gap.
            int[] order = { 15, 5, 1 };
            foreach (int timeframe in order)
            {
                FairValueGap best = null;
                double bestDistance = double.MaxValue;
                foreach (FairValueGap gap in Gaps)
                {
                    if (gap.BarIndex != timeframe || !gap.Extending)
                        continue;
                    double distance = double.IsNaN(gap.Score) ? 1e9 : gap.Score;
                    if (best == null || distance < bestDistance)
                    {
                        best = gap;
                        bestDistance = distance;
                    }
                }
                if (best != null)
                    return best;
            }
            return null;
        }

        /// <summary>El gap tocado más recientemente que no esté invalidado.</summary>
        public FairValueGap FindLatestFormedGap()
        {
            FairValueGap latest = null;
            foreach (FairValueGap gap in Gaps)
            {
                if (gap.TouchCount < 1)
                    continue;
                if (gap.State == MpFvgState.Invalidado)
                    continue;
                // The latest LastTouch, set on the first contact, wins; equal times prefer the
                // higher timeframe, and full ties keep the earlier gap in the list.
                if (latest == null || gap.LastTouch > latest.LastTouch || (gap.LastTouch == latest.LastTouch && gap.BarIndex > latest.BarIndex))
                    latest = gap;
            }
            return latest;
        }

        public int CountExtendingGaps(int timeframe)
        {
            int count = 0;
            foreach (FairValueGap gap in Gaps)
            {
                if (gap.BarIndex == timeframe && gap.Extending)
                    count++;
            }
            return count;
        }
    }
}

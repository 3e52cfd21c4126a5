/*
 * Maintains a rolling set of price zones from a stream of bar records, with one Detect call per
 * bar in index order. Each call appends the bar to a history capped at 1200 entries and averages
 * span, body and Quinary over the lookback. It then ages or invalidates each tracked zone against
 * the new bar. It confirms a swing pivot ConfirmBars behind the newest bar and clusters nearby
 * swings into Liquidez zones, and it builds base, rejection and high-volume zones from the newest
 * bar. Every candidate passes through AddOrMerge, and the call returns nearby supports and
 * resistances as a ZoneSet2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources;
using VelneFenLib.Legacy;

namespace Licensing
{
    public sealed class ZoneDetector
    {
        private readonly DetectorOptions _options;
        /// <summary>
        /// Rolling bar history capped at 1200 entries, so positions in this list are not bar Index
        /// values.
        /// </summary>
        private readonly List<SlopeRecord> _history = new List<SlopeRecord>();
        private readonly List<Zone2> _zones = new List<Zone2>();
        /// <summary>
        /// Each entry is {price, bar Index, DateTime ticks} packed as doubles. DetectLiquidityZones
        /// appends these entries and prunes them.
        /// </summary>
        private readonly List<double[]> _swingHighs = new List<double[]>();
        private readonly List<double[]> _swingLows = new List<double[]>();
        /// <summary>
        /// Price of the most recent confirmed swing high. It stays NaN until the first one, and
        /// while NaN breaksSwing is false for up moves.
        /// </summary>
        private double _lastSwingHigh = double.NaN;
        private double _lastSwingLow = double.NaN;
        /// <summary>
        /// Zone ids start at 1 and are handed out only when AddOrMerge keeps a candidate as a new
        /// zone.
        /// </summary>
        private int _nextZoneNumber = 1;

        public ZoneDetector(DetectorOptions options) { _options = options; }
        /// <summary>
        /// Returns the live list, so callers see zones change and disappear across Detect calls.
        /// </summary>
        public List<Zone2> All { get { return _zones; } }

        /// <summary>
        /// Bars must arrive once each with increasing Index. Touch checks, expiry and stale removal
        /// all compare stored indexes against bar.Index.
        /// </summary>
        public ZoneSet2 Detect(SlopeRecord bar)
        {
            _history.Add(bar);
            // Drops the oldest entries, so past 1200 bars the list holds exactly the newest 1200.
            if (_history.Count > 1200)
                _history.RemoveRange(0, _history.Count - 1200);

            int count = _history.Count;
            // tick is the ZoneWidthFactor option. It serves as the price unit for buffers,
            // distances and the minimum zone height.
            double tick = _options.ZoneWidthFactor;
            double avgSpan = 0, avgBody = 0, avgVolume = 0;
            int samples = 0;
            // The averages cover up to ZoneLookbackBars bars before the newest one and exclude it.
            // For example, count 30 with lookback 20 sums indexes 9 through 28.
            for (int i = Math.Max(0, count - 1 - _options.ZoneLookbackBars); i < count - 1; i++) { avgSpan += _history[i].Secondary - _history[i].Tertiary; avgBody += Math.Abs(_history[i].Quaternary - _history[i].Primary); avgVolume += _history[i].Quinary; samples++; }
            if (samples > 0) { avgSpan /= samples; avgBody /= samples; avgVolume /= samples; }
            // Zone creation waits for at least min(10, lookback) samples and a positive average
            // span.
            bool hasContext = samples >= Math.Min(10, _options.ZoneLookbackBars) && avgSpan > 0;

            foreach (var zone in _zones)
            {
                // Invalidated zones are skipped but kept until the removal below, so a zone swept
                // on this bar can still become result.Nearest.
                if (zone.State == ScZoneState.Invalidada) continue;
                // Break buffer in price: MinRiskRatio ticks beyond the zone edge.
                double buffer = _options.MinRiskRatio * tick;
                double height = zone.Top - zone.Bottom;
                // Any overlap between the bar's Tertiary..Secondary range and the zone counts as a
                // touch.
                bool touching = bar.Tertiary <= zone.Top && bar.Secondary >= zone.Bottom;

                if (zone.Kind == ScZoneType.Liquidez)
                {
                    // A Side < 0 zone is swept when the bar goes above Top but its Quaternary ends
                    // below Bottom. The Side > 0 case mirrors this below Bottom.
                    bool swept = zone.Side < 0
                        ? (bar.Secondary > zone.Top && bar.Quaternary < zone.Bottom)
                        : (bar.Tertiary < zone.Bottom && bar.Quaternary > zone.Top);
                    // Without a sweep, a Quaternary past the far edge plus the buffer breaks the
                    // zone instead.
                    bool broken = zone.Side < 0
                        ? (bar.Quaternary > zone.Top + buffer)
                        : (bar.Quaternary < zone.Bottom - buffer);
                    // A sweep sets IsActive and records this bar in Hits, which is exactly what
                    // lets the zone be chosen as Nearest on this same bar.
                    if (swept) { zone.IsActive = true; zone.State = ScZoneState.Invalidada; zone.Hits = bar.Index; zone.Labels.Add(StringResources.cK()); }
                    else if (broken) { zone.State = ScZoneState.Invalidada; zone.Hits = bar.Index; }
                }
                else
                {
                    // A Side > 0 zone dies on a Quaternary below Bottom minus the buffer; any
                    // other side dies on one above Top plus the buffer.
                    bool closedThrough = zone.Side > 0
                        ? (bar.Quaternary < zone.Bottom - buffer)
                        : (bar.Quaternary > zone.Top + buffer);
                    if (closedThrough) { zone.State = ScZoneState.Invalidada; zone.Hits = bar.Index; zone.IsTested = false; continue; }
                    // Bars at or before the creating bar (Score) do not count, so a zone is never
                    // tested by the bar that made it.
                    if (touching && bar.Index > zone.Score)
                    {
                        // Depth is how far into the zone the bar reached, as a share of height
                        // measured from the entry edge. For example, Top 100, Bottom 98 and
                        // Tertiary 99 on a Side > 0 zone give 0.5. The value is capped at 1, and
                        // Volume keeps the deepest value seen.
                        double depth = height > 0 ? (zone.Side > 0 ? (zone.Top - bar.Tertiary) / height : (bar.Secondary - zone.Bottom) / height) : 1.0;
                        zone.Volume = Math.Max(zone.Volume, Math.Min(1, depth));
                        zone.IsTested = true;
                    }
                    else if (zone.IsTested)
                    {
                        // The first non-touching bar after a tested run counts as one more
                        // reaction in Penalty.
                        zone.IsTested = false; zone.Penalty++; zone.Hits = bar.Index;
                        // Two reactions, or one that went more than halfway in, confirm the zone;
                        // otherwise it stays Activa.
                        zone.State = (zone.Penalty >= 2 || zone.Volume > 0.5) ? ScZoneState.Confirmada : ScZoneState.Activa;
                    }
                    // Zones more than RefreshSeconds bars past their creation bar expire whatever
                    // their state, confirmed ones included.
                    if (bar.Index - zone.Score > _options.RefreshSeconds) { zone.State = ScZoneState.Invalidada; zone.Hits = bar.Index; }
                }
            }
            // Invalidated zones linger until more than five bars past Hits. For example, a zone
            // invalidated at bar 100 is removed on bar 106.
            _zones.RemoveAll(stale => stale.State == ScZoneState.Invalidada && bar.Index - stale.Hits > 5);

            // The pivot sits ConfirmBars behind the newest bar so that both sides of its window
            // exist. For example, radius 2 with 10 bars tests index 7 against 5 through 9.
            int radius = _options.ConfirmBars, pivot = count - 1 - radius;
            if (pivot >= radius)
            {
                bool isHigh = true, isLow = true;
                // The test is strict: any neighbor with an equal or higher Secondary, or an equal
                // or lower Tertiary, rejects the pivot, so flat tops never qualify.
                for (int i = pivot - radius; i <= pivot + radius; i++)
                { if (i == pivot) continue; if (_history[i].Secondary >= _history[pivot].Secondary) isHigh = false; if (_history[i].Tertiary <= _history[pivot].Tertiary) isLow = false; }
                // A swing high updates the breakout reference and feeds the high-side cluster list
                // with Side -1; the next line does the same for lows with Side 1.
                if (isHigh) { _lastSwingHigh = _history[pivot].Secondary; DetectLiquidityZones(_swingHighs, _history[pivot].Secondary, _history[pivot].Index, _history[pivot].Stamp, -1, bar.Index); }
                if (isLow) { _lastSwingLow = _history[pivot].Tertiary; DetectLiquidityZones(_swingLows, _history[pivot].Tertiary, _history[pivot].Index, _history[pivot].Stamp, 1, bar.Index); }
            }

            // === A3a: Auto-generate POI/zone candidates from institutional behavior ===
            if (hasContext && count >= 5)
            {
                double body = Math.Abs(bar.Quaternary - bar.Primary), span = bar.Secondary - bar.Tertiary;
                double volumeRatio = avgVolume > 0 ? bar.Quinary / avgVolume : 0;
                int direction = Math.Sign(bar.Quaternary - bar.Primary);

                // Verificar que la barra es directional (la mayor parte del rango se cerró del lado de los sweeps)
                bool isDirectional = span > 0 && (direction > 0 ? (bar.Secondary - bar.Quaternary) / span <= 0.3 : (bar.Quaternary - bar.Tertiary) / span <= 0.3);
                // A base needs a directional bar whose body reaches SwingMultiplier times the
                // larger of avgBody and tick, and whose span reaches BreakoutFactor times avgSpan.
                bool isBase = direction != 0 && body >= _options.SwingMultiplier * Math.Max(avgBody, tick) && span >= _options.BreakoutFactor * avgSpan && isDirectional;

                // GAP-P4: acumulación de 2 barras direccionales (cuerpos que individualmente no calificarían)
                if (!isBase && count >= 3)
                {
                    // Fallback: three same-direction bars in a row, moving at least three average
                    // spans from f2.Primary to the newest Quaternary, also count as a base.
                    var f1 = _history[count - 2]; var f2 = _history[count - 3];
                    int d1 = Math.Sign(f1.Quaternary - f1.Primary), d2 = Math.Sign(f2.Quaternary - f2.Primary);
                    if (direction != 0 && d1 == direction && d2 == direction && Math.Abs(bar.Quaternary - f2.Primary) >= 3 * avgSpan) isBase = true;
                }

                if (isBase)
                {
                    // Compares against the last confirmed swing on the move's side, and stays
                    // false until such a swing exists.
                    bool breaksSwing = direction > 0 ? (!double.IsNaN(_lastSwingHigh) && bar.Quaternary > _lastSwingHigh) : (!double.IsNaN(_lastSwingLow) && bar.Quaternary < _lastSwingLow);

                    int opposite = -1;
                    // Looks back up to four prior bars for the nearest bar moving the opposite
                    // way, which becomes the zone's origin.
                    for (int i = count - 2; i >= Math.Max(0, count - 5); i--)
                    {
                        int sign = Math.Sign(_history[i].Quaternary - _history[i].Primary);
                        if (sign == -direction) { opposite = i; break; }
                    }

                    var zn = new Zone2 { Side = direction };
                    if (opposite >= 0)
                    {
                        SlopeRecord origin = _history[opposite]; zn.Kind = direction > 0 ? ScZoneType.Demanda : ScZoneType.Oferta;
                        if (direction > 0) { zn.Bottom = origin.Tertiary; zn.Top = Math.Max(origin.Primary, origin.Quaternary); }
                        else { zn.Top = origin.Secondary; zn.Bottom = Math.Min(origin.Primary, origin.Quaternary); }
                        zn.Touches = origin.Index; zn.Created = origin.Stamp; zn.Strength = 45; zn.Labels.Add(StringResources.ck());
                    }
                    else
                    {
                        // With no opposite bar, the zone spans up to three prior bars, clipped at
                        // the newest bar's Primary on the move side.
                        int start = Math.Max(0, count - 4); double low = double.MaxValue, high = double.MinValue;
                        for (int i = start; i < count - 1; i++) { low = Math.Min(low, _history[i].Tertiary); high = Math.Max(high, _history[i].Secondary); }
                        zn.Kind = direction > 0 ? ScZoneType.RupturaMaquilladora : ScZoneType.InversionInstitucional;
                        if (direction > 0) { zn.Bottom = low; zn.Top = Math.Min(high, bar.Primary); }
                        else { zn.Top = high; zn.Bottom = Math.Max(low, bar.Primary); }
                        zn.Touches = _history[start].Index; zn.Created = _history[start].Stamp; zn.Strength = 40; zn.Labels.Add(StringResources.cL());
                    }

                    // The bonus is 10 plus 5 per unit of body ratio above SwingMultiplier, capped
                    // at 20. For example, ratio 3.0 with multiplier 2.0 adds 15, and a ratio below
                    // the multiplier lowers the bonus.
                    double bodyQuality = avgBody > 0 ? body / avgBody : _options.SwingMultiplier;
                    zn.Strength += (int)Math.Min(20, 10 + (bodyQuality - _options.SwingMultiplier) * 5);
                    if (breaksSwing) { zn.Strength += 15; zn.Labels.Add(StringResources.cl()); }
                    // Volume at three times average adds 15 and at two times adds 10; only one
                    // tier applies.
                    if (volumeRatio >= 3.0) { zn.Strength += 15; zn.Labels.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }
                    else if (volumeRatio >= 2.0) { zn.Strength += 10; zn.Labels.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }

                    AddOrMerge(zn, bar.Index);
                }

                // POI de rechazo (A3b)
                double upperWick = bar.Secondary - Math.Max(bar.Primary, bar.Quaternary), lowerWick = Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary;
                // A wick qualifies when it is at least PullbackFactor of the bar's span.
                bool hasUpperWick = span > 0 && upperWick / span >= _options.PullbackFactor;
                bool hasLowerWick = span > 0 && lowerWick / span >= _options.PullbackFactor;
                bool wideEnough = span >= _options.StopMultiplier * avgSpan;
                // Needs a qualifying wick, a span of StopMultiplier average spans and volume at
                // EntryFactor times average. If both wicks qualify, the lower wick decides the
                // side and bounds.
                if ((hasLowerWick || hasUpperWick) && wideEnough && volumeRatio >= _options.EntryFactor)
                {
                    var zr = new Zone2 { Kind = ScZoneType.Rechazo, Side = hasLowerWick ? 1 : -1, Touches = bar.Index, Created = bar.Stamp, Strength = 40 };
                    if (hasLowerWick) { zr.Bottom = bar.Tertiary; zr.Top = Math.Min(bar.Primary, bar.Quaternary); }
                    else { zr.Top = bar.Secondary; zr.Bottom = Math.Max(bar.Primary, bar.Quaternary); }
                    zr.Labels.Add(StringResources.cN() + ((hasLowerWick ? lowerWick : upperWick) / span * 100).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.cn());
                    if (volumeRatio >= _options.TrendMultiplier) { zr.Strength += 20; zr.Labels.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }
                    else zr.Strength += 5;
                    if (span >= 2 * avgSpan) zr.Strength += 5;
                    AddOrMerge(zr, bar.Index);
                }
                // POI de alto volumen (A3d)
                else if (volumeRatio >= _options.TrendMultiplier && span > 0)
                {
                    // Flat bars are treated as the up side.
                    int side = direction >= 0 ? 1 : -1;
                    var za = new Zone2 { Kind = ScZoneType.AltoVolumen, Side = side, Touches = bar.Index, Created = bar.Stamp, Strength = 35,
                        Bottom = bar.Tertiary, Top = bar.Secondary };
                    za.Labels.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm());
                    if (volumeRatio >= 3.5) za.Strength += 15; else za.Strength += 5;
                    // The zone is the whole bar range, so very wide bars lose 10 strength.
                    if (za.Top - za.Bottom > 3.0 * avgSpan) za.Strength -= 10;
                    AddOrMerge(za, bar.Index);
                }
            }

            // === Contexto relativo al contrato actual ===
            var result = new ZoneSet2();
            // Keeps overwriting, so the last zone swept on this bar becomes Nearest.
            foreach (var zone in _zones) if (zone.IsActive && zone.Hits == bar.Index) result.Nearest = zone;

            var supports = new List<Zone2>(); var resistances = new List<Zone2>();
            foreach (var zone in _zones)
            {
                // Relevance is read from Zone2 and never set here; zones below ActivationScore are
                // ignored.
                if (zone.State == ScZoneState.Invalidada || zone.Relevance < _options.ActivationScore) continue;
                // Distance in ticks from the newest Quaternary to the nearer edge, and zero when
                // inside. For example, Quaternary 105, Top 100 and tick 0.25 give 20.
                double dist = bar.Quaternary > zone.Top ? (bar.Quaternary - zone.Top) / tick : (bar.Quaternary < zone.Bottom ? (zone.Bottom - bar.Quaternary) / tick : 0);
                if (dist > _options.MaxAgeMinutes) continue;
                // Zones wholly above the Quaternary go to supports, wholly below to resistances,
                // and zones containing it go to supports.
                if (zone.Bottom > bar.Quaternary) supports.Add(zone); else if (zone.Top < bar.Quaternary) resistances.Add(zone); else supports.Add(zone);
            }
            // Ascending Bottom puts the nearest above-price zone first, and descending Top does
            // the same for below-price zones.
            supports.Sort((u, v) => u.Bottom.CompareTo(v.Bottom));
            resistances.Sort((u, v) => v.Top.CompareTo(u.Top));
            // Up to MinSwingCount zones from each list are reported, nearest first.
            for (int i = 0; i < supports.Count && i < _options.MinSwingCount; i++) result.Zones.Add(supports[i]);
            for (int i = 0; i < resistances.Count && i < _options.MinSwingCount; i++) result.Zones.Add(resistances[i]);
            if (supports.Count > 0) result.Strongest = supports[0];
            if (resistances.Count > 0) result.Latest = resistances[0];

            foreach (var zone in result.Zones)
            {
                bool inside = bar.Tertiary <= zone.Top && bar.Secondary >= zone.Bottom;
                // Picks the highest-Relevance reported zone the bar overlaps, at or above
                // StrongScore and not Liquidez; on a tie the earlier zone is kept.
                if (inside && zone.Relevance >= _options.StrongScore && zone.Kind != ScZoneType.Liquidez)
                    if (result.Current == null || zone.Relevance > result.Current.Relevance) result.Current = zone;
            }

            // === A6: dirección presente vs ZV (CierreComoEstresPonderado) ===
            if (result.Current != null)
            {
                Zone2 current = result.Current;
                double fullSpan = bar.Secondary - bar.Tertiary;
                if (fullSpan > 0)
                {
                    double lowerTail = Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary;
                    double upperTail = bar.Secondary - Math.Max(bar.Primary, bar.Quaternary);
                    // Sets 1 for a Side > 0 zone on an up bar whose lower tail is at least 40% of
                    // span or whose Quaternary is above Top. The next line mirrors this with -1,
                    // and otherwise ActiveIndex keeps its default.
                    if (current.Side > 0 && bar.Quaternary > bar.Primary && (lowerTail / fullSpan >= 0.4 || bar.Quaternary > current.Top)) result.ActiveIndex = 1;
                    if (current.Side < 0 && bar.Quaternary < bar.Primary && (upperTail / fullSpan >= 0.4 || bar.Quaternary < current.Bottom)) result.ActiveIndex = -1;
                }
            }

            return result;
        }

        // === Detección de clusters de liquidez ===
        private void DetectLiquidityZones(List<double[]> levels, double price, int index, DateTime time, int side, int currentBar)
        {
            // Tolerance is RiskReward ticks; a new swing within it of a recent one forms a
            // cluster.
            double tolerance = _options.RiskReward * _options.ZoneWidthFactor;
            levels.Add(new double[] { price, index, time.Ticks });
            // Drops levels whose bar Index is more than MinScore bars behind currentBar.
            levels.RemoveAll(level => currentBar - (int)level[1] > _options.MinScore);
            // Scans older levels from newest back and stops at the first match, so each swing
            // yields at most one zone.
            for (int i = levels.Count - 2; i >= 0; i--)
            {
                if (Math.Abs(levels[i][0] - price) <= tolerance)
                {
                    double high = Math.Max(levels[i][0], price), low = Math.Min(levels[i][0], price);
                    var zone = new Zone2 { Kind = ScZoneType.Liquidez, Side = side,
                        Touches = (int)levels[i][1], Created = new DateTime((long)levels[i][2]), Strength = 55 };
                    // The cluster range is padded by half a tolerance beyond its outer edge: above
                    // for highs, below for lows.
                    if (side < 0) { zone.Bottom = low; zone.Top = high + tolerance * 0.5; }
                    else { zone.Top = high; zone.Bottom = low - tolerance * 0.5; }
                    zone.Labels.Add((side < 0 ? StringResources.co() : StringResources.cO()) + StringResources.cP() + (Math.Abs(levels[i][0] - price) / _options.ZoneWidthFactor).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.cp());
                    AddOrMerge(zone, currentBar);
                    return;
                }
            }
        }

        /// <summary>
        /// Normalizes a candidate, then either folds it into an overlapping live zone or adds it
        /// with a new Id.
        /// </summary>
        private void AddOrMerge(Zone2 zone, int index)
        {
            // A zero or inverted height becomes one tick, so the overlap ratio below stays
            // defined.
            if (zone.Top <= zone.Bottom) zone.Top = zone.Bottom + _options.ZoneWidthFactor;
            // Score records the creation bar, which the touch and expiry checks use.
            zone.Score = index; zone.Hits = index;
            zone.Strength = Math.Max(0, Math.Min(100, zone.Strength));
            foreach (var existing in _zones)
            {
                // Merges only with live zones on the same Side, and Liquidez zones only with
                // Liquidez zones.
                if (existing.State == ScZoneState.Invalidada || existing.Side != zone.Side ||
                    (existing.Kind == ScZoneType.Liquidez) != (zone.Kind == ScZoneType.Liquidez)) continue;
                double overlap = Math.Min(existing.Top, zone.Top) - Math.Max(existing.Bottom, zone.Bottom);
                double smaller = Math.Min(existing.Top - existing.Bottom, zone.Top - zone.Bottom);
                // Overlap must exceed half the smaller height. For example, zones 100-102 and
                // 101-104 overlap by 1 against a smaller height of 2, exactly 0.5, so they do not
                // merge.
                if (overlap > 0 && smaller > 0 && overlap / smaller > 0.5)
                {
                    // A stronger candidate replaces the kind and bounds but keeps the earliest
                    // Touches. Either way strength becomes the higher value plus 5, and Score
                    // stays so age runs from the original zone.
                    if (zone.Strength > existing.Strength) { existing.Kind = zone.Kind; existing.Top = zone.Top; existing.Bottom = zone.Bottom; existing.Touches = Math.Min(existing.Touches, zone.Touches); }
                    existing.Strength = Math.Min(100, Math.Max(existing.Strength, zone.Strength) + 5);
                    foreach (var label in zone.Labels) if (!existing.Labels.Contains(label)) existing.Labels.Add(label);
                    existing.Hits = index; return;
                }
            }
            // Merged candidates are discarded; only kept zones receive an Id.
            zone.Id = _nextZoneNumber++; _zones.Add(zone);
        }
    }
}

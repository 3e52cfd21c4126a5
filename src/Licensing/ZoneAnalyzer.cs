using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Licensing
{
    /// <summary>
    /// Zone engine of the indicators: the same detection as ZoneDetector (bases, rejections, high
    /// volume, liquidity clusters) on SlopeWindow bars, reported as ZoneRecord/ZoneSet. Settings are
    /// read from StrategySettings2: EntryRatio is the tick, LowScore the relevance needed to be
    /// listed, HighScore the relevance of an active zone, MaxOppositeSignals the zones listed per
    /// side and MaxAgeBars the farthest listed distance in ticks. levelLabels, set before Analyze,
    /// names price levels; a zone that holds one is noted and strengthened.
    /// </summary>
    public sealed class ZoneAnalyzer
    {
        private readonly StrategySettings2 _settings;
        private readonly List<SlopeWindow> _history = new List<SlopeWindow>();
        private readonly List<ZoneRecord> _zones = new List<ZoneRecord>();
        private readonly List<double[]> _swingHighs = new List<double[]>();
        private readonly List<double[]> _swingLows = new List<double[]>();
        private double _lastSwingHigh = double.NaN;
        private double _lastSwingLow = double.NaN;
        private int _nextZoneNumber = 1;

        public Dictionary<string, double> levelLabels = new Dictionary<string, double>();

        public ZoneAnalyzer(StrategySettings2 settings) { _settings = settings; }

        // Field use on ZoneRecord: Low is the upper edge and High the lower edge, as the
        // indicators draw them; Tests holds the bar the zone was made or merged on, Retests the
        // bar of its last change, Width the deepest test as a share of its height, Breaks the
        // completed tests and Mitigated a test in progress.
        public ZoneSet Analyze(SlopeWindow bar)
        {
            _history.Add(bar);
            if (_history.Count > 1200)
                _history.RemoveRange(0, _history.Count - 1200);

            int count = _history.Count;
            double tick = _settings.EntryRatio;
            double avgSpan = 0, avgBody = 0, avgVolume = 0;
            int samples = 0;
            for (int i = Math.Max(0, count - 1 - _settings.LookbackBars); i < count - 1; i++) { avgSpan += _history[i].Secondary - _history[i].Tertiary; avgBody += Math.Abs(_history[i].Quaternary - _history[i].Primary); avgVolume += _history[i].Quinary; samples++; }
            if (samples > 0) { avgSpan /= samples; avgBody /= samples; avgVolume /= samples; }
            bool hasContext = samples >= Math.Min(10, _settings.LookbackBars) && avgSpan > 0;

            foreach (var zone in _zones)
            {
                if (zone.State == ScZoneState.Invalidada) continue;
                double buffer = _settings.PatienceBars * tick;
                double height = zone.Low - zone.High;
                bool touching = bar.Tertiary <= zone.Low && bar.Secondary >= zone.High;

                if (zone.Kind == ScZoneType.Liquidez)
                {
                    // Swept: poked past the outer edge and closed back beyond the whole zone.
                    bool swept = zone.Direction < 0
                        ? (bar.Secondary > zone.Low && bar.Quaternary < zone.High)
                        : (bar.Tertiary < zone.High && bar.Quaternary > zone.Low);
                    bool broken = zone.Direction < 0
                        ? (bar.Quaternary > zone.Low + buffer)
                        : (bar.Quaternary < zone.High - buffer);
                    if (swept) { zone.Confirmed = true; zone.State = ScZoneState.Invalidada; zone.Retests = bar.Index; zone.Notes.Add(StringResources.cK()); }
                    else if (broken) { zone.State = ScZoneState.Invalidada; zone.Retests = bar.Index; }
                }
                else
                {
                    bool closedThrough = zone.Direction > 0
                        ? (bar.Quaternary < zone.High - buffer)
                        : (bar.Quaternary > zone.Low + buffer);
                    if (closedThrough) { zone.State = ScZoneState.Invalidada; zone.Retests = bar.Index; zone.Mitigated = false; continue; }
                    if (touching && bar.Index > zone.Tests)
                    {
                        double depth = height > 0 ? (zone.Direction > 0 ? (zone.Low - bar.Tertiary) / height : (bar.Secondary - zone.High) / height) : 1.0;
                        zone.Width = Math.Max(zone.Width, Math.Min(1, depth));
                        zone.Mitigated = true;
                        zone.State = ScZoneState.Activa;
                    }
                    else if (zone.Mitigated)
                    {
                        // A test ends on the first bar that no longer touches; two tests, or one
                        // deeper than half the zone, leave it weakened.
                        zone.Mitigated = false; zone.Breaks++; zone.Retests = bar.Index;
                        zone.State = (zone.Breaks >= 2 || zone.Width > 0.5) ? ScZoneState.Debilitada : ScZoneState.Testeada;
                    }
                    if (bar.Index - zone.Tests > _settings.MaxDurationSeconds) { zone.State = ScZoneState.Invalidada; zone.Retests = bar.Index; }
                }
                // Young zones keep a bonus of 10 for their first LookbackBars bars.
                zone.Recency = bar.Index - zone.Tests <= _settings.LookbackBars ? 10 : 0;
            }
            _zones.RemoveAll(stale => stale.State == ScZoneState.Invalidada && bar.Index - stale.Retests > 5);

            int radius = _settings.MinConfirmations, pivot = count - 1 - radius;
            if (pivot >= radius)
            {
                bool isHigh = true, isLow = true;
                for (int i = pivot - radius; i <= pivot + radius; i++)
                { if (i == pivot) continue; if (_history[i].Secondary >= _history[pivot].Secondary) isHigh = false; if (_history[i].Tertiary <= _history[pivot].Tertiary) isLow = false; }
                if (isHigh) { _lastSwingHigh = _history[pivot].Secondary; DetectLiquidityZones(_swingHighs, _history[pivot].Secondary, _history[pivot].Index, _history[pivot].StartStamp, -1, bar.Index); }
                if (isLow) { _lastSwingLow = _history[pivot].Tertiary; DetectLiquidityZones(_swingLows, _history[pivot].Tertiary, _history[pivot].Index, _history[pivot].StartStamp, 1, bar.Index); }
            }

            if (hasContext && count >= 5)
            {
                double body = Math.Abs(bar.Quaternary - bar.Primary), span = bar.Secondary - bar.Tertiary;
                double volumeRatio = avgVolume > 0 ? bar.Quinary / avgVolume : 0;
                int direction = Math.Sign(bar.Quaternary - bar.Primary);
                bool isDirectional = span > 0 && (direction > 0 ? (bar.Secondary - bar.Quaternary) / span <= 0.3 : (bar.Quaternary - bar.Tertiary) / span <= 0.3);
                bool isBase = direction != 0 && body >= _settings.StopMultiplier * Math.Max(avgBody, tick) && span >= _settings.TargetMultiplier * avgSpan && isDirectional;
                if (!isBase && count >= 3)
                {
                    var f1 = _history[count - 2]; var f2 = _history[count - 3];
                    int d1 = Math.Sign(f1.Quaternary - f1.Primary), d2 = Math.Sign(f2.Quaternary - f2.Primary);
                    if (direction != 0 && d1 == direction && d2 == direction && Math.Abs(bar.Quaternary - f2.Primary) >= 3 * avgSpan) isBase = true;
                }

                if (isBase)
                {
                    bool breaksSwing = direction > 0 ? (!double.IsNaN(_lastSwingHigh) && bar.Quaternary > _lastSwingHigh) : (!double.IsNaN(_lastSwingLow) && bar.Quaternary < _lastSwingLow);
                    int opposite = -1;
                    for (int i = count - 2; i >= Math.Max(0, count - 5); i--)
                    {
                        int sign = Math.Sign(_history[i].Quaternary - _history[i].Primary);
                        if (sign == -direction) { opposite = i; break; }
                    }

                    var zn = new ZoneRecord { Direction = direction };
                    if (opposite >= 0)
                    {
                        // The last opposite-coloured bar before the move is the order block.
                        SlopeWindow origin = _history[opposite]; zn.Kind = direction > 0 ? ScZoneType.ObAlcista : ScZoneType.ObBajista;
                        if (direction > 0) { zn.High = origin.Tertiary; zn.Low = Math.Max(origin.Primary, origin.Quaternary); }
                        else { zn.Low = origin.Secondary; zn.High = Math.Min(origin.Primary, origin.Quaternary); }
                        zn.Touches = origin.Index; zn.CreatedAt = origin.StartStamp; zn.Strength = 45; zn.Notes.Add(StringResources.ck());
                    }
                    else
                    {
                        int start = Math.Max(0, count - 4); double low = double.MaxValue, high = double.MinValue;
                        for (int i = start; i < count - 1; i++) { low = Math.Min(low, _history[i].Tertiary); high = Math.Max(high, _history[i].Secondary); }
                        zn.Kind = direction > 0 ? ScZoneType.Demanda : ScZoneType.Oferta;
                        if (direction > 0) { zn.High = low; zn.Low = Math.Min(high, bar.Primary); }
                        else { zn.Low = high; zn.High = Math.Max(low, bar.Primary); }
                        zn.Touches = _history[start].Index; zn.CreatedAt = _history[start].StartStamp; zn.Strength = 40; zn.Notes.Add(StringResources.cL());
                    }

                    double bodyQuality = avgBody > 0 ? body / avgBody : _settings.StopMultiplier;
                    zn.Strength += (int)Math.Min(20, 10 + (bodyQuality - _settings.StopMultiplier) * 5);
                    if (breaksSwing) { zn.Strength += 15; zn.Notes.Add(StringResources.cl()); }
                    if (volumeRatio >= 3.0) { zn.Strength += 15; zn.Notes.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }
                    else if (volumeRatio >= 2.0) { zn.Strength += 10; zn.Notes.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }

                    AddOrMerge(zn, bar.Index);
                }

                double upperWick = bar.Secondary - Math.Max(bar.Primary, bar.Quaternary), lowerWick = Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary;
                bool hasUpperWick = span > 0 && upperWick / span >= _settings.MinStrength;
                bool hasLowerWick = span > 0 && lowerWick / span >= _settings.MinStrength;
                bool wideEnough = span >= _settings.ConfirmMultiplier * avgSpan;
                if ((hasLowerWick || hasUpperWick) && wideEnough && volumeRatio >= _settings.RetraceMultiplier)
                {
                    var zr = new ZoneRecord { Kind = ScZoneType.Rechazo, Direction = hasLowerWick ? 1 : -1, Touches = bar.Index, CreatedAt = bar.StartStamp, Strength = 40 };
                    if (hasLowerWick) { zr.High = bar.Tertiary; zr.Low = Math.Min(bar.Primary, bar.Quaternary); }
                    else { zr.Low = bar.Secondary; zr.High = Math.Max(bar.Primary, bar.Quaternary); }
                    zr.Notes.Add(StringResources.cN() + ((hasLowerWick ? lowerWick : upperWick) / span * 100).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.cn());
                    if (volumeRatio >= _settings.MaxWidth) { zr.Strength += 20; zr.Notes.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm()); }
                    else zr.Strength += 5;
                    if (span >= 2 * avgSpan) zr.Strength += 5;
                    AddOrMerge(zr, bar.Index);
                }
                else if (volumeRatio >= _settings.MaxWidth && span > 0)
                {
                    var za = new ZoneRecord { Kind = ScZoneType.AltoVolumen, Direction = direction >= 0 ? 1 : -1, Touches = bar.Index, CreatedAt = bar.StartStamp, Strength = 35,
                        High = bar.Tertiary, Low = bar.Secondary };
                    za.Notes.Add(StringResources.cM() + volumeRatio.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.cm());
                    if (volumeRatio >= 3.5) za.Strength += 15; else za.Strength += 5;
                    if (za.Low - za.High > 3.0 * avgSpan) za.Strength -= 10;
                    AddOrMerge(za, bar.Index);
                }
            }

            // Named levels inside a zone (within one tick) add a note and 5 strength, once each.
            if (levelLabels != null)
                foreach (var zone in _zones)
                {
                    if (zone.State == ScZoneState.Invalidada) continue;
                    foreach (KeyValuePair<string, double> level in levelLabels)
                        if (!double.IsNaN(level.Value) && level.Value >= zone.High - tick && level.Value <= zone.Low + tick && !zone.Notes.Contains(level.Key))
                        { zone.Notes.Add(level.Key); zone.Strength = Math.Min(100, zone.Strength + 5); }
                }

            var result = new ZoneSet();
            var supports = new List<ZoneRecord>(); var resistances = new List<ZoneRecord>();
            foreach (var zone in _zones)
            {
                if (zone.State == ScZoneState.Invalidada || zone.Relevance < _settings.LowScore) continue;
                double dist = bar.Quaternary > zone.Low ? (bar.Quaternary - zone.Low) / tick : (bar.Quaternary < zone.High ? (zone.High - bar.Quaternary) / tick : 0);
                if (dist > _settings.MaxAgeBars) continue;
                if (zone.High > bar.Quaternary) resistances.Add(zone); else supports.Add(zone);
            }
            // Nearest first on each side: supports by upper edge descending, resistances by lower
            // edge ascending; at most MaxOppositeSignals of each are listed.
            supports.Sort((u, v) => v.Low.CompareTo(u.Low));
            resistances.Sort((u, v) => u.High.CompareTo(v.High));
            for (int i = 0; i < supports.Count && i < _settings.MaxOppositeSignals; i++) result.Zones.Add(supports[i]);
            for (int i = 0; i < resistances.Count && i < _settings.MaxOppositeSignals; i++) result.Zones.Add(resistances[i]);
            if (supports.Count > 0) result.Previous = supports[0];
            if (resistances.Count > 0) result.Latest = resistances[0];

            foreach (var zone in result.Zones)
            {
                if (result.Strongest == null || zone.Relevance > result.Strongest.Relevance) result.Strongest = zone;
                bool inside = bar.Tertiary <= zone.Low && bar.Secondary >= zone.High;
                if (inside && zone.Relevance >= _settings.HighScore && zone.Kind != ScZoneType.Liquidez)
                    if (result.ActiveZone == null || zone.Relevance > result.ActiveZone.Relevance) result.ActiveZone = zone;
            }

            // ZoneCount is the reaction at the active zone: +1 or -1 when the bar closes with the
            // zone's side and leaves a tail of 40% of its range or closes beyond the zone.
            if (result.ActiveZone != null)
            {
                ZoneRecord current = result.ActiveZone;
                double fullSpan = bar.Secondary - bar.Tertiary;
                if (fullSpan > 0)
                {
                    double lowerTail = Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary;
                    double upperTail = bar.Secondary - Math.Max(bar.Primary, bar.Quaternary);
                    if (current.Direction > 0 && bar.Quaternary > bar.Primary && (lowerTail / fullSpan >= 0.4 || bar.Quaternary > current.Low)) result.ZoneCount = 1;
                    if (current.Direction < 0 && bar.Quaternary < bar.Primary && (upperTail / fullSpan >= 0.4 || bar.Quaternary < current.High)) result.ZoneCount = -1;
                }
            }
            return result;
        }

        private void DetectLiquidityZones(List<double[]> levels, double price, int index, DateTime time, int side, int currentBar)
        {
            double tolerance = _settings.MaxRisk * _settings.EntryRatio;
            levels.Add(new double[] { price, index, time.Ticks });
            levels.RemoveAll(level => currentBar - (int)level[1] > _settings.ScoreThreshold);
            for (int i = levels.Count - 2; i >= 0; i--)
            {
                if (Math.Abs(levels[i][0] - price) <= tolerance)
                {
                    double high = Math.Max(levels[i][0], price), low = Math.Min(levels[i][0], price);
                    var zone = new ZoneRecord { Kind = ScZoneType.Liquidez, Direction = side,
                        Touches = (int)levels[i][1], CreatedAt = new DateTime((long)levels[i][2]), Strength = 55 };
                    if (side < 0) { zone.High = low; zone.Low = high + tolerance * 0.5; }
                    else { zone.Low = high; zone.High = low - tolerance * 0.5; }
                    zone.Notes.Add((side < 0 ? StringResources.co() : StringResources.cO()) + StringResources.cP() + (Math.Abs(levels[i][0] - price) / _settings.EntryRatio).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.cp());
                    AddOrMerge(zone, currentBar);
                    return;
                }
            }
        }

        private void AddOrMerge(ZoneRecord zone, int index)
        {
            if (zone.Low <= zone.High) zone.Low = zone.High + _settings.EntryRatio;
            zone.Tests = index; zone.Retests = index;
            zone.State = ScZoneState.Fresca;
            zone.Recency = 10;
            zone.Strength = Math.Max(0, Math.Min(100, zone.Strength));
            foreach (var existing in _zones)
            {
                if (existing.State == ScZoneState.Invalidada || existing.Direction != zone.Direction ||
                    (existing.Kind == ScZoneType.Liquidez) != (zone.Kind == ScZoneType.Liquidez)) continue;
                double overlap = Math.Min(existing.Low, zone.Low) - Math.Max(existing.High, zone.High);
                double smaller = Math.Min(existing.Low - existing.High, zone.Low - zone.High);
                if (overlap > 0 && smaller > 0 && overlap / smaller > 0.5)
                {
                    if (zone.Strength > existing.Strength) { existing.Kind = zone.Kind; existing.Low = zone.Low; existing.High = zone.High; existing.Touches = Math.Min(existing.Touches, zone.Touches); }
                    existing.Strength = Math.Min(100, Math.Max(existing.Strength, zone.Strength) + 5);
                    foreach (var note in zone.Notes) if (!existing.Notes.Contains(note)) existing.Notes.Add(note);
                    existing.Retests = index; return;
                }
            }
            zone.Index = _nextZoneNumber++; _zones.Add(zone);
        }
    }
}

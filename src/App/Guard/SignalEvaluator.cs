/*
 * Scores one setup against an OpeningRangeAnalyzer snapshot and turns the result into an audit
 * row. Evaluate classifies the symbol and resolves a decision from category, snapshot label and
 * side. It then sets six pass/fail flags and adds six weighted point components plus a capped
 * penalty into a 0–100 score and grade. BuildRow takes the analyzer, the input and that
 * SignalScore and emits one text cell per column, using DetectPattern for one cell. Both methods
 * call analyzer.Finish() themselves rather than sharing a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources;

namespace App.Guard
{
    /// <summary>
    /// The score formula. Returns a component breakdown so the audit
    /// table can show every column without re-running.
    /// </summary>
    public static class SignalEvaluator
    {
        /// <summary>
        /// Used for every number written into a row, so cells do not depend on the machine culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Column titles for the audit table. BuildRow appends its cells in a fixed order, which
        /// has to line up with this array.
        /// </summary>
        public static readonly string[] Headers = new string[]
        {
            StringResources.StringAt6304(), StringResources.StringAt2828(), StringResources.StringAt6305(),
            StringResources.StringAt6306(), StringResources.StringAt6307(), StringResources.StringAt6308(),
            StringResources.StringAt6309(), StringResources.StringAt6310(), StringResources.StringAt6311(),
            StringResources.StringAt6312(), StringResources.StringAt6313(), StringResources.StringAt6314(),
            StringResources.StringAt6315(), StringResources.StringAt6316(), StringResources.StringAt6317(),
            StringResources.StringAt6318(), StringResources.StringAt6319(), StringResources.StringAt6320(),
            StringResources.StringAt6321(), StringResources.StringAt6322(), StringResources.StringAt6323(),
            StringResources.StringAt6324(), StringResources.StringAt6325(), StringResources.StringAt6326(),
            StringResources.StringAt6327(), StringResources.StringAt6328(), StringResources.StringAt6329(),
            StringResources.StringAt6330(), StringResources.StringAt6331(), StringResources.StringAt6332(),
            StringResources.StringAt6333(), StringResources.StringAt6334(), StringResources.StringAt3839(),
            StringResources.StringAt6335(), StringResources.StringAt3896(), StringResources.StringAt6336(),
            StringResources.StringAt6337(), StringResources.StringAt6338(), StringResources.StringAt6339(),
            StringResources.StringAt2076(), StringResources.StringAt6340(), StringResources.StringAt6341(),
            StringResources.StringAt6342(), StringResources.StringAt6343(), StringResources.StringAt6344(),
            StringResources.StringAt6345(), StringResources.StringAt6346(), StringResources.StringAt6347(),
            StringResources.StringAt6348(), StringResources.StringAt6349(), StringResources.StringAt6350(),
            StringResources.StringAt6351(), StringResources.StringAt6352(), StringResources.StringAt6353(),
            StringResources.StringAt6354(), StringResources.StringAt6355(), StringResources.StringAt6356(),
            StringResources.StringAt6357(), StringResources.StringAt6358(), StringResources.StringAt6359(),
            StringResources.StringAt6360(), StringResources.StringAt6361(), StringResources.StringAt6362(),
            StringResources.StringAt6363(), StringResources.StringAt6364(), StringResources.StringAt6365(),
            StringResources.StringAt6366(), StringResources.StringAt6367(), StringResources.StringAt2798(),
            StringResources.StringAt6368(), StringResources.StringAt6369(), StringResources.StringAt6370(),
            StringResources.StringAt6371(), StringResources.StringAt6372(), StringResources.StringAt6373(),
            StringResources.StringAt2876()
        };

        /// <summary>
        /// NaN maps to 0, so a missing input contributes no points instead of turning the whole
        /// score into NaN.
        /// </summary>
        private static double Clamp01(double x) => double.IsNaN(x) ? 0.0 : Math.Max(0.0, Math.Min(1.0, x));

        /// <summary>
        /// Tests run in a fixed order and the first match wins, so moving a block changes which
        /// category an overlapping symbol gets. A null symbol is replaced by a default resource
        /// string before testing.
        /// </summary>
        public static string ClassifySymbol(string symbol)
        {
            // Upper-casing with the invariant culture makes the test ignore the input's case and
            // the current culture.
            string raw = (symbol ?? StringResources.StringAt2()).ToUpperInvariant();

            if (raw.StartsWith(StringResources.StringAt6263()) || raw.StartsWith(StringResources.StringAt2105())
                || raw.Contains(StringResources.StringAt2754()) || raw.StartsWith(StringResources.StringAt6264()))
                return StringResources.StringAt6264();

            if (raw.StartsWith(StringResources.StringAt1950()) || raw.StartsWith(StringResources.StringAt2106())
                || raw.Contains(StringResources.StringAt4102()))
                return StringResources.StringAt6219();

            if (raw.StartsWith(StringResources.StringAt2101()) || raw.StartsWith(StringResources.StringAt2102())
                || raw.StartsWith(StringResources.StringAt5367()) || raw.Contains(StringResources.StringAt6265())
                || raw.Contains(StringResources.StringAt1350()))
                return StringResources.StringAt1045();

            if (raw.StartsWith(StringResources.StringAt2107()) || raw.Contains(StringResources.StringAt6266())
                || raw.StartsWith(StringResources.StringAt1397()))
                return StringResources.StringAt6267();

            if (raw.Contains(StringResources.StringAt823()))
                return StringResources.StringAt6268();

            if (raw.StartsWith(StringResources.StringAt1402()) || raw.Contains(StringResources.StringAt4678())
                || raw.Contains(StringResources.StringAt1402()))
                return StringResources.StringAt1402();

            if (raw.Contains(StringResources.StringAt6269()) || raw.StartsWith(StringResources.StringAt6270())
                || raw.StartsWith(StringResources.StringAt6271()) || raw.Contains(StringResources.StringAt6272())
                || raw.StartsWith(StringResources.StringAt5360()))
                return StringResources.StringAt6273();

            // This is the fallback when nothing matched. ResolveAction treats it the same way as
            // the category returned just above.
            return StringResources.StringAt6184();
        }

        /// <summary>
        /// Returns one of three decision strings. Evaluate treats StringAt3153 as the blocking
        /// decision and sets StructureOk false for it. StringAt6275 earns scaled trend points and
        /// StringAt6274 earns a flat 60 percent.
        /// </summary>
        public static string ResolveAction(string category, string trendState, int side)
        {
            // This state blocks before the category is looked at.
            if (trendState == StringResources.StringAt4003())
                return StringResources.StringAt3153();

            // Aligned means the state maps to a nonzero direction equal to side. For example,
            // direction 1 with side 1 is aligned, and direction 0 never is.
            int direction = TrendStates.ToDirection(trendState);
            bool aligned = direction != 0 && direction == side;
            bool isFirstState  = trendState == StringResources.StringAt5077();
            bool isSecondState = trendState == StringResources.StringAt5071();

            if (category == StringResources.StringAt6264()
                || category == StringResources.StringAt6219()
                || category == StringResources.StringAt1045())
            {
                // The first group never blocks; alignment only chooses between full and reduced
                // points.
                return aligned ? StringResources.StringAt6275() : StringResources.StringAt6274();
            }

            if (category == StringResources.StringAt6184() || category == StringResources.StringAt6273())
            {
                // The two named states always block here. Otherwise only an aligned state passes.
                if (isFirstState || isSecondState) return StringResources.StringAt3153();
                return aligned ? StringResources.StringAt6275() : StringResources.StringAt3153();
            }

            if (category == StringResources.StringAt6267() || category == StringResources.StringAt6268())
            {
                // This is the reverse of the group above: these categories pass, at reduced
                // points, only in the two named states.
                return (isFirstState || isSecondState) ? StringResources.StringAt6274() : StringResources.StringAt3153();
            }

            // Here the two states diverge: the second blocks and the first passes at reduced
            // points.
            if (category == StringResources.StringAt1402())
            {
                if (isSecondState) return StringResources.StringAt3153();
                if (isFirstState)  return StringResources.StringAt6274();
                return aligned ? StringResources.StringAt6275() : StringResources.StringAt3153();
            }

            // A category not handled above passes at reduced points.
            return StringResources.StringAt6274();
        }

        /// <summary>
        /// Fills the gate flags before the point components, because TrendPoints depends on
        /// Decision and MomentumPoints on VolumeOk. The grade downgrade, reasons, NeedsReview,
        /// Strength and Hint all read values set earlier, so the order of steps matters.
        /// foreignRisk both clears TimingOk and adds a penalty.
        /// </summary>
        public static SignalScore Evaluate(OpeningRangeAnalyzer analyzer, SignalInput input, ScoreSettings settings, bool foreignRisk)
        {
            var sb = new SignalScore();
            Snapshot snap = analyzer.Finish();
            int side = input.Side;
            string favoured = side > 0 ? StringResources.StringAt162() : StringResources.StringAt161();

            // Prefers a positive BidValue and otherwise uses four times MidValue. Example:
            // BidValue NaN and MidValue 2.5 give 10. Both missing give NaN.
            double targetDist = (!double.IsNaN(snap.BidValue) && snap.BidValue > 0) ? snap.BidValue
                              : (!double.IsNaN(snap.MidValue) ? 4.0 * snap.MidValue : double.NaN);

            sb.Category   = ClassifySymbol(input.RawTrend);
            sb.Instrument = snap.Label;
            sb.Decision   = ResolveAction(sb.Category, snap.Label, side);
            sb.StructureOk = sb.Decision != StringResources.StringAt3153();

            PriceZone zone = double.IsNaN(input.Level) ? null : analyzer.FindNearestLevel(input.Level, side, targetDist);
            // Searches a window of a quarter targetDist on each side of Level. Example: Level 100
            // and targetDist 8 search 98 to 102. A NaN Level or targetDist gives false.
            bool hasSignal = !double.IsNaN(input.Level) && !double.IsNaN(targetDist)
                             && analyzer.HasSignal(side, input.Level - 0.25 * targetDist, input.Level + 0.25 * targetDist);

            // A found zone takes precedence over the plain signal. The fallback fills fixed
            // values, including Proximity 50.
            if (zone != null)
            {
                sb.Anchor    = zone.Label;
                // Bar indexes of 1440 or more are shown as a fixed label instead of a number with
                // a suffix.
                sb.Age       = zone.createdBarIndex >= 1440 ? StringResources.StringAt3325() : zone.createdBarIndex + StringResources.StringAt1802();
                sb.Detail    = zone.Kind + StringResources.StringAt173() + zone.touchCount;
                sb.Proximity = zone.peakExcursion;
                sb.Origin    = zone.Description;
            }
            else if (hasSignal)
            {
                sb.Anchor    = StringResources.StringAt6219();
                sb.Age       = StringResources.StringAt6276();
                sb.Detail    = StringResources.StringAt4232();
                sb.Proximity = 50.0;
                sb.Origin    = StringResources.StringAt6277();
            }

            // The first category passes outright. Others need Proximity of at least 40, so a setup
            // with neither zone nor signal keeps NaN and fails.
            sb.TrendOk = sb.Category == StringResources.StringAt6264() || (!double.IsNaN(sb.Proximity) && sb.Proximity >= 40.0);
            sb.TrendState = analyzer.GetStatus(side, snap.Time);
            sb.VolumeOk = analyzer.HasRecentSignal(side, snap.Time);

            IndicatorReading reading = snap.Config;
            bool available = reading.Available;
            // Opposed means the reading is available, its bias names the other side, and Atr is at
            // least 60. Momentum fails only when all three hold.
            bool opposed = available
                           && reading.Bias == (side > 0 ? StringResources.StringAt161() : StringResources.StringAt162())
                           && reading.Atr >= 60.0;
            sb.MomentumOk  = !opposed;
            // Starts true when there is no reading or the bias is the neutral value. The grade
            // downgrade below can also set it.
            sb.Unconfirmed = !available || reading.Bias == StringResources.StringAt186();
            sb.SpreadOk    = input.IsEnabled;
            sb.TimingOk    = !foreignRisk;

            // Full-trend decisions earn between half and all of PrimaryWeight. Example: Open 80
            // with weight 20 gives 20 × 0.9 = 18. A reduced decision gets 12 and a blocked one
            // gets 0.
            double trendFactor = snap.Open / 100.0;
            sb.TrendPoints = sb.Decision == StringResources.StringAt6275() ? settings.PrimaryWeight * (0.5 + 0.5 * trendFactor)
                           : sb.Decision == StringResources.StringAt6274() ? settings.PrimaryWeight * 0.6
                           : 0.0;

            // Example: Proximity 50 with weight 20 gives 10. Values of 100 or more earn the full
            // weight.
            sb.LevelPoints = double.IsNaN(sb.Proximity) ? 0.0 : settings.SecondaryWeight * Clamp01(sb.Proximity / 100.0);

            double strength = analyzer.Context.ComputeStrengthScore(side);
            // Two thirds comes from strength and one third from VolumeOk. Example: strength 60 and
            // VolumeOk with weight 15 give 15 × (0.4 + 0.333) = 11.
            sb.MomentumPoints = settings.TertiaryWeight
                                * ((double.IsNaN(strength) ? 0.0 : 2.0 / 3.0 * Clamp01(strength / 100.0))
                                   + (sb.VolumeOk ? 1.0 / 3.0 : 0.0));

            // Missing or neutral bias earns half. A favoured bias scales up toward full and any
            // other bias scales down toward zero with Atr. Example: opposing Atr 60 gives 20 × 0.5
            // × 0.4 = 4.
            if (!available)
                sb.StructurePoints = settings.StructureWeight * 0.5;
            else if (reading.Bias == favoured)
                sb.StructurePoints = settings.StructureWeight * (0.5 + 0.5 * Clamp01(reading.Atr / 100.0));
            else if (reading.Bias == StringResources.StringAt186())
                sb.StructurePoints = settings.StructureWeight * 0.5;
            else
                sb.StructurePoints = settings.StructureWeight * 0.5 * (1.0 - Clamp01(reading.Atr / 100.0));

            // More confirmations earn fewer points. With no confirmations, a zone's touch count is
            // used, so 0 touches earn full and 3 or more earn 10 percent. Without a zone, half is
            // earned.
            if (input.ConfirmCount == 1)
                sb.StopPoints = settings.StopWeight;
            else if (input.ConfirmCount == 2)
                sb.StopPoints = settings.StopWeight * 0.6;
            else if (input.ConfirmCount >= 3)
                sb.StopPoints = settings.StopWeight * 0.2;
            else if (zone != null)
                sb.StopPoints = settings.StopWeight * (zone.touchCount == 0 ? 1.0
                                                     : zone.touchCount == 1 ? 0.7
                                                     : zone.touchCount == 2 ? 0.4
                                                     : 0.1);
            else
                sb.StopPoints = settings.StopWeight * 0.5;

            // A distance of 3 or more earns the full weight. Example: 1.5 earns half, and NaN
            // earns none.
            sb.DistancePoints = double.IsNaN(input.Distance) ? 0.0 : settings.DistanceWeight * Clamp01(input.Distance / 3.0);

            // The raw penalty ranges from 0 to 20 in steps of 5 or 10. It is capped by MaxPenalty
            // and stored as a negative number.
            double penalty = 0.0;
            if (foreignRisk) penalty += 10.0;
            if (!double.IsNaN(snap.CloseValue) && snap.CloseValue >= settings.FitThreshold) penalty += 5.0;
            if (snap.Label == StringResources.StringAt5071()) penalty += 5.0;
            sb.PenaltyPoints = -Math.Min(settings.MaxPenalty, penalty);

            // The sum is clamped to 0–100 and rounded to one decimal before grading, so grade
            // thresholds compare the rounded value.
            double s = sb.TrendPoints + sb.LevelPoints + sb.MomentumPoints + sb.StructurePoints
                     + sb.StopPoints + sb.DistancePoints + sb.PenaltyPoints;
            sb.Score = Math.Round(Math.Max(0, Math.Min(100, s)), 1);

            if (sb.Score >= 75)      sb.Grade = StringResources.StringAt6243();
            else if (sb.Score >= 60) sb.Grade = StringResources.StringAt2375();
            else if (sb.Score >= 45) sb.Grade = StringResources.StringAt2019();
            else                     sb.Grade = StringResources.StringAt4003();

            // A top grade drops one step unless a reading exists and its bias favours the side.
            // Unconfirmed is then forced true.
            if (sb.Grade == StringResources.StringAt6243() && settings.DowngradeUnconfirmed
                && (!available || reading.Bias != favoured))
            {
                sb.Grade = StringResources.StringAt2375();
                sb.Unconfirmed = true;
            }

            // Reasons are listed in gate order. The spread reason uses the caller's Comment when
            // one is given.
            var reasons = new List<string>();
            if (!sb.StructureOk)
                reasons.Add(StringResources.StringAt6278() + snap.Label + StringResources.StringAt6279() + sb.Category);
            if (!sb.TrendOk)
                reasons.Add(StringResources.StringAt6280());
            if (!sb.VolumeOk)
                reasons.Add(StringResources.StringAt6281());
            if (!sb.MomentumOk)
                reasons.Add(StringResources.StringAt6282());
            if (!sb.SpreadOk)
                reasons.Add(string.IsNullOrEmpty(input.Comment) ? StringResources.StringAt6283() : input.Comment);
            if (!sb.TimingOk)
                reasons.Add(StringResources.StringAt6238());
            sb.Reasons = string.Join(StringResources.StringAt748(), reasons.ToArray());

            // Only enabled setups can need review. A disabled input fails SpreadOk but is not
            // flagged.
            sb.NeedsReview = input.IsEnabled && !sb.PassesAll;

            // Only this category gets a Strength label; others keep the default.
            if (sb.Category == StringResources.StringAt1402())
            {
                sb.Strength = sb.PassesAll ? StringResources.StringAt6286()
                            : input.IsRecovering ? StringResources.StringAt6285()
                            : StringResources.StringAt6284();
            }

            // Confirmations take priority for the hint, then an exact trend state, then a state
            // prefix. TrendState comes from analyzer.GetStatus; a null value from it would make
            // StartsWith throw.
            if (input.ConfirmCount > 0)
                sb.Hint = StringResources.StringAt6290() + input.ConfirmCount;
            else if (sb.TrendState == StringResources.StringAt1941())
                sb.Hint = StringResources.StringAt6289();
            else if (sb.TrendState.StartsWith(StringResources.StringAt1940()))
                sb.Hint = StringResources.StringAt6288();
            else
                sb.Hint = StringResources.StringAt6287();

            return sb;
        }

        /// <summary>
        /// NaN and infinities become the default resource string. The default pattern keeps up to
        /// three decimals, so 1.23456 becomes "1.235".
        /// </summary>
        private static string Format(double value, string format = "0.###")
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return StringResources.StringAt2();
            return value.ToString(format, Invariant);
        }

        private static string FormatFlag(bool value)
        {
            return value ? StringResources.StringAt139() : StringResources.StringAt138();
        }

        /// <summary>
        /// Applied to every cell, with null turned into the default string, so a cell's content
        /// can't contain the character sequence the table treats specially.
        /// </summary>
        private static string Sanitize(string value)
        {
            return (value ?? StringResources.StringAt2()).Replace(StringResources.StringAt135(), StringResources.StringAt140());
        }

        /// <summary>
        /// Builds one cell per audit column in a fixed order. Snapshot, event, zone, swing and
        /// indicator cells are followed by the SignalScore breakdown, and each cell passes through
        /// Sanitize. sb must come from Evaluate for the same analyzer and input, or the cells will
        /// not agree with each other.
        /// </summary>
        public static string[] BuildRow(OpeningRangeAnalyzer analyzer, SignalInput input, SignalScore sb)
        {
            Snapshot snap = analyzer.Finish();
            int side = input.Side;
            string empty = StringResources.StringAt2();
            string twoPlaces = StringResources.StringAt5921();
            string pointsFormat = StringResources.StringAt150();
            var row = new List<string>();

            // Unlike Evaluate, there is no fallback to four times MidValue: this is NaN whenever
            // BidValue is missing or not positive.
            double targetDist = (!double.IsNaN(snap.BidValue) && snap.BidValue > 0) ? snap.BidValue : double.NaN;
            // Span is the absolute gap between Level and Target. It is NaN if either is missing.
            double span = (!double.IsNaN(input.Level) && !double.IsNaN(input.Target))
                ? Math.Abs(input.Level - input.Target)
                : double.NaN;

            // Market snapshot
            row.Add(StringResources.StringAt6291());
            row.Add(snap.Label);
            row.Add(Format(snap.Open, StringResources.StringAt138()));
            row.Add(snap.Code);
            row.Add(Format(snap.OpenValue, twoPlaces));
            row.Add(Format(snap.High, twoPlaces));
            row.Add(Format(snap.HighValue, twoPlaces));
            row.Add(snap.Source);
            row.Add(snap.Target);
            row.Add(snap.Region);
            row.Add(Format(snap.Low, twoPlaces));
            // A negative index is written as an empty cell.
            row.Add(snap.Index < 0 ? empty : snap.Index.ToString(Invariant));
            row.Add(snap.Status);
            row.Add(snap.Owner);
            // Appends one suffix for positive Kind and another for negative Kind; zero adds
            // nothing.
            string kindSuffix = snap.Kind > 0 ? StringResources.StringAt6093()
                              : snap.Kind < 0 ? StringResources.StringAt6094()
                              : empty;
            row.Add(snap.Group + kindSuffix);
            row.Add(Format(snap.CloseValue, twoPlaces));
            row.Add(Format(snap.Volume, twoPlaces));
            row.Add(Format(snap.VolumeValue, twoPlaces));
            row.Add(snap.Primary != null ? snap.Primary.Text : empty);
            row.Add(snap.Primary != null ? Format(snap.Primary.NormalizedDistance(snap.Mid, targetDist), twoPlaces) : empty);
            row.Add(snap.Secondary != null ? snap.Secondary.Text : empty);
            row.Add(snap.Secondary != null ? Format(snap.Secondary.NormalizedDistance(snap.Mid, targetDist), twoPlaces) : empty);

            // Event counts over the last 30 minutes
            int withSide = analyzer.CountEvents(snap.Time, 30, side > 0 ? StringResources.StringAt6236() : StringResources.StringAt6234())
                         + analyzer.CountEvents(snap.Time, 30, side > 0 ? StringResources.StringAt6237() : StringResources.StringAt6235());
            int againstSide = analyzer.CountEvents(snap.Time, 30, side > 0 ? StringResources.StringAt6234() : StringResources.StringAt6236());
            row.Add(FormatFlag(withSide + againstSide > 0));
            string sameLabel = side > 0 ? StringResources.StringAt6292() : StringResources.StringAt6293();
            string otherLabel = side > 0 ? StringResources.StringAt6293() : StringResources.StringAt6292();
            // A with-side event takes precedence when both kinds occurred.
            row.Add(withSide > 0 ? sameLabel : againstSide > 0 ? otherLabel : empty);
            row.Add(empty);

            // Zone on the setup's side
            ZoneCollection sideZones = side > 0 ? snap.Primary : snap.Secondary;
            row.Add(sideZones != null ? sideZones.Text : empty);
            // span must be positive to divide by it. Example: referencePrice 105, Level 100 and
            // span 10 give 0.50.
            bool canMeasure = sideZones != null && !double.IsNaN(span) && span > 0 && !double.IsNaN(input.Level);
            row.Add(canMeasure ? Format(Math.Abs(sideZones.referencePrice - input.Level) / span, twoPlaces) : empty);
            row.Add(sb.Anchor);
            row.Add(sb.Age);
            row.Add(sb.Detail);
            row.Add(Format(sb.Proximity, twoPlaces));
            row.Add(input.ConfirmCount > 0 ? input.ConfirmCount.ToString(Invariant) : empty);

            // Picks the rank-1 flagged zone in the setup's direction with the highest confidence.
            // Its height divided by MidValue fills the next cell.
            ZoneSummary best = snap.Trades
                .Where(t => t.zoneRank == 1 && t.Zone.Direction == side && t.isFlagged)
                .OrderByDescending(t => t.confidence)
                .FirstOrDefault();
            row.Add(best != null && snap.MidValue > 0 ? Format((best.Zone.Top - best.Zone.Bottom) / snap.MidValue, twoPlaces) : empty);
            row.Add(empty);

            // Swing context
            double strength = analyzer.Context.ComputeStrengthScore(side);
            // Strength is recomputed here rather than copied from the SignalScore.
            row.Add(Format(strength, StringResources.StringAt138()));
            Signal shortSignal = analyzer.Context.fastAverage.LastSignal;
            Signal midSignal = analyzer.Context.midAverage.LastSignal;
            // Each text records whether the swing's last signal agrees with the side. A different
            // label is used when there is no signal.
            string midText = midSignal != null
                ? StringResources.StringAt6295() + midSignal.Label
                  + (midSignal.Direction == side ? StringResources.StringAt6297() : StringResources.StringAt6296())
                : StringResources.StringAt6294();
            string shortText = shortSignal != null
                ? StringResources.StringAt6299() + shortSignal.Label
                  + (shortSignal.Direction == side ? StringResources.StringAt6297() : StringResources.StringAt6296())
                : StringResources.StringAt6298();
            row.Add(midText + StringResources.StringAt141() + shortText);
            row.Add(sb.TrendState);

            // Indicator reading
            IndicatorReading reading = snap.Config;
            // Text fields of an unavailable reading show this label instead of their content.
            string notAvailable = StringResources.StringAt6176();
            row.Add(Format(reading.Open, StringResources.StringAt138()));
            row.Add(Format(reading.High, StringResources.StringAt137()));
            row.Add(Format(reading.Low, StringResources.StringAt138()));
            row.Add(Format(reading.Close, StringResources.StringAt137()));
            row.Add(reading.Available ? reading.Phase : notAvailable);
            row.Add(reading.Regime);
            row.Add(reading.Session);
            row.Add(reading.Available ? reading.Trend : notAvailable);
            row.Add(Format(reading.Vwap, StringResources.StringAt137()));
            row.Add(reading.Available ? reading.Momentum : notAvailable);
            row.Add(reading.Bias);
            row.Add(Format(reading.Atr, StringResources.StringAt138()));
            row.Add(reading.Status);
            row.Add(Format(reading.Rsi, StringResources.StringAt137()));

            // Score breakdown
            row.Add(sb.Category);
            row.Add(sb.Decision);
            row.Add(FormatFlag(sb.StructureOk));
            row.Add(FormatFlag(sb.TrendOk));
            row.Add(FormatFlag(sb.VolumeOk));
            row.Add(FormatFlag(sb.MomentumOk));
            row.Add(FormatFlag(sb.TimingOk));
            row.Add(Format(sb.Score, twoPlaces));
            row.Add(Format(sb.TrendPoints, pointsFormat));
            row.Add(Format(sb.LevelPoints, pointsFormat));
            row.Add(Format(sb.MomentumPoints, pointsFormat));
            row.Add(Format(sb.StructurePoints, pointsFormat));
            row.Add(Format(sb.StopPoints, pointsFormat));
            row.Add(Format(sb.DistancePoints, pointsFormat));
            row.Add(Format(sb.PenaltyPoints, pointsFormat));
            row.Add(sb.Grade);
            row.Add(sb.Rank > 0 ? sb.Rank.ToString(Invariant) : empty);
            row.Add(sb.Reasons);
            row.Add(FormatFlag(sb.NeedsReview));
            row.Add(FormatFlag(sb.Unconfirmed));
            row.Add(sb.Strength);
            row.Add(sb.Hint);
            row.Add(DetectPattern(analyzer, input));
            // The span is expressed in MidValue units. The cell is left empty when span is NaN or
            // MidValue is not positive.
            row.Add(!double.IsNaN(span) && snap.MidValue > 0 ? Format(span / snap.MidValue, StringResources.StringAt137()) : empty);
            row.Add(analyzer.JoinEvents(5));

            // Sanitize runs on every cell only after the whole row is built.
            return row.Select(Sanitize).ToArray();
        }

        /// <summary>
        /// Returns the first matching pattern label in priority order. Checks are: a key-kind level
        /// within 3 tolerances of Target, then a same-direction zone edge within 2 tolerances, then
        /// recent pivots on the fast swing and then the mid swing. A fixed default is returned if
        /// none match.
        /// </summary>
        public static string DetectPattern(OpeningRangeAnalyzer analyzer, SignalInput input)
        {
            if (double.IsNaN(input.Target))
                return StringResources.StringAt2();

            // MidValue is the scale, with four times MinZoneWidth as a fallback. Tolerance is the
            // larger of 2 × MinZoneWidth and 15 percent of that. Example: MinZoneWidth 0.25 and
            // MidValue 4 give max(0.5, 0.6) = 0.6.
            double reference = double.IsNaN(analyzer.currentSnapshot.MidValue)
                ? 4.0 * analyzer.MinZoneWidth
                : analyzer.currentSnapshot.MidValue;
            double tolerance = Math.Max(2.0 * analyzer.MinZoneWidth, 0.15 * reference);

            // Looks at the last 12 pivots at most: highs for short setups and lows for long ones.
            // Slower swings with a larger Period allow a wider match.
            Func<SwingAnalyzer, bool> matchesRecentBars = swing =>
                swing.Pivots
                    .Skip(Math.Max(0, swing.Pivots.Count - 12))
                    .Any(pivot => pivot.IsHigh == (input.Side < 0)
                                  && Math.Abs(pivot.Price - input.Target)
                                     <= tolerance + 2.0 * analyzer.MinZoneWidth * swing.Period);

            foreach (PriceZone zone in analyzer.levels.Values)
            {
                // Only two level kinds count. The first one within reach returns, so map order
                // decides between ties.
                bool isKeyKind = zone.Kind == StringResources.StringAt6225() || zone.Kind == StringResources.StringAt6191();
                if (isKeyKind && Math.Abs(zone.Mid - input.Target) <= 3.0 * tolerance)
                    return StringResources.StringAt6300();
            }

            SwingAnalyzer[] swings = { analyzer.Context.midAverage, analyzer.Context.slowAverage };
            foreach (SwingAnalyzer swing in swings)
            {
                foreach (Zone2 zone in swing.Zones)
                {
                    if (zone.Direction != input.Side) continue;
                    // Long setups compare the zone bottom and short setups the top, and only zones
                    // in the setup's direction are checked.
                    double edge = input.Side > 0 ? zone.Bottom : zone.Top;
                    if (Math.Abs(edge - input.Target) <= 2.0 * tolerance)
                        return StringResources.StringAt6301();
                }
            }

            if (matchesRecentBars(analyzer.Context.fastAverage))
                return StringResources.StringAt6302();
            if (matchesRecentBars(analyzer.Context.midAverage))
                return StringResources.StringAt6303();
            return StringResources.StringAt4758();
        }
    }
}

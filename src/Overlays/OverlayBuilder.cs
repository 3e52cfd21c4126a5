/*
 * Turns position and order state into display text. OverlayBuilder.Fill reads an OverlayRequest
 * and chooses the planned or the live quantity and entry. It writes the position, price, risk, P&L
 * and mismatch fields of OverlayLabels, using the request's PositionMath to price the stop.
 * ChangeSummaryBuilder.Build totals units per tag from price levels, compares them with expected
 * counts, appends active notices and returns a ChangeSummary whose title reflects whether any
 * notice looked like a warning. PreviewLayout derives a preview width from its base width unless
 * an override is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Overlays
{
    /// <summary>
    /// Input for OverlayBuilder.Fill. NaN prices mean unknown, and the planned quantity and price
    /// replace the live ones when IsPlanned is set.
    /// </summary>
    public sealed class OverlayRequest
    {
        public bool IsPlanned;
        public int PlannedQuantity;
        public int Quantity;
        public bool IsActive;
        public Trading.PositionMath Calculator;
        public string Status = Resources.StringResources.B();
        public string Symbol = Resources.StringResources.B();
        public string DisplayName = Resources.StringResources.B();
        public double PlannedPrice = double.NaN;
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public double TargetPrice = double.NaN;
        public double LastPrice = double.NaN;
        /// <summary>
        /// Defaults of 20 per point and 0.25 per tick apply when the caller sets nothing.
        /// </summary>
        public double PointValue = 20.0;
        public double TickSize = 0.25;
    }

    public static class OverlayBuilder
    {
        public static void Fill(OverlayLabels labels, OverlayRequest request)
        {
            // A plan uses its planned price only when it has a non-zero quantity and the price is
            // known. For example, planned 2 at NaN falls back to EntryPrice.
            int quantity = request.IsPlanned ? request.PlannedQuantity : request.Quantity;
            double entry = request.IsPlanned && request.PlannedQuantity != 0 && !double.IsNaN(request.PlannedPrice) ? request.PlannedPrice : request.EntryPrice;
            string name = string.IsNullOrEmpty(request.DisplayName) ? request.Symbol : request.DisplayName;
            // Cleared first so that text from an earlier call does not linger when no mismatch is
            // found.
            labels.MismatchText = Resources.StringResources.B();
            // Flat case: the position fields are emptied, and the idle line is built from the
            // active flag, the status (or a fallback when the status is empty) and the name.
            if (quantity == 0)
            {
                labels.HasPosition = false;
                labels.PositionText = Resources.StringResources.B();
                labels.PriceText = labels.RiskText = labels.PnlText = Resources.StringResources.B();
                labels.IdleText = (request.IsActive ? Resources.StringResources.bag() : Resources.StringResources.avS())
                    + Resources.StringResources.a()
                    + (string.IsNullOrEmpty(request.Status) ? Resources.StringResources.baH() : request.Status)
                    + Resources.StringResources.a() + name;
                labels.PositionColor = request.IsActive ? VelneFenLib.MCEPro.MpOverlayColor.Text : VelneFenLib.MCEPro.MpOverlayColor.Muted;
                // A plan that is flat while the account still holds Quantity is reported as a
                // mismatch.
                if (request.IsPlanned && request.Quantity != 0)
                {
                    labels.MismatchText = Resources.StringResources.bah() + Math.Abs(request.Quantity) + Resources.StringResources.Bs() + request.Symbol + Resources.StringResources.baI() + name;
                }
                return;
            }

            int sign = quantity > 0 ? 1 : -1;
            int size = Math.Abs(quantity);
            // A non-positive tick size falls back to 0.25, as in TakeProfitPlanner.
            double tick = request.TickSize > 0.0 ? request.TickSize : 0.25;
            labels.HasPosition = true;
            labels.IdleText = Resources.StringResources.B();
            labels.PositionText = (sign > 0 ? Resources.StringResources.awu() : Resources.StringResources.awU()) + size + Resources.StringResources.Bs() + name;
            labels.PositionColor = sign > 0 ? VelneFenLib.MCEPro.MpOverlayColor.Allowed : VelneFenLib.MCEPro.MpOverlayColor.Blocked;
            // A NaN target is shown as placeholder text instead of a formatted price.
            labels.PriceText = Resources.StringResources.bai() + Trading.NumberFormat.FormatToTick(entry, tick)
                + Resources.StringResources.baJ() + Trading.NumberFormat.FormatToTick(request.StopPrice, tick)
                + Resources.StringResources.baj() + (double.IsNaN(request.TargetPrice) ? Resources.StringResources.It() : Trading.NumberFormat.FormatToTick(request.TargetPrice, tick));

            double shortfall = double.NaN;
            double surplus = double.NaN;
            if (request.Calculator != null && !double.IsNaN(entry))
            {
                // Models the whole position as one lot of the full size at the entry price, and
                // lets the calculator price it against the stop and target. An invalid outcome
                // leaves both surplus and shortfall as NaN.
                var lots = new List<Trading.PositionLot>();
                lots.Add(new Trading.PositionLot
                {
                    Strategy = Resources.StringResources.tC(),
                    Symbol = request.Symbol,
                    PointValue = request.PointValue,
                    TickSize = tick,
                    Quantity = size,
                    InitialQuantity = size,
                    EntryPrice = entry,
                });
                var outcome = request.Calculator.Evaluate(lots, sign, request.StopPrice, request.TargetPrice, (Trading.Position2)null);
                if (outcome.IsValid)
                {
                    // A protected outcome reports its surplus, otherwise its shortfall, so at most
                    // one of the two is set.
                    if (outcome.Protected)
                    {
                        surplus = outcome.Surplus;
                    }
                    else
                    {
                        shortfall = outcome.Shortfall;
                    }
                }
            }
            // With no surplus, the shortfall line is shown, with a placeholder when the shortfall
            // is unknown.
            labels.RiskText = !double.IsNaN(surplus)
                ? Resources.StringResources.bak() + ValueFormatter.FormatValue(surplus) + Resources.StringResources.aM() + ValueFormatter.FormatCount(size) + Resources.StringResources.aN()
                : Resources.StringResources.baK() + (double.IsNaN(shortfall) ? Resources.StringResources.It() : ValueFormatter.FormatValue(shortfall)) + Resources.StringResources.aM() + ValueFormatter.FormatCount(size) + Resources.StringResources.aN();

            if (!double.IsNaN(request.LastPrice) && !double.IsNaN(entry))
            {
                // A positive move means profit for either side. For example, short 2 at 5000 with
                // last 4990 and 20 per point gives a move of 10, pnl 400 and 40 ticks at 0.25.
                double move = (request.LastPrice - entry) * sign;
                double pnl = move * request.PointValue * size;
                double ticks = move / tick;
                labels.PnlText = Resources.StringResources.baL() + ValueFormatter.FormatPlain(pnl) + Resources.StringResources.a() + Trading.NumberFormat.FormatSignedRounded(ticks) + Resources.StringResources.df();
                // Amounts within ±0.004 count as flat and stay muted.
                labels.PnlColor = pnl > 0.004
                    ? VelneFenLib.MCEPro.MpOverlayColor.Allowed
                    : pnl < -0.004 ? VelneFenLib.MCEPro.MpOverlayColor.Blocked : VelneFenLib.MCEPro.MpOverlayColor.Muted;
            }
            else
            {
                labels.PnlText = Resources.StringResources.bal();
                labels.PnlColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
            }

            // Any difference counts, including opposite signs such as planned 2 against live -2.
            // Positive quantities get an extra prefix string, while negatives carry their own
            // minus sign.
            if (request.IsPlanned && request.PlannedQuantity != request.Quantity)
            {
                labels.MismatchText = Resources.StringResources.baM()
                    + (request.PlannedQuantity > 0 ? Resources.StringResources.HK() : Resources.StringResources.B()) + request.PlannedQuantity
                    + Resources.StringResources.Bs() + request.Symbol + Resources.StringResources.bam()
                    + (request.Quantity > 0 ? Resources.StringResources.HK() : Resources.StringResources.B()) + request.Quantity
                    + Resources.StringResources.baN();
            }
        }

        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Build lists a notice only while IsActive is true and its symbol passes the filter.
    /// </summary>
    public sealed class Notice
    {
        public string Text = Resources.StringResources.B();
        public string Symbol = Resources.StringResources.B();
        public bool IsActive = true;
    }

    /// <summary>
    /// Result of ChangeSummaryBuilder.Build. Title and Details keep their initial values unless
    /// HasChanges is true.
    /// </summary>
    public sealed class ChangeSummary
    {
        public bool HasChanges;
        public bool HasWarning;
        public string Title = Resources.StringResources.B();
        public string Details = Resources.StringResources.B();
        public string Note = Resources.StringResources.B();
        /// <summary>
        /// Holds one entry per non-zero difference, then one per listed notice. Details joins them.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
    }

    public static class ChangeSummaryBuilder
    {
        /// <summary>
        /// Text counts as a warning if it starts with the first prefix string compared ordinally,
        /// or with any WarningPrefixes entry ignoring case. Null or empty text is never a warning.
        /// </summary>
        public static bool IsWarningSymbol(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            if (text.StartsWith(Resources.StringResources.PE(), StringComparison.Ordinal))
            {
                return true;
            }
            foreach (var prefix in WarningPrefixes)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static ChangeSummary Build(IList<PriceLevel> levels, IDictionary<string, int> expected, IList<Notice> notices, ICollection<string> symbols)
        {
            var summary = new ChangeSummary();
            var totals = new Dictionary<string, int>();
            // Sums Units per Tag. Null levels are skipped, and a null symbols set lets every tag
            // count.
            if (levels != null)
            {
                foreach (var level in levels)
                {
                    if (level == null)
                    {
                        continue;
                    }
                    if (symbols == null || symbols.Contains(level.Tag))
                    {
                        int current;
                        // TryGetValue leaves current at 0 for a tag not yet seen.
                        totals.TryGetValue(level.Tag, out current);
                        totals[level.Tag] = current + level.Units;
                    }
                }
            }

            // Keys are the union of counted tags and expected tags. Expected tags are not filtered
            // by symbols, so an expected tag with no levels is compared against 0.
            var keys = new List<string>(totals.Keys);
            if (expected != null)
            {
                foreach (var key in expected.Keys)
                {
                    if (!keys.Contains(key))
                    {
                        keys.Add(key);
                    }
                }
            }
            // The ordinal sort keeps the line order stable between calls.
            keys.Sort(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                int actual;
                totals.TryGetValue(key, out actual);
                int target;
                if (expected == null || !expected.TryGetValue(key, out target))
                {
                    target = 0;
                }
                // Actual minus expected. For example, 3 counted against 5 expected gives -2, and
                // equal counts add no line.
                int difference = actual - target;
                if (difference != 0)
                {
                    summary.Lines.Add(Resources.StringResources.ban()
                        + (difference > 0 ? Resources.StringResources.HK() : Resources.StringResources.B()) + difference
                        + Resources.StringResources.Bs() + key + Resources.StringResources.BBs()
                        + (actual > 0 ? Resources.StringResources.HK() : Resources.StringResources.B()) + actual
                        + Resources.StringResources.BNo()
                        + (target > 0 ? Resources.StringResources.HK() : Resources.StringResources.B()) + target
                        + Resources.StringResources.aN());
                }
            }

            if (notices != null)
            {
                foreach (var notice in notices)
                {
                    // Lists only notices whose text fails Order2.HasTagPrefix and whose symbol
                    // passes the filter.
                    if (notice != null && notice.IsActive && !Trading.Order2.HasTagPrefix(notice.Text))
                    {
                        if (symbols == null || symbols.Contains(notice.Symbol))
                        {
                            if (IsWarningSymbol(notice.Text))
                            {
                                summary.HasWarning = true;
                            }
                            summary.Lines.Add(Resources.StringResources.baO() + (string.IsNullOrEmpty(notice.Text) ? Resources.StringResources.bao() : notice.Text) + Resources.StringResources.BMc() + notice.Symbol);
                        }
                    }
                }
            }

            // Title and Details are built only when at least one line exists. The middle of the
            // title depends on HasWarning.
            summary.HasChanges = summary.Lines.Count > 0;
            if (summary.HasChanges)
            {
                summary.Details = string.Join(Resources.StringResources.a(), summary.Lines.ToArray());
                summary.Title = Resources.StringResources.baP() + (summary.HasWarning ? Resources.StringResources.baQ() : Resources.StringResources.bap()) + Resources.StringResources.baq();
            }
            return summary;
        }

        public static readonly string[] WarningPrefixes = new string[] { Resources.StringResources.arF(), Resources.StringResources.arS() };
    }

    public sealed class PreviewLayout
    {
        public float PreviewWidth
        {
            get
            {
                if (!float.IsNaN(WidthOverride))
                {
                    return WidthOverride;
                }
                // Without an override, the width is BaseWidth scaled by 1.3/1.6, so the default
                // base of 1.6 gives 1.3.
                return BaseWidth * 1.3f / 1.6f;
            }
        }

        public bool Enabled = true;
        public float BaseWidth = 1.6f;
        public int Columns = 1;
        public float ZoomFactor = 1f;
        public bool AutoSize = true;
        public float WidthOverride = float.NaN;
        public int Spacing = 2;
    }
}

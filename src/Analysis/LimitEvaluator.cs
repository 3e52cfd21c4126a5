using System;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Analysis
{
    /// <summary>
    /// Evaluates an account's funded rules against its equity, balance and day profit.
    /// Drawdown modes (in the order of the strategy's mode property): Trailing, floor = highest
    /// equity - drawdown; fixed, floor = start balance - drawdown; trailing up to the start
    /// balance, the trailing floor that stops rising at the start balance.
    /// </summary>
    public static class LimitEvaluator
    {
        private const int ModeFixed = 1;
        private const int ModeTrailingToStart = 2;

        /// <summary>
        /// The equity to test: the first value when it is a nonzero number, else the second plus
        /// the third (the third counts as 0 when missing); NaN when the second is missing too.
        /// </summary>
        public static double ResolveLimit(double equity, double balance, double open)
        {
            if (!double.IsNaN(equity) && equity != 0d) return equity;
            if (double.IsNaN(balance)) return double.NaN;
            return balance + (double.IsNaN(open) ? 0d : open);
        }

        /// <summary>The start balance: the rule's own when set, else the first equity the record kept; NaN when neither.</summary>
        public static double ComputeBaseLimit(DrawdownRule rule, FundingState funding)
        {
            if (rule != null && rule.DrawdownLimit > 0d) return rule.DrawdownLimit;
            return funding != null ? funding.StartBalance : double.NaN;
        }

        public static double ComputeDrawdownLevel(ScDrawdownMode mode, double drawdown, double peak, double start)
        {
            if ((int)mode == ModeFixed)
                return (double.IsNaN(start) ? peak : start) - drawdown;
            double trailing = peak - drawdown;
            if ((int)mode == ModeTrailingToStart && !double.IsNaN(start))
                return Math.Min(trailing, start);
            return trailing;
        }

        public static LimitResult Evaluate(DrawdownRule rule, FundingState funding, double equity, double balance, double dayProfit, DateTime tradingDay)
        {
            LimitResult r = new LimitResult();
            r.IsActive = rule.Any;
            r.Mode = rule.Mode;
            r.DrawdownAmount = rule.AccountDrawdown;
            r.DayTargetAmount = rule.DayTarget;
            r.EvaluationTargetAmount = rule.EvaluationTarget;
            r.FundingMissing = funding == null;

            double start = ComputeBaseLimit(rule, funding);
            r.ActiveFloor = start;
            r.EffectiveFloor = start;

            // The high-water mark only rises: stored peak, known maximum, the rule's known maximum,
            // the start balance and the equity now.
            double peak = funding != null ? funding.MaxFinite(start) : start;
            if (rule.TrailingFloor > 0d && (double.IsNaN(peak) || rule.TrailingFloor > peak)) peak = rule.TrailingFloor;
            if (!double.IsNaN(equity) && (double.IsNaN(peak) || equity > peak)) peak = equity;
            r.HasBaseline = !double.IsNaN(peak);

            if (rule.AccountDrawdown > 0d && r.HasBaseline)
            {
                r.DrawdownLevel = ComputeDrawdownLevel(rule.Mode, rule.AccountDrawdown, peak, start);
                if (!double.IsNaN(equity))
                {
                    r.DrawdownUsed = Math.Max(0d, peak - equity);
                    r.DrawdownMargin = equity - r.DrawdownLevel;
                    r.DrawdownUsedRatio = Math.Max(0d, Math.Min(1d, 1d - r.DrawdownMargin / rule.AccountDrawdown));
                    r.DrawdownBreached = equity <= r.DrawdownLevel;
                }
            }

            if (rule.DayTarget > 0d && !double.IsNaN(dayProfit))
            {
                r.DayProfit = dayProfit;
                r.DayTargetProgress = Math.Max(0d, Math.Min(1d, dayProfit / rule.DayTarget));
                r.DayTargetReached = dayProfit >= rule.DayTarget;
            }

            if (rule.EvaluationTarget > 0d && !double.IsNaN(balance) && !double.IsNaN(start))
            {
                r.EvaluationProfit = balance - start;
                r.EvaluationProgress = Math.Max(0d, Math.Min(1d, r.EvaluationProfit / rule.EvaluationTarget));
                r.EvaluationTargetReached = r.EvaluationProfit >= rule.EvaluationTarget;
            }

            if (r.DrawdownBreached) AddBlock(r, StringResources.afd(), null);
            if (r.DayTargetReached) AddBlock(r, StringResources.afe(), null);
            if (r.EvaluationTargetReached) AddBlock(r, StringResources.aff(), null);
            return r;
        }

        /// <summary>Marks the result as blocking new entries and appends the reason (and detail) to its messages.</summary>
        public static void AddBlock(LimitResult result, string reason, string detail)
        {
            string text = string.IsNullOrEmpty(detail) ? reason : reason + StringResources.a() + detail;
            result.IsBlocked = true;
            result.BlockReasons = string.IsNullOrEmpty(result.BlockReasons) ? text : result.BlockReasons + StringResources.a() + text;
            result.Messages = result.BlockReasons;
        }

        public static string DescribeStatus(LimitResult result)
        {
            if (result == null || !result.IsActive) return StringResources.B();
            if (result.IsBlocked) return result.BlockReasons;
            if (result.DrawdownAmount > 0d && !double.IsNaN(result.DrawdownMargin)) return FormatAmount(result.DrawdownMargin);
            return StringResources.It();
        }

        /// <summary>3 for a breach, 2 for another block or a drawdown 75% used, 1 otherwise.</summary>
        public static int GetStatusCode(LimitResult result)
        {
            if (result == null) return 0;
            if (result.DrawdownBreached) return 3;
            if (result.IsBlocked || (!double.IsNaN(result.DrawdownUsedRatio) && result.DrawdownUsedRatio >= 0.75)) return 2;
            return 1;
        }

        public static string FormatAmount(double value)
        {
            return double.IsNaN(value) ? StringResources.It() : value.ToString(StringResources.BR(), CultureInfo.InvariantCulture);
        }
    }
}

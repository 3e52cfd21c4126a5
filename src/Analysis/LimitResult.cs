using VelneFenLib;

namespace Analysis
{
    /// <summary>
    /// One evaluation of an account's funded rules. Amounts that could not be computed stay NaN;
    /// Messages stays null while nothing blocks new entries.
    /// </summary>
    public sealed class LimitResult
    {
        public bool IsActive;
        public ScDrawdownMode Mode;
        public ScFundedSource FundedSource;
        public bool FundingMissing;
        public bool HasBaseline;
        public bool IsBlocked;
        public string BlockReasons;
        public string Messages;

        public double DrawdownAmount;
        public double DrawdownLevel = double.NaN;
        public double DrawdownUsed = double.NaN;
        public double DrawdownMargin = double.NaN;
        public double DrawdownUsedRatio = double.NaN;
        public bool DrawdownBreached;

        public double DayTargetAmount;
        public double DayProfit = double.NaN;
        public double DayTargetProgress = double.NaN;
        public bool DayTargetReached;

        public double EvaluationTargetAmount;
        public double EvaluationProfit = double.NaN;
        public double EvaluationProgress = double.NaN;
        public bool EvaluationTargetReached;

        /// <summary>The start balance the rules count from.</summary>
        public double ActiveFloor = double.NaN;
        public double EffectiveFloor = double.NaN;
    }
}

/*
 * Carries the per-setup values Evaluate, BuildRow and DetectPattern read. NaN marks a missing
 * price or distance, and the string fields default to resource strings.
 */
using Resources;

namespace App.Guard
{
    /// <summary>
    /// Per-setup input handed to the evaluator.
    /// </summary>
    public sealed class SignalInput
    {
        /// <summary>
        /// Evaluate treats a positive Side as long; zero and negative values take the short
        /// branches.
        /// </summary>
        public int Side;
        public int ConfirmCount;
        public bool IsRecovering;
        public string RawTrend = StringResources.StringAt2();
        public string Label    = StringResources.StringAt2();
        public string Code     = StringResources.StringAt1200();
        public string Note     = StringResources.StringAt2();
        public double Level     = double.NaN;
        public double Target    = double.NaN;
        public double Reference = double.NaN;
        public double Distance  = double.NaN;
        public bool IsEnabled = true;
        public string Comment = StringResources.StringAt2();
    }
}

/*
 * Computes a peak-excursion target from a ratio and a kind string by keeping the largest of
 * several candidate values. Two base candidates depend only on the ratio. Kind-specific candidates
 * scale the ratio once it clears a minimum.
 */
using System;
using Resources;

namespace App.Guard
{
    /// <summary>
    /// Picks the best peak-excursion target for a given kind and ratio.
    /// </summary>
    public static class PeakCalculator
    {
        public static readonly string[] Kinds = new string[]
        {
            StringResources.StringAt4340(), StringResources.StringAt6374(), StringResources.StringAt6375(),
            StringResources.StringAt6376(), StringResources.StringAt4341(), StringResources.StringAt4325()
        };

        /// <summary>
        /// If the ratio is below 1.0 and the kind adds no candidate, the method returns NaN.
        /// </summary>
        public static double PeakScore(string kind, double ratio, double factor = 0.5, double threshold = double.NaN)
        {
            // Returns NaN for a NaN ratio, a null or empty kind, or the kind stored first in
            // Kinds.
            if (double.IsNaN(ratio) || kind == StringResources.StringAt4340() || string.IsNullOrEmpty(kind))
                return double.NaN;

            double best = double.NaN;
            // Keeps the running maximum in best. Because best starts as NaN, the first candidate
            // always replaces it.
            Action<double> consider = value =>
            {
                if (double.IsNaN(best) || value > best)
                    best = value;
            };

            if (ratio >= 1.0) consider(0.0);
            if (ratio >= 1.5) consider(0.5);

            // For these three kinds, threshold overrides the 2.0 default. Example: ratio 3 and
            // factor 0.5 give candidates 0, 0.5 and 1.5, so 1.5 is returned.
            if (kind == StringResources.StringAt6374() || kind == StringResources.StringAt4341() || kind == StringResources.StringAt4325())
            {
                double minRatio = double.IsNaN(threshold) ? 2.0 : threshold;
                if (ratio >= minRatio) consider(factor * ratio);
            }
            else if (kind == StringResources.StringAt6375())
            {
                double minRatio = double.IsNaN(threshold) ? 2.5 : threshold;
                if (ratio >= minRatio) consider(factor * ratio);
            }
            else if (kind == StringResources.StringAt6376())
            {
                // This branch uses fixed multipliers and ignores factor and threshold. Ratio 4
                // gives candidates 1.4, 2.0 and 2.4, and keeps 2.4.
                if (ratio >= 2.0) consider(0.35 * ratio);
                if (ratio >= 3.0) consider(0.5 * ratio);
                if (ratio >= 4.0) consider(0.6 * ratio);
            }

            return best;
        }
    }
}

/*
 * Orders setup indexes for display according to a mode string. Depending on the mode, the ranker
 * can keep the input order, keep only fully passing setups, or also sort them by score. A final
 * tiering puts top-grade setups with certain labels first. Null scores survive the filter and
 * count as zero score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace App.Guard
{
    /// <summary>
    /// Orders evaluated setups by the selected ranking mode.
    /// </summary>
    public static class SignalRanker
    {
        /// <summary>
        /// scores and labels are read by the same index. The default or empty mode returns every
        /// index unfiltered.
        /// </summary>
        public static List<int> Rank(string mode, IList<SignalScore> scores, ScoreSettings settings, IList<string> labels)
        {
            List<int> order = Enumerable.Range(0, scores.Count).ToList();
            if (mode == StringResources.StringAt5044() || string.IsNullOrEmpty(mode))
                return order;

            // The filter drops setups that fail a gate but keeps null entries. The original order
            // is kept until a sort is requested.
            order = order.Where(i => scores[i] == null || IsFullyPassing(scores[i])).ToList();
            if (mode == StringResources.StringAt4330())
                return order;

            // Ties on score fall back to the original index, so equal scores keep their input
            // order.
            List<int> byScore = order
                .OrderByDescending(i => scores[i] == null ? 0.0 : scores[i].Score)
                .ThenBy(i => i)
                .ToList();
            if (mode == StringResources.StringAt4331())
                return byScore;

            // Tier 1 setups come first, then higher scores, then lower indexes.
            return byScore
                .OrderByDescending(i => TierAt(scores, labels, i))
                .ThenByDescending(i => scores[i] == null ? 0.0 : scores[i].Score)
                .ThenBy(i => i)
                .ToList();
        }

        private static int TierAt(IList<SignalScore> scores, IList<string> labels, int index)
        {
            if (scores[index] == null
                || scores[index].Grade != StringResources.StringAt6243()
                || !IsNoSort(labels[index]))
                return 0;
            return 1;
        }

        /// <summary>
        /// Matching ignores case because the label is upper-cased first, and null counts as the
        /// default string.
        /// </summary>
        public static bool IsNoSort(string label)
        {
            string raw = (label ?? StringResources.StringAt2()).ToUpperInvariant();
            return raw.StartsWith(StringResources.StringAt1950()) || raw.StartsWith(StringResources.StringAt1403());
        }

        /// <summary>
        /// SpreadOk is left out here, so a disabled setup can still pass this filter while failing
        /// PassesAll.
        /// </summary>
        public static bool IsFullyPassing(this SignalScore score)
        {
            return score.StructureOk && score.TrendOk && score.VolumeOk && score.MomentumOk && score.TimingOk;
        }
    }
}

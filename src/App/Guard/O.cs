/*
 * Two sets of string constants for trend and level states, each with one helper. The helpers
 * compare against resource strings rather than against the constants.
 */
using System;
using Resources;

namespace App.Guard
{
    public static class TrendStates
    {
        public const string TrendUp = "TREND_UP";
        public const string TrendDown = "TREND_DOWN";
        public const string Range = "RANGE";
        public const string Transition = "TRANSITION";
        public const string NoTrade = "NO_TRADE";
        public static int ToDirection(string state)
        {
            // Returns 1 or -1 for the two matching resource values and 0 for anything else, null
            // included.
            return state == StringResources.awm() ? 1 : state == StringResources.awN() ? -1 : 0;
        }
    }

    public static class LevelStates
    {
        public const string Active = "ACTIVE";
        public const string Tested = "TESTED";
        public const string Swept = "SWEPT";
        public const string Reclaim = "RECLAIM";
        public const string Accepted = "ACCEPTED";
        public const string Consumed = "CONSUMED";
        public const string Invalidated = "INVALIDATED";
        public static bool IsOpenStatus(string status)
        {
            // Any status other than two resource values, null included, counts as open.
            return status != StringResources.alJ() && status != StringResources.ali();
        }
    }
}

/*
 * Central list of rejection and status codes as compile-time string constants, plus an array of
 * display labels loaded from resources.
 */
using Resources;

namespace App.Guard
{
    public static class ReasonCodes
    {
        /// <summary>
        /// These are const, so their values are copied into calling assemblies at compile time;
        /// changing one means rebuilding every caller that uses it.
        /// </summary>
        public const string NoReclaim             = "NO_RECLAIM";
        public const string NoDisplacement        = "NO_DISPLACEMENT";
        public const string NoMss                 = "NO_MSS";
        public const string FirstPullbackConsumed = "FIRST_PULLBACK_ALREADY_CONSUMED";
        public const string DeepRetrace           = "DEEP_RETRACE";
        public const string StructureFailed       = "STRUCTURE_FAILED";
        public const string RrInsufficient        = "RR_INSUFFICIENT";
        public const string RiskBlocked           = "RISK_BLOCKED";
        public const string SessionBlocked        = "SESSION_BLOCKED";
        public const string NewsBlocked           = "NEWS_BLOCKED";
        public const string PositionAlreadyOpen   = "POSITION_ALREADY_OPEN";
        public const string ConflictingSignal     = "CONFLICTING_SIGNAL";
        public const string SuppressedByOverlap   = "SUPPRESSED_BY_OVERLAP";
        public const string RegisterOnly          = "REGISTER_ONLY";

        /// <summary>
        /// The array holds fourteen labels, the same count as the constants above. Nothing here
        /// links a label to a code, so any pairing by index depends on both lists staying in the
        /// same order.
        /// </summary>
        public static readonly string[] ReasonLabels = new string[]
        {
            StringResources.Bjc(), StringResources.BjD(), StringResources.Bjd(), StringResources.BjE(),
            StringResources.Bje(), StringResources.BjF(), StringResources.Bjf(), StringResources.BjG(),
            StringResources.Bjg(), StringResources.BjH(), StringResources.Bjh(), StringResources.BjI(),
            StringResources.oA(), StringResources.Bji()
        };
    }
}

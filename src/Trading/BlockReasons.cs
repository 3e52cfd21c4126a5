/*
 * Defines string reason codes, one per constant, that other code can attach to an outcome and
 * compare by value. Every value here is distinct, so no two constants match in an equality check.
 * The class holds no state or methods.
 */
namespace Trading
{
    /// <summary>
    /// These are const fields, so their text is copied into each assembly that uses them when it
    /// compiles. Changing a value means rebuilding those assemblies to keep them in step.
    /// </summary>
    public static class BlockReasons
    {
        public const string BlockedAddRisk = "BLOCKED_ADD_RISK";
        public const string BlockedStructureInvalid = "BLOCKED_STRUCTURE_INVALID";
        /// <summary>
        /// The text runs SCALE and INS together with no underscore, so string matches must use it
        /// exactly.
        /// </summary>
        public const string BlockedMaxScaleIns = "BLOCKED_MAX_SCALEINS";
        public const string BlockedPositionClosed = "BLOCKED_POSITION_CLOSED";
        public const string BlockedDirectionMismatch = "BLOCKED_DIRECTION_MISMATCH";
        public const string BlockedPendingAddExists = "BLOCKED_PENDING_ADD_EXISTS";
        public const string BlockedOpportunityMismatch = "BLOCKED_OPPORTUNITY_MISMATCH";
        public const string BlockedGlobalSafety = "BLOCKED_GLOBAL_SAFETY";
        public const string BlockedSetupNotAllowed = "BLOCKED_SETUP_NOT_ALLOWED";
        public const string BlockedScaleInRisk = "BLOCKED_SCALEIN_RISK";
        public const string BlockedSlippageRisk = "BLOCKED_SLIPPAGE_RISK";
        public const string BlockedUnprotected = "BLOCKED_UNPROTECTED";
        public const string BlockedReconciling = "BLOCKED_RECONCILING";
        public const string BlockedRisk = "BLOCKED_RISK";
        /// <summary>
        /// This value and the next one lack the BLOCKED_ prefix that all the other codes share, so
        /// a prefix test on BLOCKED_ does not catch them.
        /// </summary>
        public const string NqFits = "NQ_FITS";
        public const string RoutedToMnq = "ROUTED_TO_MNQ";
        public const string BlockedMnqData = "BLOCKED_MNQ_DATA";
        public const string BlockedPositionExists = "BLOCKED_POSITION_EXISTS";
        public const string BlockedOtherStrategyPosition = "BLOCKED_OTHER_STRATEGY_POSITION";
        public const string BlockedStopRisk = "BLOCKED_STOP_RISK";
        public const string BlockedStopHardCeiling = "BLOCKED_STOP_HARD_CEILING";
        public const string BlockedRemoveStop = "BLOCKED_REMOVE_STOP";
        public const string BlockedAddNotLive = "BLOCKED_ADD_NOT_LIVE";
        public const string BlockedInvalidStop = "BLOCKED_INVALID_STOP";
        public const string BlockedInvalidTarget = "BLOCKED_INVALID_TARGET";
        public const string BlockedStopAtMarket = "BLOCKED_STOP_AT_MARKET";
        public const string BlockedEntryNotMovable = "BLOCKED_ENTRY_NOT_MOVABLE";
        public const string BlockedEntryAtMarket = "BLOCKED_ENTRY_AT_MARKET";
        public const string BlockedEntryCrossesMarket = "BLOCKED_ENTRY_CROSSES_MARKET";
    }
}

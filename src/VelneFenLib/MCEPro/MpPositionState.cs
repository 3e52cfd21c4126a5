namespace VelneFenLib.MCEPro
{
    /// <summary>
    /// Position status under the name the order lines compare with: Flat is a position with no
    /// status yet (MpPositionStatus.NoPosition).
    /// </summary>
    public static class MpPositionState
    {
        public const MpPositionStatus Flat = MpPositionStatus.NoPosition;
    }

    /// <summary>
    /// Phase of an amount shown in the overlay panel: Real is MpPhase.Real.
    /// </summary>
    public static class MpAmountState
    {
        public const MpPhase Real = MpPhase.Real;
    }
}

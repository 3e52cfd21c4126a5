namespace VelneFenLib.MCEPro
{
    /// <summary>
    /// Phase of an amount shown in the overlay panel: Real is MpPhase.Real.
    /// </summary>
    public static class MpAmountState
    {
        public const MpPhase Real = MpPhase.Real;
    }
}

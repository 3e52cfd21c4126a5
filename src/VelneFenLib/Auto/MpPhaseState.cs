namespace VelneFenLib.Auto
{
    /// <summary>
    /// Side of a setup report (StatusReport.Side: +1 buy, -1 sell); Ninguna means no side yet.
    /// </summary>
    public static class MpPhaseState
    {
        public const int Ninguna = 0;
    }
}

namespace VelneFenLib
{
    /// <summary>
    /// Range state under the name the chart's range drawing compares with: Ninguno is a bar
    /// series with no range yet (MpRangeState.NoRango).
    /// </summary>
    public static class RangeKind
    {
        public const MpRangeState Ninguno = MpRangeState.NoRango;
    }
}

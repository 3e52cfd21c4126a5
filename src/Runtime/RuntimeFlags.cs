namespace Runtime
{
    /// <summary>Flags the suite's panels hand to each other between refreshes.</summary>
    internal static class RuntimeFlags
    {
        /// <summary>Set by an emergency stop; the system tab clears it and shows the alert history.</summary>
        internal static volatile bool IsStopping;
    }
}

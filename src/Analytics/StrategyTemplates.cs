using System.Collections.Generic;
using Indicators;

namespace Analytics
{
    /// <summary>
    /// The setup profiles seeded into an empty setups folder. The code names no default profile,
    /// so both seedings find none.
    /// </summary>
    internal static class StrategyTemplates
    {
        internal static List<SetupProfile> GetAllStrategies() { return new List<SetupProfile>(); }

        internal static List<SetupProfile> GetSecondaryStrategies() { return new List<SetupProfile>(); }
    }
}

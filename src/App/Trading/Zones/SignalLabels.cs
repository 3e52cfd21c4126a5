/*
 * Defines fixed label constants and a classifier that maps free text, plus a direction, to one of
 * a few resource labels. ClassifyLabel upper-cases the text with the invariant culture and tests
 * substring markers in a fixed priority order, returning at the first group that matches. Several
 * markers are the same resource strings that BreakoutEngine writes as log tags (aMk, amf) and
 * status texts (aMH, aMI), and the direction labels match its DirectionLabel.
 */
namespace App.Trading.Zones
{
    using Resources;

    public static class SignalLabels
    {
        public const string Watch = "WATCH";
        public const string Forming = "FORMING";
        public const string Long = "LONG";
        public const string Short = "SHORT";
        public const string Consumed = "CONSUMED";
        public const string Invalid = "INVALID";
        public const string Or = "OR";
        public const string FvgBull = "FVG_BULL";
        public const string FvgBear = "FVG_BEAR";
        public const string ZoneA = "ZONE_A";
        public const string ZoneB = "ZONE_B";
        public const string ZoneC = "ZONE_C";
        public const string Analysis = "ANALYSIS";
        public const string Entry = "ENTRY";
        public const string Stop = "STOP";
        public const string Target = "TARGET";
        public const string Lr1Level = "LR1_LEVEL";

        public static string ClassifyLabel(string text, int direction)
        {
            // Null text is replaced before upper-casing, so it never throws. Markers are compared
            // as given against the upper-cased text.
            string upper = (text ?? StringResources.B()).ToUpperInvariant();
            if (upper.Contains(StringResources.QF()))
            {
                return StringResources.QF();
            }
            // The first matching group wins, so text carrying both the QF marker and one of these
            // still returns QF.
            if (upper.Contains(StringResources.aMk()) || upper.Contains(StringResources.aEq()) || upper.Contains(StringResources.amq()) || upper.Contains(StringResources.amR()) || upper.Contains(StringResources.amr()) || upper.Contains(StringResources.amS()) || upper.Contains(StringResources.ams()))
            {
                return StringResources.alJ();
            }
            if (upper.Contains(StringResources.rp()) || upper.Contains(StringResources.amf()) || upper.Contains(StringResources.UK()))
            {
                // Direction picks long or short; a direction of 0 falls back to the default label.
                if (direction > 0)
                {
                    return StringResources.bD();
                }
                if (direction < 0)
                {
                    return StringResources.bc();
                }
                return StringResources.amT();
            }
            if (upper.Contains(StringResources.sl()) || upper.Contains(StringResources.aMH()) || upper.Contains(StringResources.aMI()))
            {
                return StringResources.amt();
            }
            return StringResources.amT();
        }

        /// <summary>
        /// Lists all 16 labels, including every value ClassifyLabel can return.
        /// </summary>
        public static readonly string[] AllLabels = new string[] { StringResources.amt(), StringResources.amT(), StringResources.bD(), StringResources.bc(), StringResources.alJ(), StringResources.QF(), StringResources.amU(), StringResources.amu(), StringResources.amV(), StringResources.amv(), StringResources.amW(), StringResources.amw(), StringResources.amX(), StringResources.amf(), StringResources.Pw(), StringResources.amx() };
    }
}

using System.Collections.Generic;
using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// One detected setup as the detectors hand it to the trade engine. Rank carries the direction
    /// (+1 long, -1 short); Entry, Risk (the stop) and StopLoss (the structural level) are prices;
    /// NaN marks a price that is not set. Notes collects the scoring reasons.
    /// </summary>
    public sealed class TradeSetup
    {
        public MpSetupKind SetupKind;
        public string Timeframe = StringResources.B();
        public int Rank;
        public double Entry = double.NaN;
        public double Risk = double.NaN;
        public double StopLoss = double.NaN;
        public double TakeProfit = double.NaN;
        public double Target;
        public bool IsValid;
        public string Comment = StringResources.B();
        public string Headline = StringResources.B();
        public string Detail = StringResources.B();
        public string Reason = StringResources.B();
        public double Score = double.NaN;
        public double Weight = 1.0;
        public readonly List<string> Notes = new List<string>();
    }
}

using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// One instruction from the trade engine to the strategy that sends the orders: Enter,
    /// CancelEntry, MoveStop, Partial or Exit. Index is the direction (+1/-1), StopLevel the entry
    /// price, MovedStop the stop price and LimitPrice the target (NaN for none). The engine sends
    /// nothing itself.
    /// </summary>
    public sealed class TradeCommand
    {
        public MpCmdKind Kind;
        public int Index;
        public int Lots;
        public double StopLevel = double.NaN;
        public double MovedStop = double.NaN;
        public double LimitPrice = double.NaN;
        public MpSetupKind SetupKind;
        public string Detail = StringResources.B();
        public string Reason = StringResources.B();
        public string Remark = StringResources.B();
        public string Message = StringResources.B();
        public string Tag = StringResources.B();
        /// <summary>The trade an add-on joins; null for a fresh entry.</summary>
        public string Source;
        public string Label = StringResources.B();
        public string Alias = StringResources.B();
        public string Notes = StringResources.B();
        public string Suffix = StringResources.B();
        public string Summary = StringResources.B();
        public double Weight = 1.0;
        public int Repeat;
        public bool IsFinal;
        /// <summary>True for the hedge instrument's order.</summary>
        public bool IsHedge;
        public double Tolerance = double.NaN;
        public double TargetPrice;
        public double Offset;
        public double Threshold;
        public double Ratio = double.NaN;
        public double Score;

        public static TradeCommand Exit(string message)
        {
            return new TradeCommand { Kind = MpCmdKind.Exit, Message = message ?? StringResources.B() };
        }

        public static TradeCommand MoveStop(double stop, string message)
        {
            return new TradeCommand { Kind = MpCmdKind.MoveStop, MovedStop = stop, Message = message ?? StringResources.B() };
        }
    }
}

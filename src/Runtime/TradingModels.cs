/*
 * Plain data holders for trade lots, account records and closed positions, read and written by
 * matching, filtering and display code. Unknown prices, rates and profits default to NaN rather
 * than zero.
 */
using System;
using Resources;

namespace Runtime
{
    /// <summary>
    /// Input fields are set by the caller. IsNewPosition, MatchedQuantity, MatchedPnl and Direction
    /// are filled in by MatchResult.MatchLots.
    /// </summary>
    public sealed class TradeLot
    {
        public DateTime TradeDate;
        public bool IsBuy;
        public int Quantity;
        public double Price;
        public double Commission;
        public bool IsNewPosition;
        public int MatchedQuantity;
        public string Symbol = StringResources.B();
        public string Account = StringResources.B();
        public string Venue = StringResources.B();
        public string Note = StringResources.B();
        public string Group = StringResources.B();
        /// <summary>
        /// With the NaN default, MatchLots yields a NaN MatchedPnl unless a positive rate is set.
        /// </summary>
        public double ConversionRate = double.NaN;
        public double MatchedPnl = double.NaN;
        public string Direction = StringResources.B();
    }

    public sealed class TradeRecord
    {
        public DateTime RecordDate;
        public int RecordCount;
        public int RecordSequence;
        public double RecordAmount;
        public double RecordFee;
        public double RecordBalance;
        public string RecordSymbol = StringResources.B();
        public string RecordAccount = StringResources.B();
        public string RecordCategory = StringResources.B();
        public string RecordNote = StringResources.B();
        public string RecordGroup = StringResources.B();
        public string RecordDirection = StringResources.B();
        public string RecordVenue = StringResources.B();
        public string Target = StringResources.B();
        public string Comment = StringResources.B();
        public string Reason = StringResources.B();
        public string Category = StringResources.B();
        public string Details = StringResources.B();
    }

    /// <summary>
    /// Produced by MatchLots for each trade that closes open quantity.
    /// </summary>
    public sealed class ClosedPosition
    {
        public DateTime CloseDate;
        public int ClosedQuantity;
        public double ExitPrice;
        public double Fees;
        /// <summary>
        /// True when any matched lot had an unknown open price; AverageCost and Profit are then
        /// NaN.
        /// </summary>
        public bool HasUnknownCost;
        /// <summary>
        /// Stays MinValue when none of the consumed lots carried an open date.
        /// </summary>
        public DateTime OpenDate = DateTime.MinValue;
        public string Symbol = StringResources.B();
        public string Direction = StringResources.B();
        public string Category = StringResources.B();
        public string Account = StringResources.B();
        public double AverageCost = double.NaN;
        public double Profit = double.NaN;
    }
}

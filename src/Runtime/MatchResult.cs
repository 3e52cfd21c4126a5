/*
 * Builds FIFO position matching from a list of trade lots. MatchLots sorts the lots and sums net
 * quantity per symbol. Where a caller-supplied open quantity differs from that sum, it seeds an
 * opening lot of unknown price. It then walks the trades in order, keeping a queue of open lots
 * per symbol. Trades in the same direction as the open position add to the queue. Opposing trades
 * consume lots from the front, record a ClosedPosition, and open the reverse direction with any
 * excess.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Protection;
using Resources;

namespace Runtime
{
    public sealed class MatchResult
    {
        /// <summary>
        /// Every sorted input lot in order, plus an extra remainder row after any trade that closed
        /// more than was open.
        /// </summary>
        public readonly List<TradeLot> Trades = new List<TradeLot>();
        public readonly List<ClosedPosition> ClosedPositions = new List<ClosedPosition>();
        public readonly List<TradeRecord> TradeRecords = new List<TradeRecord>();
        public readonly List<LogRecord> Adjustments = new List<LogRecord>();
        /// <summary>
        /// DateTime.MinValue marks that no trade has been seen yet; MatchLots replaces it on the
        /// first trade.
        /// </summary>
        public DateTime FirstTradeDate = DateTime.MinValue;
        public DateTime LastTradeDate = DateTime.MinValue;
        public string Caption = StringResources.B();
        public bool IsFiltered;
        public DateTime GeneratedAt;

        /// <summary>
        /// Formats both dates with one resource format string and the invariant culture; with no
        /// trades it returns a separate resource text and ignores the date fields.
        /// </summary>
        public string RangeText
        {
            get
            {
                if (Trades.Count == 0) return StringResources.BoN();
                return StringResources.BoM() + FirstTradeDate.ToString(StringResources.aQs(), CultureInfo.InvariantCulture) + StringResources.Ee() + LastTradeDate.ToString(StringResources.aQs(), CultureInfo.InvariantCulture) + StringResources.Bom();
            }
        }

        /// <summary>
        /// openByInstrument gives the quantity expected to be open per symbol after all splits.
        /// Symbols missing from it, or a null map, count as zero. Input lot objects are changed in
        /// place (direction, match fields), and are also added to Trades.
        /// </summary>
        public static MatchResult MatchLots(IEnumerable<TradeLot> splits, IDictionary<string, int> openByInstrument)
        {
            var book = new MatchResult();
            var splitList = new List<TradeLot>(splits ?? new TradeLot[0]);
            // Orders by date, then ordinal Note, so lots sharing a date are matched in a
            // repeatable order.
            splitList.Sort((x, y) => x.TradeDate != y.TradeDate ? x.TradeDate.CompareTo(y.TradeDate) : string.CompareOrdinal(x.Note, y.Note));

            // Net signed quantity per symbol over the given lots: buys add, sells subtract.
            var openBySymbol = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var split in splitList)
            {
                int value;
                openBySymbol.TryGetValue(split.Symbol, out value);
                openBySymbol[split.Symbol] = value + (split.IsBuy ? split.Quantity : -split.Quantity);
            }

            // Each open lot is an object array of signed quantity (int), open price (double, NaN
            // if unknown), open date and group string; the list order is FIFO.
            var symbols = new Dictionary<string, List<object[]>>(StringComparer.Ordinal);
            foreach (var symbol in openBySymbol.Keys)
            {
                int expected = 0;
                if (openByInstrument != null) openByInstrument.TryGetValue(symbol, out expected);
                // Example: expected 100 open, lots net +30, so residual 70 is assumed to be held
                // before the first lot, at unknown cost.
                int residual = expected - openBySymbol[symbol];
                var open = new List<object[]>();
                if (residual != 0) open.Add(new object[] { residual, double.NaN, DateTime.MinValue, StringResources.B() });
                symbols[symbol] = open;
            }

            foreach (var current in splitList)
            {
                book.Trades.Add(current);
                if (book.FirstTradeDate == DateTime.MinValue || current.TradeDate < book.FirstTradeDate) book.FirstTradeDate = current.TradeDate;
                if (current.TradeDate > book.LastTradeDate) book.LastTradeDate = current.TradeDate;

                var cur = symbols[current.Symbol];
                int sign = current.IsBuy ? 1 : -1;
                int qty = current.Quantity;
                // Net open quantity for the symbol; its sign gives the current position direction.
                int remaining = cur.Sum(lot => (int)lot[0]);

                // A flat position or a same-direction trade only opens or extends a position.
                if (remaining == 0 || Math.Sign(remaining) == sign)
                {
                    current.IsNewPosition = true;
                    current.Direction = sign > 0 ? StringResources.bD() : StringResources.bc();
                    cur.Add(new object[] { sign * qty, current.Price, current.TradeDate, current.Group });
                    continue;
                }

                // On a closing trade the direction is that of the position being closed, not of
                // the trade.
                current.Direction = remaining > 0 ? StringResources.bD() : StringResources.bc();
                double pnl = 0d;
                double denominator = 0d;
                int covered = 0;
                bool missing = false;
                DateTime openedAt = DateTime.MinValue;
                string provenance = StringResources.B();

                // Example: lots +10@5 and +20@6, sell 15@8 takes 10 then 5, giving pnl 30+10=40
                // and denominator 50+30=80. The second lot is left at +15.
                while (qty > 0 && cur.Count > 0)
                {
                    var lot = cur[0];
                    int lotQty = Math.Abs((int)lot[0]);
                    int take = Math.Min(lotQty, qty);
                    double openPrice = (double)lot[1];

                    // Any consumed lot with unknown price makes the whole close's profit and
                    // average cost NaN.
                    if (double.IsNaN(openPrice)) missing = true;
                    else
                    {
                        pnl += (current.Price - openPrice) * (remaining > 0 ? 1 : -1) * take;
                        denominator += openPrice * take;
                    }

                    // Takes the date of the first consumed lot that has one; a seeded lot has
                    // none.
                    if (openedAt == DateTime.MinValue && (DateTime)lot[2] != DateTime.MinValue) openedAt = (DateTime)lot[2];
                    if (provenance.Length == 0) provenance = (string)lot[3];

                    covered += take;
                    qty -= take;
                    // A partly consumed lot keeps its sign with the reduced size.
                    if (take == lotQty) cur.RemoveAt(0);
                    else lot[0] = ((int)lot[0] > 0 ? 1 : -1) * (lotQty - take);
                }

                current.MatchedQuantity = covered;
                // A NaN or non-positive rate makes MatchedPnl NaN, as does any unknown cost.
                double rate = double.IsNaN(current.ConversionRate) || current.ConversionRate <= 0d ? double.NaN : current.ConversionRate;
                current.MatchedPnl = missing || double.IsNaN(rate) ? double.NaN : pnl * rate;

                // Math.Max(1, covered) avoids dividing by zero when nothing was covered.
                book.ClosedPositions.Add(new ClosedPosition
                {
                    OpenDate = openedAt,
                    CloseDate = current.TradeDate,
                    Symbol = current.Symbol,
                    Direction = current.Direction,
                    ClosedQuantity = covered,
                    AverageCost = missing ? double.NaN : denominator / Math.Max(1, covered),
                    ExitPrice = current.Price,
                    Profit = current.MatchedPnl,
                    Fees = current.Commission,
                    Category = provenance.Length > 0 ? provenance : current.Group,
                    Account = current.Account,
                    HasUnknownCost = missing
                });

                // Excess beyond all open lots flips the position: a new remainder row is recorded
                // and a lot of the trade's sign is queued.
                if (qty > 0)
                {
                    var rest = new TradeLot();
                    rest.TradeDate = current.TradeDate;
                    rest.Symbol = current.Symbol;
                    rest.IsBuy = current.IsBuy;
                    rest.Quantity = qty;
                    rest.Price = current.Price;
                    rest.Account = current.Account;
                    rest.Venue = current.Venue;
                    rest.Note = current.Note + StringResources.Bon();
                    rest.Group = current.Group;
                    rest.ConversionRate = current.ConversionRate;
                    rest.IsNewPosition = true;
                    rest.Direction = sign > 0 ? StringResources.bD() : StringResources.bc();
                    book.Trades.Add(rest);
                    cur.Add(new object[] { sign * qty, current.Price, current.TradeDate, current.Group });
                }
            }

            return book;
        }
    }
}

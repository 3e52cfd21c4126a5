/*
 * Reconciles open positions against closed trades and prices trading units. Reconcile reads
 * positions and trades from a source and keys the nonzero positions by symbol. It fills each
 * position's quantity with opposite-side exit trades, taking the worst price first, to build
 * MatchedRisk, then checks every trade against the positions, either crediting a listed offset or
 * counting the trade as unmatched. CostModel separately prices one unit and counts how many units
 * fit in a capital budget. The other types hold data, and Holding can carry a ReconciliationResult
 * and a Settlement.
 */
using System;
using System.Collections.Generic;
using Trading2;

namespace Indicators {
    public sealed class Holding {
        /// <summary>
        /// Returns one of three texts: an inactive holding gets a fixed text, an active holding
        /// with a label gets that label, and an active holding without a label gets a summary built
        /// from High, LotSize and TickCount.
        /// </summary>
        public string Describe() {
            if (IsActive) {
                if (String.IsNullOrEmpty(Label)) {
                    return Resources.StringResources.bsm() + High.ToString(Resources.StringResources.BR(), Formatting.Culture) +
                           Resources.StringResources.bsN() + LotSize + Resources.StringResources.BAz() + TickCount + Resources.StringResources.akH();
                }
                return Resources.StringResources.bsn() + Label;
            }
            return Resources.StringResources.bsO();
        }

        public bool IsActive, IsLong;
        /// <summary>
        /// The prices start as NaN, which marks them as not yet set; callers can test them with
        /// double.IsNaN.
        /// </summary>
        public double EntryPrice = double.NaN;
        public double ExitPrice = double.NaN;
        public double Bid = double.NaN;
        public double Ask = double.NaN;
        public double Low = double.NaN;
        public double High = double.NaN;
        public string Label = Resources.StringResources.B();
        public string Notes = Resources.StringResources.B();
        public string Tag = Resources.StringResources.B();
        public double Price;
        public int OpenQuantity, ClosedQuantity, LotSize, TickCount, Ordinal;
        public PositionSizing Venue;
        public string Comment = Resources.StringResources.B();
        public ReconciliationResult Summary;
        public Settlement Settlement;
    }

    public static class CostModel {
        public static double EstimateCost(double price, double pointValue, double tickSize, double commission, int slippageTicks) {
            // Slippage is charged twice and negative slippage is clamped to zero. Example: price
            // 100, pointValue 20, tickSize 0.25, commission 2 and slippage 1 give 2000 + 2 +
            // 2*1*0.25*20 = 2012.
            return price * pointValue + commission + 2 * Math.Max(0, slippageTicks) * tickSize * pointValue;
        }

        public static int CountAffordableUnits(double price, double pointValue, double tickSize, double commission, int slippageTicks,
                            double capital, int maxUnits) {
            // A NaN or non-positive capital, a non-positive price or a non-positive maxUnits
            // yields zero units instead of a division or a negative count.
            if (double.IsNaN(capital) || capital <= 0 || price <= 0 || maxUnits <= 0) return 0;
            double unitCost = EstimateCost(price, pointValue, tickSize, commission, slippageTicks);
            // A negative commission can push the unit cost to zero or below, and this guard keeps
            // it from becoming a divisor.
            if (unitCost <= 0) return 0;
            // The 1e-9 keeps an exact multiple from flooring one unit low through rounding.
            // Example: capital 5000 at 2012 per unit gives floor(2.485) = 2, which is then capped
            // by maxUnits.
            return Math.Max(0, Math.Min(maxUnits, (int)Math.Floor(capital / unitCost + 1e-9)));
        }
    }

    public sealed class Position2 {
        public string Symbol = Resources.StringResources.B(), Code = Resources.StringResources.B();
        public int Quantity;
        public double OpenPrice = double.NaN, ClosePrice = double.NaN;
        public double PointValue = 20, FeeRate = 0.25;
    }

    public sealed class Trade2 {
        public string Symbol = Resources.StringResources.B(), Code = Resources.StringResources.B(), Reference = Resources.StringResources.B();
        public string Kind = Resources.StringResources.B();
        public int Side, Quantity;
        public double Price = double.NaN;
    }

    public sealed class ReconciliationResult {
        public double MatchedRisk, OffsetRisk, TotalCost;
        public int ShortQuantity, LongQuantity, UnmatchedPositions, UnmatchedTrades;
        public bool Unknown {
            // Offset-credited trades are not counted as unmatched, so they do not set this flag.
            get { return UnmatchedPositions > 0 || UnmatchedTrades > 0; }
        }
        public readonly List<string> Messages = new List<string>();
        public DateTime Timestamp;
    }

    public sealed class Settlement {
        public DateTime SettledAt;
        public bool IsFinal;
        public string Reference = Resources.StringResources.B(), Currency = Resources.StringResources.B(), Account = Resources.StringResources.B();
    }

    public static class Reconciler {
        private sealed class TradeComparer
        {
            /// <summary>
            /// Holds the sign of the position quantity. A positive value sorts exits from the
            /// lowest price up, and zero or a negative value sorts them from the highest price
            /// down, so the exits with the largest losses are filled first in both cases.
            /// </summary>
            public int Direction;

            public int Compare(Trade2 first, Trade2 second)
            {
                if (this.Direction <= 0)
                {
                    return second.Price.CompareTo(first.Price);
                }
                return first.Price.CompareTo(second.Price);
            }
        }

        static bool IsLongCode(string code) {
            string upper = (code ?? Resources.StringResources.B()).ToUpperInvariant();
            return upper.StartsWith(Resources.StringResources.PY()) || upper.StartsWith(Resources.StringResources.xp()) ||
                   upper.StartsWith(Resources.StringResources.xq()) || upper.StartsWith(Resources.StringResources.xQ());
        }

        public static ReconciliationResult Reconcile(IPortfolioSource source, PositionSizing sizing, Dictionary<string, double> offsets) {
            ReconciliationResult result = new ReconciliationResult();
            result.Timestamp = DateTime.UtcNow;
            var positions = source.GetOpenOrders();
            var trades = source.GetClosedTrades();
            // Zero-quantity positions are skipped. If two positions share a symbol, the later one
            // replaces the earlier one.
            var bySymbol = new Dictionary<string, Position2>(StringComparer.Ordinal);
            foreach (var position in positions) {
                if (position.Quantity == 0) continue;
                bySymbol[position.Symbol] = position;
            }
            foreach (var position in bySymbol.Values) {
                TradeComparer comparer = new TradeComparer();
                comparer.Direction = System.Math.Sign(position.Quantity);
                int quantity = System.Math.Abs(position.Quantity);
                bool isLong = IsLongCode(position.Code);
                if (isLong) result.LongQuantity += quantity; else result.ShortQuantity += quantity;
                // Losses are measured from ClosePrice when it is set and from OpenPrice otherwise.
                double referencePrice = !double.IsNaN(position.ClosePrice) ? position.ClosePrice : position.OpenPrice;
                List<Trade2> exits =
                    new List<Trade2>();
                foreach (var trade in trades) {
                    // Exit candidates must match on symbol and have the opposite side to the
                    // position, the Pw kind and a real price. Trades with any other kind are left
                    // to the second pass.
                    if (trade.Code == position.Symbol && trade.Side == -comparer.Direction && trade.Kind == Resources.StringResources.Pw() &&
                        !double.IsNaN(trade.Price)) exits.Add(trade);
                }
                exits.Sort(comparer.Compare);
                int remaining = quantity;
                foreach (var exit in exits) {
                    if (remaining <= 0) break;
                    // An exit larger than the remaining quantity contributes only the remainder.
                    int filled = Math.Min(remaining, exit.Quantity);
                    // Only losses count: an exit on the profit side of the reference adds zero;
                    // the rest is scaled by filled units and PointValue. Example: long reference 100, exit 98, 3 filled,
                    // PointValue 20 gives (100-98)*1*3*20 = 120.
                    result.MatchedRisk += Math.Max(0, (referencePrice - exit.Price) * comparer.Direction) * filled * position.PointValue;
                    remaining -= filled;
                }
                // Each position left partly unfilled adds one to UnmatchedPositions and one
                // message with the leftover count.
                if (remaining > 0) {
                    result.UnmatchedPositions += 1;
                    result.Messages.Add(position.Symbol + Resources.StringResources.LP() + remaining + Resources.StringResources.bso());
                }
                // Costs apply to the full absolute quantity whether or not it was matched, and a
                // negative Period adds no fee. Example: quantity 2, ScaleFactor 1.5, Period 3,
                // FeeRate 0.25 and PointValue 20 give 2*(1.5 + 15) = 33.
                result.TotalCost += quantity * ((isLong ? sizing.ScaleFactor : sizing.ScaleK) + Math.Max(0, sizing.Period) * position.FeeRate * position.PointValue);
            }
            // The second pass checks every trade, including those already used as exits. It only
            // classifies them and adds nothing more to MatchedRisk.
            foreach (var trade in trades) {
                Position2 match;
                // A trade whose Code has no position leaves match null, so the trade falls to the
                // offset check.
                bySymbol.TryGetValue(trade.Code, out match);
                // A trade matched against a position here also accepts the BLd kind, which the
                // exit matching above does not fill. A BLd trade therefore counts as matched
                // without adding to MatchedRisk.
                bool isMatched = match != null && trade.Side == -System.Math.Sign(match.Quantity) &&
                             (trade.Kind == Resources.StringResources.Pw() || trade.Kind == Resources.StringResources.BLd());
                if (!isMatched) {
                    double offset;
                    // An unmatched trade whose Reference is in offsets adds that offset to
                    // OffsetRisk and is not counted as unmatched. A null Reference is looked up as
                    // the B string.
                    if (offsets != null && offsets.TryGetValue(trade.Reference ?? Resources.StringResources.B(), out offset)) {
                        result.OffsetRisk += offset;
                        continue;
                    }
                    // Each remaining trade adds one unmatched count and a message giving its code,
                    // its side and its quantity.
                    result.UnmatchedTrades += 1;
                    result.Messages.Add(trade.Code + Resources.StringResources.bsP() + (trade.Side > 0 ? Resources.StringResources.bsQ() : Resources.StringResources.bsp())
                      + Resources.StringResources.ara() + trade.Quantity + Resources.StringResources.bsq());
                }
            }
            return result;
        }
    }
}

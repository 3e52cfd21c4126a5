using Resources;
using System;
using System.Collections.Generic;
using Runtime;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class FillMatcherTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 2, 15, 0, 0);

        private static TradeLot Fill(int minute, bool buy, int qty, double price, string id)
        {
            // As AccountSnapshotCache builds a lot from an execution (point value as the rate).
            return new TradeLot { TradeDate = T0.AddMinutes(minute), Symbol = "MNQ 03-26", IsBuy = buy, Quantity = qty, Price = price, Note = id, ConversionRate = 2, Group = "AUTO" };
        }

        [Fact]
        public void ClosingFillIsMatchedAgainstTheOldestLotsFirst()
        {
            MatchResult book = MatchResult.MatchLots(new[] { Fill(2, false, 3, 105, "c"), Fill(0, true, 2, 100, "a"), Fill(1, true, 1, 102, "b") }, new Dictionary<string, int>());
            ClosedPosition closed = Assert.Single(book.ClosedPositions);
            Assert.Equal(3, closed.ClosedQuantity);
            Assert.Equal(302.0 / 3, closed.AverageCost, 6);
            Assert.Equal(((105 - 100) * 2 + (105 - 102)) * 2, closed.Profit);
            Assert.Equal(T0, closed.OpenDate);
            Assert.Equal(StringResources.bD(), closed.Direction);
            Assert.Equal(T0, book.FirstTradeDate);
            Assert.Equal(T0.AddMinutes(2), book.LastTradeDate);
        }

        [Fact]
        public void PositionHeldBeforeTheFirstFillHasUnknownCostAndAnOverfillReverses()
        {
            // The account holds long 3 while the fills explain only long 1: 2 were bought earlier.
            MatchResult held = MatchResult.MatchLots(new[] { Fill(0, true, 1, 100, "a"), Fill(1, false, 2, 101, "b") }, new Dictionary<string, int> { { "MNQ 03-26", 3 } });
            ClosedPosition unknown = Assert.Single(held.ClosedPositions);
            Assert.True(unknown.HasUnknownCost);
            Assert.True(double.IsNaN(unknown.Profit));
            Assert.Equal(DateTime.MinValue, unknown.OpenDate);

            // Sell 5 against long 3: the account is short 2 afterwards.
            MatchResult reversed = MatchResult.MatchLots(new[] { Fill(0, true, 3, 100, "a"), Fill(1, false, 5, 99, "b") }, new Dictionary<string, int> { { "MNQ 03-26", -2 } });
            Assert.Equal(3, Assert.Single(reversed.ClosedPositions).ClosedQuantity);
            TradeLot rest = reversed.Trades[2];
            Assert.Equal(2, rest.Quantity);
            Assert.True(rest.IsNewPosition);
            Assert.Equal(StringResources.bc(), rest.Direction);
        }
    }
}

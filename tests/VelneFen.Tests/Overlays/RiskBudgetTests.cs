using System;
using System.Collections.Generic;
using Indicators;
using Trading2;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class RiskBudgetTests
    {
        // The reconciler stamps its snapshot with the wall clock, as the indicator's own calls do.
        static readonly DateTime Now = DateTime.UtcNow;

        sealed class Portfolio : IPortfolioSource
        {
            public double Equity;
            public readonly List<Position2> Open = new List<Position2>();
            public readonly List<Trade2> Trades = new List<Trade2>();
            public List<string> Cancelled, Closed;
            public List<Position2> GetOpenOrders() { return Open; }
            public List<Trade2> GetClosedTrades() { return Trades; }
            public double GetTotalExposure() { return Equity; }
            public void SetWatchlist(List<string> symbols) { Cancelled = symbols; }
            public void SetBlockedSymbols(List<string> symbols) { Closed = symbols; }
        }

        static string NewGroup(PositionSizing sizing, double sessionStartEquity)
        {
            string key = "grp-" + Guid.NewGuid().ToString("N");
            CacheManager.RecordCall(key, "lead", sizing, 0, 0, 0, Now);
            CacheManager.EvaluateQuote(key, sessionStartEquity, "S1", Now, false);
            return key;
        }

        [Fact]
        public void DropPastTheDailyFloorLocksTheGroupAndClosesUntilAcknowledged()
        {
            string key = NewGroup(new PositionSizing { HasData = true, MaxLoss = 1000, Capital = 200, UseCapital = false }, 10000);
            Portfolio account = new Portfolio { Equity = 9100 };
            account.Open.Add(new Position2 { Symbol = "NQH6", Quantity = 1 });

            string actions = CacheManager.ProcessQuote(key, "lead", account, "S1", Now, false);
            Assert.NotEqual("", actions);
            Assert.Equal(new[] { "NQH6" }, account.Closed.ToArray());
            Settlement decision = CacheManager.GetDecision(key);
            Assert.NotNull(decision);
            Assert.True(decision.IsFinal);

            string reason;
            Assert.False(CacheManager.TryAddReservation(key, "lead", "T1", 10, Now, out reason));
            Assert.False(CacheManager.TryConfirm(key, "RPC_DD_ACK|other"));
            Assert.True(CacheManager.TryConfirm(key, "RPC_DD_ACK|" + key));
            Assert.Null(CacheManager.GetDecision(key));
            CacheManager.ClearKey(key);
        }

        [Fact]
        public void OnlyTheLeaderReconcilesAndADropInsideTheFloorTakesNoAction()
        {
            string key = NewGroup(new PositionSizing { HasData = true, MaxLoss = 1000, Capital = 200 }, 10000);
            Portfolio account = new Portfolio { Equity = 9300 };
            Assert.Equal("", CacheManager.ProcessQuote(key, "lead", account, "S1", Now, false));
            Assert.Null(CacheManager.GetDecision(key));
            Assert.Null(account.Closed);

            // Another account cannot take the lead while the leader called within ToleranceSeconds.
            account.Equity = 5000;
            Assert.Equal("", CacheManager.ProcessQuote(key, "other", account, "S1", Now.AddSeconds(2), false));
            Assert.Null(CacheManager.GetDecision(key));
            Assert.True(CacheManager.TryReserve(key, "other", Now.AddSeconds(CacheManager.ToleranceSeconds + 1)));
            CacheManager.ClearKey(key);
        }

        [Fact]
        public void AGroupWithoutQuantityLimitsIsNotReportedAsExhausted()
        {
            string key = NewGroup(new PositionSizing { HasData = true, MaxLoss = 1000, Capital = 200 }, 10000);
            CacheManager.ProcessQuote(key, "lead", new Portfolio { Equity = 10000 }, "S1", Now, false);
            Assert.Equal(Resources.StringResources.B(), CacheManager.EvaluateQuote(key, 10000, "S1", Now, false).Label);
            CacheManager.ClearKey(key);
        }

        [Fact]
        public void ReservationsAreRefusedPastTheBudgetOrWithoutAFreshReconciliation()
        {
            string key = NewGroup(new PositionSizing { HasData = true, MaxLoss = 1000, Slippage = 300, Capital = 200 }, 10000);
            string reason;
            Assert.False(CacheManager.TryAddReservation(key, "lead", "T1", 10, Now, out reason));

            CacheManager.ProcessQuote(key, "lead", new Portfolio { Equity = 10000 }, "S1", Now, false);
            Assert.True(CacheManager.TryAddReservation(key, "lead", "T1", 250, Now, out reason));
            Assert.False(CacheManager.TryAddReservation(key, "lead", "T2", 100, Now, out reason));
            CacheManager.RemoveReservation(key, "lead", "T1");
            Assert.True(CacheManager.TryAddReservation(key, "lead", "T2", 100, Now, out reason));
            Assert.False(CacheManager.TryAddReservation(key, "lead", "T3", 10, Now.AddSeconds(CacheManager.QuoteWindowSeconds + 1), out reason));
            CacheManager.ClearKey(key);
        }
    }
}

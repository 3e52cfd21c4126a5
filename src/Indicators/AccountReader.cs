using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace Indicators
{
    /// <summary>
    /// The platform account as the shared account risk limits see it: its open positions, its
    /// working orders, its equity, and the two actions the limits take on it.
    /// </summary>
    public sealed class AccountReader : IPortfolioSource
    {
        private readonly Account account;

        public AccountReader(Account account) { this.account = account; }

        /// <summary>Open, non-flat positions, signed by side.</summary>
        public List<Position2> GetOpenOrders()
        {
            var list = new List<Position2>();
            if (account == null) return list;
            lock (account.Positions)
                foreach (Position p in account.Positions)
                {
                    if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat || p.Quantity == 0) continue;
                    list.Add(new Position2
                    {
                        Symbol = p.Instrument.FullName,
                        Quantity = p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity,
                        OpenPrice = p.AveragePrice,
                        PointValue = p.Instrument.MasterInstrument != null ? p.Instrument.MasterInstrument.PointValue : 20
                    });
                }
            return list;
        }

        /// <summary>
        /// The account's live (working) orders. An order that reduces a position (sell, buy to
        /// cover) is an exit.
        /// </summary>
        public List<Trade2> GetClosedTrades()
        {
            var list = new List<Trade2>();
            if (account == null) return list;
            lock (account.Orders)
                foreach (Order o in account.Orders)
                {
                    if (o == null || o.Instrument == null || !IsLive(o.OrderState)) continue;
                    bool buy = o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
                    bool exit = o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.BuyToCover;
                    list.Add(new Trade2
                    {
                        Symbol = o.Instrument.FullName,
                        Code = o.OrderId,
                        Reference = o.Name,
                        Kind = exit ? "Salida" : "Entrada",
                        Side = buy ? 1 : -1,
                        Quantity = o.Quantity - o.Filled,
                        Price = o.OrderType == OrderType.Limit ? o.LimitPrice : o.StopPrice
                    });
                }
            return list;
        }

        /// <summary>The account's net liquidation value; NaN without an account.</summary>
        public double GetTotalExposure()
        {
            if (account == null) return double.NaN;
            try { return account.Get(AccountItem.NetLiquidation, Currency.UsDollar); } catch { return double.NaN; }
        }

        /// <summary>Cancels the live orders on the given instruments.</summary>
        public void SetWatchlist(List<string> symbols)
        {
            if (account == null || symbols == null || symbols.Count == 0) return;
            var cancel = new List<Order>();
            lock (account.Orders)
                foreach (Order o in account.Orders)
                    if (o != null && o.Instrument != null && IsLive(o.OrderState) && symbols.Contains(o.Instrument.FullName)) cancel.Add(o);
            if (cancel.Count > 0) account.Cancel(cancel);
        }

        /// <summary>Closes the positions on the given instruments with market orders.</summary>
        public void SetBlockedSymbols(List<string> symbols)
        {
            if (account == null || symbols == null || symbols.Count == 0) return;
            var close = new List<Order>();
            lock (account.Positions)
                foreach (Position p in account.Positions)
                {
                    if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat || p.Quantity == 0 || !symbols.Contains(p.Instrument.FullName)) continue;
                    close.Add(account.CreateOrder(p.Instrument, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
                        OrderType.Market, OrderEntry.Automated, TimeInForce.Day, p.Quantity, 0, 0, string.Empty, "Close", DateTime.MaxValue, null));
                }
            if (close.Count > 0) account.Submit(close);
        }

        private static bool IsLive(OrderState s)
        {
            return s == OrderState.Submitted || s == OrderState.Accepted || s == OrderState.TriggerPending || s == OrderState.Working
                || s == OrderState.ChangePending || s == OrderState.ChangeSubmitted || s == OrderState.PartFilled;
        }
    }
}

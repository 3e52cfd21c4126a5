using System.Collections.Generic;

namespace Indicators
{
    // The account the risk-budget lock reconciles: its open positions and closed trades, its
    // equity, and the two actions the lock takes on it (cancel working orders, close positions).
    public interface IPortfolioSource
    {
        List<Position2> GetOpenOrders();

        List<Trade2> GetClosedTrades();

        double GetTotalExposure();

        void SetWatchlist(List<string> symbols);

        void SetBlockedSymbols(List<string> symbols);
    }
}

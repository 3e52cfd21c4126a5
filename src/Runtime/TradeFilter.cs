/*
 * Decides whether trade lots, closed positions, trade records and log records pass a set of user
 * filters. Each Matches overload first applies the shared age window relative to an anchor date.
 * It then checks its own exact-match fields and ends with a case-insensitive substring search over
 * a few fields joined with one separator.
 */
using System;
using App.Protection;
using Resources;

namespace Runtime
{
    public sealed class TradeFilter
    {
        /// <summary>
        /// Zero or negative disables the age window.
        /// </summary>
        public int MaxAgeDays;
        public bool ExcludeZero;
        public string SymbolFilter = StringResources.B();
        public string DirectionFilter = StringResources.B();
        public string ProfitFilter = StringResources.B();
        public string AccountFilter = StringResources.B();
        public string SearchText = StringResources.B();
        public string CategoryFilter = StringResources.B();

        public bool IsWithinDays(DateTime time, DateTime anchor)
        {
            // The window starts at midnight MaxAgeDays-1 days before the anchor's date. Example:
            // MaxAgeDays 7, anchor the 10th at 15:00, so the cutoff is the 4th at 00:00;
            // MaxAgeDays 1 keeps only the anchor's day and later.
            return MaxAgeDays <= 0 || time >= anchor.Date.AddDays(1 - MaxAgeDays);
        }

        private bool MatchesSearch(string text)
        {
            if (SearchText.Length == 0) return true;
            // Ordinal, case-insensitive substring test; null text is replaced by the default
            // resource string.
            return (text ?? StringResources.B()).IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool Matches(TradeLot row, DateTime anchor)
        {
            if (!IsWithinDays(row.TradeDate, anchor)) return false;
            if (SymbolFilter.Length != 0 && row.Symbol != SymbolFilter) return false;
            if (DirectionFilter.Length != 0 && row.Direction != DirectionFilter) return false;
            // For lots, the account filter is compared with Group, not Account.
            if (AccountFilter.Length != 0 && row.Group != AccountFilter) return false;
            string separator = StringResources.Bs();
            return MatchesSearch(row.Symbol + separator + row.Account + separator + row.Group + separator + row.Note);
        }

        public bool Matches(ClosedPosition row, DateTime anchor)
        {
            if (!IsWithinDays(row.CloseDate, anchor)) return false;
            if (SymbolFilter.Length != 0 && row.Symbol != SymbolFilter) return false;
            if (DirectionFilter.Length != 0 && row.Direction != DirectionFilter) return false;
            if (AccountFilter.Length != 0 && row.Category != AccountFilter) return false;
            if (ProfitFilter.Length != 0)
            {
                // NaN profit fails both profit options because every comparison with NaN is false;
                // any other filter value does not restrict profit.
                if (ProfitFilter == StringResources.BoO()) { if (!(row.Profit > 0d)) return false; }
                else if (ProfitFilter == StringResources.Boo()) { if (!(row.Profit < 0d)) return false; }
            }
            string separator = StringResources.Bs();
            return MatchesSearch(row.Symbol + separator + row.Account + separator + row.Category);
        }

        public bool Matches(TradeRecord row, DateTime anchor)
        {
            if (!IsWithinDays(row.RecordDate, anchor)) return false;
            // For records, SymbolFilter is compared with RecordAccount and AccountFilter with
            // RecordVenue.
            if (SymbolFilter.Length != 0 && row.RecordAccount != SymbolFilter) return false;
            if (DirectionFilter.Length != 0)
            {
                // The direction filter is checked by a prefix of RecordCategory, one prefix for
                // the bD direction and another for any other value.
                bool matched = DirectionFilter == StringResources.bD() ? row.RecordCategory.StartsWith(StringResources.BDu()) : row.RecordCategory.StartsWith(StringResources.BDV());
                if (!matched) return false;
            }
            if (AccountFilter.Length != 0 && row.RecordVenue != AccountFilter) return false;
            if (CategoryFilter.Length != 0 && row.Category != CategoryFilter) return false;
            string separator = StringResources.Bs();
            return MatchesSearch(row.RecordSymbol + separator + row.RecordAccount + separator + row.RecordGroup + separator + row.RecordDirection);
        }

        public bool Matches(LogRecord row, DateTime anchor)
        {
            // Log records are filtered only by age and search text.
            if (!IsWithinDays(row.Timestamp, anchor)) return false;
            string separator = StringResources.Bs();
            return MatchesSearch(row.Category + separator + row.Message + separator + row.Detail + separator + row.Extra);
        }
    }
}

/*
 * Orders TradeSettings rows for display and tracks the sort state of columns. Rows first take a
 * user-defined order given as a list of codes (SortByPreferredOrder). SortItems then sorts by a
 * chosen column, keeping rows with missing values last and breaking ties by that preferred order.
 * MoveToPosition edits the code list, and ToggleSortState with GetSortIndicator manage header
 * clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Analysis;
using Resources;

namespace Runtime
{
    public static class TradeOrdering
    {
        public const int SortNone = 0;
        public const int SortBySymbol = 1;
        public const int SortByIsLong = 2;
        public const int SortByQuantity = 3;
        public const int SortByOpenPrice = 4;
        public const int SortByClosePrice = 5;
        public const int SortByCommission = 6;
        public const int SortByNetProfit = 7;
        public const int SortByGrossProfit = 8;
        public const int SortByRank = 9;
        public const int SortByDuration = 10;
        public const int SortUnknown = -1;

        /// <summary>
        /// Four known descriptions rank 0, 1, 2 and 4; any other value ranks 3, between the third
        /// and fourth.
        /// </summary>
        private static int GetKindRank(string v)
        {
            return v == StringResources.aCN() ? 0 :
                   v == StringResources.aCM() ? 1 :
                   v == StringResources.aCl() ? 2 :
                   v == StringResources.sK() ? 4 : 3;
        }

        /// <summary>
        /// NaN sorts after every number and equal to another NaN.
        /// </summary>
        private static int Compare(double x, double y)
        {
            bool nx = double.IsNaN(x), ny = double.IsNaN(y);
            if (nx || ny)
            {
                if (nx != ny) return nx ? 1 : -1;
                return 0;
            }
            return x.CompareTo(y);
        }

        /// <summary>
        /// Column constants map to TradeSettings fields as written here. IsLong puts enabled first
        /// and Duration puts larger StartHour first, before any descending flip. Rank treats
        /// EndHour 0 as 9. SortNone and unknown values fall back to Code, ignoring case.
        /// </summary>
        private static int CompareValue(TradeSettings a, TradeSettings b, int column)
        {
            switch (column)
            {
                case SortBySymbol: return GetKindRank(a.Description).CompareTo(GetKindRank(b.Description));
                case SortByIsLong: return (b.IsEnabled ? 1 : 0).CompareTo(a.IsEnabled ? 1 : 0);
                case SortByQuantity: return Compare(a.TakeProfit, b.TakeProfit);
                case SortByOpenPrice: return Compare(a.EntryPrice, b.EntryPrice);
                case SortByClosePrice: return Compare(a.Threshold, b.Threshold);
                case SortByCommission: return Compare(a.Spread, b.Spread);
                case SortByNetProfit: return Compare(a.ExitPrice, b.ExitPrice);
                case SortByGrossProfit: return a.RetryCount.CompareTo(b.RetryCount);
                case SortByRank: return (a.EndHour == 0 ? 9 : a.EndHour).CompareTo(b.EndHour == 0 ? 9 : b.EndHour);
                case SortByDuration: return b.StartHour.CompareTo(a.StartHour);
                default: return string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool IsValueMissing(TradeSettings item, int column)
        {
            switch (column)
            {
                case SortByQuantity: return double.IsNaN(item.TakeProfit);
                case SortByOpenPrice: return double.IsNaN(item.EntryPrice);
                case SortByClosePrice: return double.IsNaN(item.Threshold);
                case SortByCommission: return double.IsNaN(item.Spread);
                case SortByNetProfit: return double.IsNaN(item.ExitPrice);
                default: return false;
            }
        }

        /// <summary>
        /// A row's rank is the index of its first case-insensitive code match in ids, or
        /// int.MaxValue. Listed rows follow ids; unlisted ones come after, sorted by Code ignoring
        /// case, then by input position.
        /// </summary>
        public static List<TradeSettings> SortByPreferredOrder(IEnumerable<TradeSettings> rows, IList<string> ids)
        {
            var result = new List<TradeSettings>(rows ?? new TradeSettings[0]);
            var rank = new System.Func<TradeSettings, int>(row => {
                if (ids != null) for (int i = 0; i < ids.Count; i++) if (string.Equals(ids[i], row.Code, StringComparison.OrdinalIgnoreCase)) return i;
                return int.MaxValue;
            });
            return result.Select((row, index) => new { row, index, rank = rank(row) }).OrderBy(x => x.rank).ThenBy(x => x.rank != int.MaxValue ? StringResources.B() : x.row.Code, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.index).Select(x => x.row).ToList();
        }

        public static List<TradeSettings> SortItems(IEnumerable<TradeSettings> rows, IList<string> ids, int column, bool descending)
        {
            var ordered = SortByPreferredOrder(rows, ids);
            if (column == SortUnknown) return ordered;
            // Position in the preferred order is the final tie-breaker, so equal keys stay in
            // preferred order even though List.Sort is not stable.
            var original = new Dictionary<TradeSettings, int>();
            for (int i = 0; i < ordered.Count; i++) original[ordered[i]] = i;
            var result = new List<TradeSettings>(ordered);
            result.Sort((a, b) => {
                bool left = IsValueMissing(a, column), right = IsValueMissing(b, column);
                // Missing values are placed last before the descending flip is applied, so they
                // stay last in both directions.
                if (left != right) return left ? 1 : -1;
                int value = CompareValue(a, b, column); if (descending) value = -value;
                return value == 0 ? original[a].CompareTo(original[b]) : value;
            });
            return result;
        }

        public static List<string> MoveToPosition(IList<string> order, string id, int position)
        {
            var result = new List<string>(order ?? new string[0]);
            int previous = result.FindIndex(value => string.Equals(value, id, StringComparison.OrdinalIgnoreCase));
            if (previous < 0) return result;
            string item = result[previous]; result.RemoveAt(previous);
            // position is an index in the list before removal; moving later subtracts one.
            // Example: [A,B,C,D], move A to 3 gives [B,C,A,D]. The result is clamped to the list
            // bounds.
            position = Math.Max(0, Math.Min(result.Count, position > previous ? position - 1 : position));
            result.Insert(position, item);
            return result;
        }

        public static void ToggleSortState(int column, ref int current, ref bool descending)
        {
            // Clicking the active column flips direction; another column becomes active and
            // ascending.
            if (current == column) { descending = !descending; return; }
            current = column; descending = false;
        }

        public static string GetSortIndicator(int target, int current, bool descending)
        {
            // Only the active column gets an indicator, one resource string per direction.
            return target == current ? (descending ? StringResources.NT() : StringResources.Nt()) : StringResources.B();
        }
    }
}

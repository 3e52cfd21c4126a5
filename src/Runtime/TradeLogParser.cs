using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources;

namespace Runtime
{
    /// <summary>
    /// Reads the copier's daily audit lines (TradeMirror.Log) into journal records and sums them
    /// up per follower account.
    /// </summary>
    internal static class TradeLogParser
    {
        /// <summary>
        /// The journal statuses in the window's rank order.
        /// </summary>
        internal static readonly string[] StatusOrder = { StringResources.yA(), StringResources.ye(), StringResources.yC(), StringResources.yB() };

        /// <summary>
        /// One audit line: local time, clock time, kind, master, follower, instrument, signed
        /// quantity, price, master price, slippage, origin, message. The header and short lines
        /// give null; an unreadable time stays at the minimum value. The instrument goes to
        /// RecordAccount, the field TradeFilter's symbol filter compares, and the master to RecordSymbol.
        /// </summary>
        internal static TradeRecord ParseLine(string line)
        {
            if (string.IsNullOrEmpty(line) || line == StringResources.BcR()) return null;
            string[] f = line.Split(new[] { StringResources.Bp() }, StringSplitOptions.None);
            if (f.Length < 12) return null;
            var row = new TradeRecord { Category = f[2], RecordSymbol = f[3], Target = f[4], RecordAccount = f[5], Comment = f[7], RecordNote = f[8], Reason = f[9], RecordVenue = f[10], Details = f[11] };
            DateTime.TryParseExact(f[0], StringResources.yf(), CultureInfo.InvariantCulture, DateTimeStyles.None, out row.RecordDate);
            int.TryParse(f[6], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out row.RecordCount);
            // The side is named the way TradeFilter reads it: buy prefix for a positive quantity.
            row.RecordCategory = row.RecordCount > 0 ? StringResources.BDu() : row.RecordCount < 0 ? StringResources.BDV() : StringResources.B();
            return row;
        }

        /// <summary>
        /// One summary row per follower (the master for lines without one); Status is the
        /// category of its latest record.
        /// </summary>
        internal static List<TradeLogSummary> ParseTradeRows(List<TradeRecord> rows)
        {
            return rows.GroupBy(r => r.Target.Length > 0 ? r.Target : r.RecordSymbol, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g =>
            {
                TradeRecord last = g.OrderBy(r => r.RecordDate).Last();
                return new TradeLogSummary
                {
                    Name = g.Key, Status = last.Category, LastSeen = last.RecordDate,
                    CopiedCount = g.Count(r => r.Category == StringResources.yA()), WarningCount = g.Count(r => r.Category == StringResources.ye()),
                    ErrorCount = g.Count(r => r.Category == StringResources.yC()), InfoCount = g.Count(r => r.Category == StringResources.yB())
                };
            }).ToList();
        }
    }

    internal sealed class TradeLogSummary
    {
        public string Name = StringResources.B();
        public string Status = StringResources.B();
        public int ErrorCount, CopiedCount, InfoCount, WarningCount;
        public DateTime LastSeen = DateTime.MinValue;
    }
}

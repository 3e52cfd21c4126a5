/*
 * Compares expected position weights with actual ones summed per key, and returns a text summary
 * of each expected entry whose total differs, or null when nothing differs. The short overload
 * supplies the default filter and suffix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace App.Trading.Zones
{
    public sealed class PositionEntry
    {
        public int Weight;
        public string Key = StringResources.B();
        public string Symbol = StringResources.B();
    }

    /// <summary>Compara posiciones esperadas con las reales y describe las diferencias.</summary>
    public static class PositionReport
    {
        public static readonly string[] PlaceholderAccounts = new string[] { StringResources.CF(), StringResources.PY() };

        public static bool IsPlaceholderAccount(string account)
        {
            return account == StringResources.CF() || account == StringResources.PY();
        }

        public static string BuildSummary(IList<PositionEntry> expected, IList<PositionEntry> actual)
        {
            return BuildSummary(expected, actual, IsPlaceholderAccount, StringResources.aHW());
        }

        public static string BuildSummary(IList<PositionEntry> expected, IList<PositionEntry> actual, Func<string, bool> filter, string suffix)
        {
            if (expected == null) return null;
            if (filter == null) filter = IsPlaceholderAccount;

            // Actual weights are summed per key, with a null key folded into the default resource
            // string, so several entries under one key count as one total.
            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
            if (actual != null)
            {
                foreach (PositionEntry entry in actual)
                {
                    if (entry == null) continue;
                    int current;
                    totals.TryGetValue(entry.Key ?? StringResources.B(), out current);
                    totals[entry.Key ?? StringResources.B()] = current + entry.Weight;
                }
            }

            List<string> mismatches = new List<string>();
            foreach (PositionEntry entry in expected)
            {
                // Only expected entries whose Symbol passes the filter and whose weight is
                // non-zero are checked; keys found only among the actual entries are never
                // reported.
                if (entry == null || !filter(entry.Symbol) || entry.Weight == 0) continue;
                int actualWeight;
                totals.TryGetValue(entry.Key ?? StringResources.B(), out actualWeight);
                // Example: an expected weight of 2 against actual entries of 1 and 1 totals 2 and
                // is skipped; against a single 1 it is listed with the actual 1 appended. A key
                // missing from actual compares against 0 and shows no actual part.
                if (entry.Weight == actualWeight) continue;
                mismatches.Add((entry.Weight > 0 ? StringResources.HK() : StringResources.B())
                    + entry.Weight.ToString(CultureInfo.InvariantCulture)
                    + StringResources.Bs() + entry.Key
                    + (actualWeight != 0
                        ? StringResources.aHw() + actualWeight.ToString(CultureInfo.InvariantCulture) + StringResources.aN()
                        : StringResources.B()));
            }

            // A null expected list, or no mismatches, gives null rather than an empty string; a
            // null suffix falls back to the default one.
            if (mismatches.Count == 0) return null;
            return StringResources.aHX() + string.Join(StringResources.Bt(), mismatches.ToArray()) + StringResources.aHx() + (suffix ?? StringResources.aHW());
        }
    }
}

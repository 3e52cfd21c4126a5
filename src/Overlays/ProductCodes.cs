using System;
using System.Collections.Generic;
using Resources;

namespace Overlays
{
    /// <summary>Advice on another account to use when the current one is busy with foreign positions.</summary>
    public static class ProductCodes
    {
        public sealed class ProductEntry
        {
            public string Code = StringResources.B();
            /// <summary>The account holds a position or live order on the traded pair.</summary>
            public bool IsHidden;
            /// <summary>The account's connection is up.</summary>
            public bool IsPrimary;
        }

        /// <summary>
        /// The first free and connected account other than the current one, else the first free
        /// one, else null. The list order decides between equals.
        /// </summary>
        public static ProductEntry FindReplacement(string current, List<ProductEntry> entries)
        {
            ProductEntry free = null;
            foreach (ProductEntry e in entries ?? new List<ProductEntry>())
            {
                if (e == null || e.IsHidden || e.Code == current) continue;
                if (e.IsPrimary) return e;
                if (free == null) free = e;
            }
            return free;
        }

        /// <summary>
        /// The advice text naming the replacement; empty when there is none or the account is no
        /// longer listed.
        /// </summary>
        public static string DescribeCode(ProductEntry entry, List<string> names)
        {
            if (entry == null || names == null || !names.Contains(entry.Code)) return StringResources.B();
            return StringResources.AccountPrefix() + SymbolRules.Normalize(entry.Code);
        }
    }
}

/*
 * Normalizes product names through a fixed, case-insensitive alias table. FirstToken reduces text
 * to its first word in upper case, and ResolveAlias maps that word through the table, letting
 * unknown words pass through. SameProduct compares two resolved names. AliasGroup goes the other
 * way: it lists a canonical name together with every key that maps to it.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace Licensing2
{
    public static class LicenseAliases
    {
        public static string FirstToken(string text)
        {
            // Null input becomes the B() string before trimming, so no later call sees null.
            string token = (text ?? StringResources.B()).Trim();
            int space = token.IndexOf(' ');
            // Trim has already removed leading whitespace, so a space can only sit past index 0;
            // for example "  abc def " becomes "abc def" and then "abc", returned as "ABC".
            if (space > 0) token = token.Substring(0, space);
            return token.ToUpperInvariant();
        }

        public static string ResolveAlias(string text)
        {
            string token = FirstToken(text);
            // An empty first word skips the table and yields B().
            if (token.Length == 0) return StringResources.B();
            string alias;
            // A word missing from the table is returned as is, already upper-cased by FirstToken.
            if (!_aliases.TryGetValue(token, out alias)) return token;
            return alias;
        }

        public static bool SameProduct(string first, string second)
        {
            string a = ResolveAlias(first);
            string b = ResolveAlias(second);
            // Two inputs that both resolve to a zero-length name are never the same product.
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string AliasGroup(string text)
        {
            // The whole text is used here, neither cut to its first word nor resolved, so passing
            // an alias key returns that key plus any keys whose value equals it.
            string name = (text ?? StringResources.B()).ToUpperInvariant();
            List<string> names = new List<string> { name };
            foreach (KeyValuePair<string, string> pair in _aliases)
            {
                if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                    names.Add(pair.Key.ToUpperInvariant());
            }
            // The input name always comes first, followed by matching keys in dictionary
            // enumeration order, joined with the bi() separator.
            return string.Join(StringResources.bi(), names.ToArray());
        }

        /// <summary>
        /// Keys compare case-insensitively, so ResolveAlias finds an entry whatever the casing of
        /// the token.
        /// </summary>
        private static readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { StringResources.PY(), StringResources.CF() },
            { StringResources.xp(), StringResources.Cf() },
            { StringResources.xQ(), StringResources.Cg() },
            { StringResources.xq(), StringResources.CG() },
            { StringResources.xR(), StringResources.xr() },
            { StringResources.xS(), StringResources.xs() },
            { StringResources.xT(), StringResources.xt() },
            { StringResources.xU(), StringResources.xu() },
            { StringResources.xV(), StringResources.xv() },
            { StringResources.xW(), StringResources.xw() },
            { StringResources.xX(), StringResources.xx() },
            { StringResources.xY(), StringResources.xy() },
            { StringResources.xZ(), StringResources.xz() },
            { StringResources.YA(), StringResources.Ya() }
        };
    }
}

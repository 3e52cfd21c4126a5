/*
 * Stateless helpers for display and classification. ValueFormatter renders doubles with a ±0.004
 * band treated as zero. FamilyCatalog converts between names, family keys and filter keys.
 * LayoutMetrics maps widths to size classes and spacing. DataFreshness grades data age into
 * ScFresh levels and refresh minutes. AccountClassifier sorts account strings into kinds, ranks
 * and masked forms. None of the classes keeps state of its own; results depend only on the
 * arguments, StringResources values and the LicenseAliases and SuiteGroups helpers they call.
 */
using System;
using App.Protection;
using Licensing2;
using Resources;
using VelneFenLib;

namespace Analysis
{
    public static class ValueFormatter
    {
        public const string SupportEmail = "gestion@proveedor.example";
        public const string RenewalNotice = "¿Necesitas una licencia o renovarla? Escribe a gestion@proveedor.example";

        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Formats the absolute value, so callers add any sign themselves.
        /// </summary>
        private static string FormatMagnitude(double value)
        {
            return Math.Abs(value).ToString(StringResources.aCf(), Invariant).Replace(StringResources.BS(), StringResources.Bs()) + StringResources.Ls();
        }

        public static string FormatSignedValue(double value)
        {
            if (double.IsNaN(value))
            {
                return StringResources.Ky();
            }
            // Values between -0.004 and 0.004 get no sign: 0.003 prints unsigned, while 0.005 gets
            // the HK prefix.
            string sign = value > 0.004 ? StringResources.HK() : (value < -0.004 ? StringResources.Hj() : StringResources.B());
            return sign + FormatMagnitude(value);
        }

        public static string FormatNegativeMarked(double value)
        {
            if (double.IsNaN(value))
            {
                return StringResources.Ky();
            }
            // Marks any negative value, even -0.001, unlike FormatSignedValue's dead band.
            return (value < 0d ? StringResources.Hj() : StringResources.B()) + FormatMagnitude(value);
        }

        public static string FormatPrecise(double value)
        {
            // Zero and NaN share the same It() text.
            if (double.IsNaN(value) || value == 0d)
            {
                return StringResources.It();
            }
            return value.ToString(StringResources.Bq(), Invariant);
        }

        /// <summary>
        /// Uses the same ±0.004 band as FormatSignedValue. It returns 1 above the band, 3 below it,
        /// and 0 inside it or for NaN; 2 is never returned.
        /// </summary>
        public static int GetTrendDirection(double value)
        {
            if (double.IsNaN(value))
            {
                return 0;
            }
            if (value > 0.004)
            {
                return 1;
            }
            if (value < -0.004)
            {
                return 3;
            }
            return 0;
        }
    }

    /// <summary>
    /// A key is either a family key (the aCg prefix plus a family), an empty marker (null, empty,
    /// Yd or aae) that matches everything, or a plain name.
    /// </summary>
    public static class FamilyCatalog
    {
        public const string AllFilter = "TODOS";
        public const string OthersFilter = "OTRAS";
        public const string FamilyPrefix = "FAM:";

        /// <summary>
        /// The last entry, aCG, is the fallback that ResolveKnownFamily returns; it is skipped when
        /// matching.
        /// </summary>
        public static readonly string[] KnownFamilies = new string[]
        {
            StringResources.CF(),
            StringResources.Cf(),
            StringResources.Cg(),
            StringResources.CG(),
            StringResources.aCG()
        };

        public static string NormalizeFamily(string family)
        {
            if (string.IsNullOrEmpty(family) || family == StringResources.aae())
            {
                return StringResources.aae();
            }
            if (family == StringResources.aCG())
            {
                return StringResources.aCG();
            }
            return LicenseAliases.AliasGroup(family);
        }

        /// <summary>
        /// Resolves the alias first and then compares ignoring case, returning the catalog's own
        /// spelling so later comparisons with == work.
        /// </summary>
        public static string ResolveKnownFamily(string name)
        {
            string resolved = LicenseAliases.ResolveAlias(name);
            foreach (string family in KnownFamilies)
            {
                if (family != StringResources.aCG() && string.Equals(family, resolved, StringComparison.OrdinalIgnoreCase))
                {
                    return family;
                }
            }
            return StringResources.aCG();
        }

        public static string ToFamilyKey(string family)
        {
            // Empty families become the Yd marker, which IsEmptyKey recognises, so the conversion
            // back through ExtractFamily gives aae.
            if (string.IsNullOrEmpty(family) || family == StringResources.aae())
            {
                return StringResources.Yd();
            }
            return StringResources.aCg() + family;
        }

        public static bool IsFamilyKey(string key)
        {
            return key != null && key.StartsWith(StringResources.aCg(), StringComparison.Ordinal);
        }

        public static bool IsEmptyKey(string key)
        {
            return string.IsNullOrEmpty(key) || key == StringResources.Yd() || key == StringResources.aae();
        }

        public static string ExtractFamily(string key)
        {
            // The prefix is tested before emptiness, so a prefixed key is stripped. A plain name
            // is resolved to a known family or to the aCG fallback.
            if (IsFamilyKey(key))
            {
                return key.Substring(StringResources.aCg().Length);
            }
            if (IsEmptyKey(key))
            {
                return StringResources.aae();
            }
            return ResolveKnownFamily(key);
        }

        public static bool MatchesFamily(string key, string name)
        {
            // Empty keys match every name. For family keys, the resolved family must equal the
            // suffix exactly. Plain keys compare against the cleaned name, ignoring case.
            if (IsEmptyKey(key))
            {
                return true;
            }
            if (IsFamilyKey(key))
            {
                return ResolveKnownFamily(name) == key.Substring(StringResources.aCg().Length);
            }
            return string.Equals(SuiteGroups.CleanName(name), key, StringComparison.OrdinalIgnoreCase);
        }

        public static string ToDisplayFamily(string key)
        {
            if (IsEmptyKey(key))
            {
                return StringResources.aae();
            }
            if (IsFamilyKey(key))
            {
                return NormalizeFamily(key.Substring(StringResources.aCg().Length));
            }
            // Plain keys are shown unchanged.
            return key;
        }
    }

    public static class LayoutMetrics
    {
        public const double SmallBreakpoint = 640d;
        public const double LargeBreakpoint = 1200d;

        public static int GetSizeClass(double width)
        {
            // Zero, negative, NaN (which fails the > 0 test) and infinite widths all fall back to
            // class 1.
            if (!(width > 0d) || double.IsInfinity(width))
            {
                return 1;
            }
            // For example, 800 gives 2, and exactly 1200 already gives 3.
            if (width < SmallBreakpoint)
            {
                return 1;
            }
            if (width < LargeBreakpoint)
            {
                return 2;
            }
            return 3;
        }

        public static int ClampSizeClass(double width, int maxClass)
        {
            // A maxClass below 1 counts as 1. For example, width 1500 with maxClass 2 gives 2.
            return Math.Max(1, Math.Min(GetSizeClass(width), Math.Max(1, maxClass)));
        }

        public static bool IsCompactLayout(double width, double height)
        {
            // Uses its own thresholds, not the breakpoints above. Either dimension alone triggers
            // compact mode, and non-positive sizes are ignored.
            return (width > 0d && width < 560d) || (height > 0d && height < 380d);
        }

        public static double GetPadding(bool compact)
        {
            return compact ? 17 : 22;
        }

        public static double GetSpacing(bool compact)
        {
            return compact ? 20 : 28;
        }
    }

    public static class DataFreshness
    {
        public const double LiveMaxMinutes = 5d;
        public const double QuietAfterMinutes = 90d;

        /// <summary>
        /// Comparisons are strict: exactly 5 minutes is Live and exactly 90 is Stale. Negative ages
        /// count as Live and infinite ages as Quiet.
        /// </summary>
        public static ScFresh GetFreshness(double ageMinutes, bool hasData)
        {
            if (!hasData || double.IsNaN(ageMinutes))
            {
                return ScFresh.None;
            }
            if (ageMinutes > QuietAfterMinutes)
            {
                return ScFresh.Quiet;
            }
            if (ageMinutes > LiveMaxMinutes)
            {
                return ScFresh.Stale;
            }
            return ScFresh.Live;
        }

        public static string FreshnessLabel(double ageMinutes, bool hasData)
        {
            // The None text carries no duration, since the age is unknown or meaningless.
            switch (GetFreshness(ageMinutes, hasData))
            {
                case ScFresh.Live:
                    return StringResources.aCH() + SuiteLabels.FormatDuration(ageMinutes);
                case ScFresh.Stale:
                    return StringResources.aCh() + SuiteLabels.FormatDuration(ageMinutes);
                case ScFresh.Quiet:
                    return StringResources.aCI() + SuiteLabels.FormatDuration(ageMinutes) + StringResources.aCi();
                default:
                    return StringResources.aCJ();
            }
        }

        public static int GetRefreshMinutes(ScFresh freshness)
        {
            // Live gives 1 minute and Stale gives 5; None, Quiet and any other value give 2.
            switch (freshness)
            {
                case ScFresh.Stale:
                    return 5;
                case ScFresh.Live:
                    return 1;
            }
            return 2;
        }

        public static int AdjustInterval(int minutes, ScFresh freshness)
        {
            // Stale and Quiet force 5 minutes whatever was passed; other levels keep the given
            // value.
            if (freshness != ScFresh.Stale && freshness != ScFresh.Quiet)
            {
                return minutes;
            }
            return 5;
        }
    }

    public static class AccountClassifier
    {
        public const string SimulationKind = "SIM";
        public const string EvaluationKind = "EVAL-FONDEO";
        public const string RealKind = "REAL";
        public const string OtherKind = "OTRA";
        public const string BlockedKind = "BLOQUEADA";

        /// <summary>
        /// These thirty prefixes must appear at the start of the account. Some of the same values
        /// also appear in FundedMarkers, where they match anywhere.
        /// </summary>
        private static readonly string[] FundedPrefixes = new string[]
        {
            StringResources.aCn(), StringResources.aCO(), StringResources.aCo(), StringResources.aCP(), StringResources.aCp(),
            StringResources.aCQ(), StringResources.aCq(), StringResources.aCR(), StringResources.aCr(), StringResources.aCS(),
            StringResources.aCs(), StringResources.aCT(), StringResources.aCt(), StringResources.aCU(), StringResources.aCu(),
            StringResources.aCV(), StringResources.aCv(), StringResources.aCW(), StringResources.aCw(), StringResources.aCX(),
            StringResources.aCx(), StringResources.aCY(), StringResources.aCy(), StringResources.aCZ(), StringResources.aCz(),
            StringResources.acA(), StringResources.aca(), StringResources.acB(), StringResources.acb(), StringResources.acC()
        };

        private static readonly string[] FundedMarkers = new string[]
        {
            StringResources.aCr(), StringResources.acc(), StringResources.aCS(), StringResources.aCn(),
            StringResources.acD(), StringResources.acd(), StringResources.acE()
        };

        private static readonly string[] OtherPrefixes = new string[]
        {
            StringResources.ace(), StringResources.acF(), StringResources.acf(), StringResources.Sx()
        };

        public static bool IsTestCode(string account)
        {
            // Null or empty accounts are never test codes; both prefixes are compared ignoring
            // case.
            return !string.IsNullOrEmpty(account)
                && (account.StartsWith(StringResources.aCj(), StringComparison.OrdinalIgnoreCase)
                    || account.StartsWith(StringResources.aCK(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The order of checks decides ties. The case-sensitive aCL substring wins over everything,
        /// then test codes, funded prefixes, the aCm prefix, funded markers and other prefixes.
        /// Only an account matching none of these depends on isLive.
        /// </summary>
        public static string Classify(string account, bool isLive)
        {
            if (string.IsNullOrEmpty(account))
            {
                return StringResources.aCk();
            }
            if (account.IndexOf(StringResources.aCL(), StringComparison.Ordinal) >= 0)
            {
                return StringResources.sK();
            }
            if (IsTestCode(account))
            {
                return StringResources.aCl();
            }
            foreach (string prefix in FundedPrefixes)
            {
                if (account.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return StringResources.aCM();
                }
            }
            if (account.Length > 2 && account.StartsWith(StringResources.aCm(), StringComparison.OrdinalIgnoreCase))
            {
                // The aCm prefix counts only when the character at index 2 is a digit, '-' or '_'.
                char next = account[2];
                if (char.IsDigit(next) || next == '-' || next == '_')
                {
                    return StringResources.aCM();
                }
            }
            foreach (string marker in FundedMarkers)
            {
                if (account.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return StringResources.aCM();
                }
            }
            foreach (string prefix in OtherPrefixes)
            {
                if (account.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return StringResources.aCk();
                }
            }
            return isLive ? StringResources.aCN() : StringResources.aCk();
        }

        public static int GetRank(string kind)
        {
            // Ranks the kinds returned by Classify. aCk and any unrecognised text rank 0, and sK
            // shares rank 3 with aCN.
            if (kind == StringResources.aCl())
            {
                return 1;
            }
            if (kind == StringResources.aCM())
            {
                return 2;
            }
            if (kind == StringResources.aCN() || kind == StringResources.sK())
            {
                return 3;
            }
            return 0;
        }

        public static string NormalizeAccount(string account)
        {
            // Masks the account to aP plus its last three characters: "ABC12345" becomes aP +
            // "345". Test codes stay readable, and accounts of three characters or fewer become aP
            // alone.
            if (string.IsNullOrEmpty(account))
            {
                return StringResources.Ba();
            }
            if (IsTestCode(account))
            {
                return account;
            }
            if (account.Length > 3)
            {
                return StringResources.aP() + account.Substring(account.Length - 3);
            }
            return StringResources.aP();
        }

        public static bool SameAccount(string account, string other)
        {
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(other))
            {
                return false;
            }
            // Not symmetric: SameAccount(aP + "345", "ABC12345") is true because the second
            // argument is masked, but with the arguments swapped it is false.
            return string.Equals(account, other, StringComparison.OrdinalIgnoreCase)
                || string.Equals(account, NormalizeAccount(other), StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Builds a version label and checks text values. SymbolRules.Validate runs an ordered chain of
 * checks and returns the first failure message, or null when all pass. Normalize masks a value
 * down to its last three characters unless it carries a recognised prefix.
 */
namespace Overlays
{
    public static class AppVersion
    {
        public const string Version = "1.0.0-beta.2";

        public static string Label
        {
            get
            {
                // When the search string is found, the label keeps only what follows six
                // characters after its start. Otherwise the whole resource text is used.
                int index = Resources.StringResources.BYb().IndexOf(Resources.StringResources.aQC(), System.StringComparison.Ordinal);
                return Resources.StringResources.bAW() + (index >= 0
                    ? Resources.StringResources.bAw() + Resources.StringResources.BYb().Substring(index + 6)
                    : Resources.StringResources.BYb());
            }
        }
    }

    public static class SymbolRules
    {
        public const string Marker = "2231818";

        public static bool IsPrefixed(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            // Both prefixes are compared ignoring case.
            return value.StartsWith(Resources.StringResources.aCj(), System.StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(Resources.StringResources.aCK(), System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsMarker(string value)
        {
            // Ordinal, case-sensitive search anywhere in the value. Null never matches.
            return value != null && value.IndexOf(Resources.StringResources.aCL(), System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. NaN values fail the positive
        /// checks because !(x &gt; 0) is true for NaN. A prefixed value passes without the key and
        /// unlock checks.
        /// </summary>
        public static string Validate(string value, bool hasKey, bool isEnabled, bool isUnlocked, double firstValue, double secondValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Resources.StringResources.bAX();
            }
            if (ContainsMarker(value))
            {
                return Resources.StringResources.bAx();
            }
            if (!(firstValue > 0))
            {
                return Resources.StringResources.bAY();
            }
            if (!(secondValue > 0))
            {
                return Resources.StringResources.bAy();
            }
            if (isEnabled == false)
            {
                return Resources.StringResources.BXN();
            }
            if (IsPrefixed(value))
            {
                return null;
            }
            if (hasKey == false)
            {
                return Resources.StringResources.bAZ();
            }
            if (isUnlocked == false)
            {
                return Resources.StringResources.bAz();
            }
            return null;
        }

        /// <summary>
        /// Same chain without the key and unlock checks, so a prefixed value gets no special
        /// treatment.
        /// </summary>
        public static string Validate(string value, bool isEnabled, double firstValue, double secondValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Resources.StringResources.bAX();
            }
            if (ContainsMarker(value))
            {
                return Resources.StringResources.bAx();
            }
            if (!(firstValue > 0))
            {
                return Resources.StringResources.bAY();
            }
            if (!(secondValue > 0))
            {
                return Resources.StringResources.bAy();
            }
            if (isEnabled == false)
            {
                return Resources.StringResources.BXN();
            }
            return null;
        }

        /// <summary>
        /// Keeps the last three characters and masks the remainder.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Resources.StringResources.Ba();
            }
            if (IsPrefixed(value))
            {
                return value;
            }
            // Values of three characters or fewer are fully masked. For example, ABCDEFG becomes
            // aP()'s text followed by EFG.
            if (value.Length > 3)
            {
                return Resources.StringResources.aP() + value.Substring(value.Length - 3);
            }
            return Resources.StringResources.aP();
        }
    }
}

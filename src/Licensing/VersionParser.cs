/*
 * Parses dotted version strings of three or four numbers with an optional hyphen suffix into a
 * fixed five-slot numeric key. Validation, ordering, normalization and System.Version conversion
 * are all built on that key. Every public method reparses its input, so no state is kept between
 * calls.
 */
using System;
using System.Globalization;
using Resources;

namespace Licensing
{
    public static class VersionParser
    {
        public static long[] ParseVersionParts(string version)
        {
            version = (version ?? StringResources.B()).Trim();
            if (version.Length == 0) return null;
            // Splitting only at the first hyphen keeps any later hyphens inside the suffix.
            var halves = version.Split(new char[] { '-' }, 2);
            var numbers = halves[0].Split(new char[] { '.' });
            if (numbers.Length < 3 || numbers.Length > 4) return null;
            var parts = new long[5];
            for (var i = 0; i < numbers.Length; i++)
            {
                long number;
                // NumberStyles.None admits digits only, so signs, spaces and empty segments fail,
                // and each number is capped at 999999.
                if (!long.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 0 || number > 999999) return null;
                parts[i] = number;
            }
            if (halves.Length == 2)
            {
                // A suffix is allowed only after a three-number core.
                if (numbers.Length == 4) return null;
                var suffix = halves[1].Split(new char[] { '.' });
                long suffixNumber = 0;
                if (suffix.Length >= 2 && !long.TryParse(suffix[suffix.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out suffixNumber)) return null;
                var label = suffix[0].ToLowerInvariant();
                // One label stores its suffix number in slot 3. The other labels set slot 3 to -1,
                // so they sort below any release, whose slot 3 is at least 0. Slot 4 adds 100000
                // for one of those labels so it ranks above the other two; e.g. with that label
                // and suffix number 7, slot 4 becomes 100007.
                if (label == StringResources.D()) { parts[3] = suffixNumber; parts[4] = 0; }
                else if (label == StringResources.d() || label == StringResources.E() || label == StringResources.e()) { parts[3] = -1; parts[4] = (label == StringResources.d() ? 100000 : 0) + suffixNumber; }
                else return null;
            }
            return parts;
        }

        public static bool IsValidVersion(string version)
        {
            return ParseVersionParts(version) != null;
        }

        public static int CompareVersions(string left, string right)
        {
            var leftParts = ParseVersionParts(left);
            var rightParts = ParseVersionParts(right);
            // Invalid versions sort below valid ones, and two invalid ones compare equal.
            // Otherwise the five slots are compared in order, e.g. 1.2.3 as [1,2,3,0,0] ranks
            // above a suffixed 1.2.3 whose slot 3 is -1.
            if (leftParts == null || rightParts == null) return leftParts == rightParts ? 0 : (leftParts != null ? 1 : -1);
            for (var i = 0; i < 5; i++) if (leftParts[i] != rightParts[i]) return leftParts[i].CompareTo(rightParts[i]);
            return 0;
        }

        public static string NormalizeVersion(string version)
        {
            var parts = ParseVersionParts(version);
            // A valid version with slot 3 at least 0 comes out as four numbers joined by the
            // resource separator, so a three-number input gains a fourth 0. Suffixed input with
            // slot 3 at -1 and invalid input come back as given.
            return parts == null ? (version ?? StringResources.B()) : (parts[3] >= 0 ? parts[0] + StringResources.F() + parts[1] + StringResources.F() + parts[2] + StringResources.F() + parts[3] : version);
        }

        public static Version ToSystemVersion(string version)
        {
            var parts = ParseVersionParts(version);
            // Versions whose slot 3 is -1 have no System.Version form and map to null, like
            // invalid input.
            return parts == null || parts[3] < 0 ? null : new Version((int)parts[0], (int)parts[1], (int)parts[2], (int)parts[3]);
        }
    }
}

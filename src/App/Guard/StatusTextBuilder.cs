/*
 * Builds display text for a level snapshot. Each price is formatted with the invariant culture, a
 * fixed format string and a suffix, or replaced with a placeholder when it is NaN. FormatSnapshot
 * joins low, high, an optional weight part and the FormatRange min/max text.
 */
using System;
using System.Globalization;
using App.Trading.Zones;
using Resources;

namespace App.Guard
{
    public static class StatusTextBuilder
    {
        /// <summary>
        /// A NaN value gives the placeholder, so missing prices never print as NaN.
        /// </summary>
        private static string FormatValue(double value)
        {
            if (!double.IsNaN(value))
                return value.ToString(StringResources.dK(), CultureInfo.InvariantCulture) + StringResources.Ls();
            return StringResources.Ky();
        }

        public static string FormatRange(double min, double max)
        {
            return StringResources.BEY() + FormatValue(min) + StringResources.BEy() + FormatValue(max);
        }

        public static string FormatSnapshot(LevelInfo info)
        {
            string low = info.Visible ? FormatValue(info.Low) : StringResources.BEZ();
            string high = info.Visible ? FormatValue(info.High) : StringResources.Ky();
            // The weight part appears only when the level is visible and Weight is positive. With
            // High 20 and Weight 5 it shows 5 and the formatted 15. Otherwise a visible level with
            // |High| above 0.004 gets a fixed text, and anything else gets the fallback string.
            // The range is appended even when the level is hidden.
            string weight = info.Weight > 0d && info.Visible
                ? StringResources.BeA() + info.Weight.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Bea() + FormatValue(info.High - info.Weight)
                : info.Visible && Math.Abs(info.High) > 0.004 ? StringResources.BEz() : StringResources.B();
            return StringResources.BeB() + low + StringResources.Beb() + high + StringResources.BeC() + weight + StringResources.a() + FormatRange(info.Min, info.Max);
        }
    }
}

/*
 * Holds fixed product identity constants and three small static helpers. One formats a tag from
 * resource strings, one rolls a time over to the next day at an evening cutoff, and one clamps an
 * amount against a baseline and an upper bound. The only state is the constants and the tag array,
 * which is filled once when the type initializes.
 */
using System;
using Resources;
using VelneFenLib;

namespace Licensing
{
    public static class ProductInfo
    {
        public const string ProductVersion = "3.0.0.35";
        public const string ProductName = "TalsaTec Suite";
        public const string ProductKey = "VelneFen";
        public const string AssemblyName = "VelneFen";
        public const string PackageId = "VelneFen";
        public const string ComponentId = "VelneFen";
        public const string LicensePattern = "SC-XXXX-000";
        public const string EditionName = "Suite";
        public static readonly string[] ProductTags = new string[] { StringResources.b(), StringResources.C(), StringResources.c() };

        public static string FormatProductTag(string tag)
        {
            return StringResources.A() + (string.IsNullOrEmpty(tag) ? StringResources.B() : StringResources.a() + tag);
        }

        public static DateTime RollToNextDayAfterCutoff(DateTime time)
        {
            // Times at or after 18:00 map to midnight of the next day and earlier ones to midnight
            // of the same day, so 18:00:00 exactly already rolls over.
            return time.TimeOfDay >= new TimeSpan(18, 0, 0) ? time.Date.AddDays(1) : time.Date;
        }

        public static double ClampAmount(double amount, double high, double baseline)
        {
            var absolute = Math.Abs(amount);
            if (double.IsNaN(baseline)) return absolute;
            var ceiling = double.IsNaN(high) ? 0 : Math.Max(0, Math.Max(high, baseline));
            // The ceiling is at least the baseline unless high is NaN, so the amount is cut by the
            // gap between them and never drops below zero; e.g. amount -50, high 30, baseline 10
            // gives 50 - (30 - 10) = 30. With high NaN the ceiling is 0, a positive baseline makes
            // the gap negative, and Min keeps the plain absolute value.
            return Math.Max(0, Math.Min(absolute, absolute - (ceiling - baseline)));
        }
    }
}

/*
 * Converts timestamps between the time zone set in the platform's general options and an exchange
 * zone, and turns WPF brushes into RGBA float arrays or frozen solid brushes. The exchange zone is
 * found by trying two configured ids, then cached in a static field. Both conversions return their
 * input unchanged when no zone is found or the conversion fails, so callers never get an exception
 * from them.
 */
namespace Analytics
{
    using System;
    using System.Windows.Media;
    using NinjaTrader.Core;

    public static class ChartHelpers
    {
        /// <summary>
        /// Null until a lookup succeeds. If neither id resolves, it stays null and the lookup is
        /// tried again on the next access.
        /// </summary>
        private static TimeZoneInfo exchangeTimeZone;

        private static TimeZoneInfo ExchangeTimeZone
        {
            get
            {
                if (exchangeTimeZone == null)
                {
                    String[] zoneIds = new String[] { Resources.StringResources.PrimaryTimeZoneId(), Resources.StringResources.FallbackTimeZoneId() };
                    // Ids are tried in order. FindSystemTimeZoneById throws for an unknown id,
                    // which moves on to the next id, and break stops at the first one found.
                    foreach (String zoneId in zoneIds)
                    {
                        try
                        {
                            exchangeTimeZone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                }
                return exchangeTimeZone;
            }
        }

        public static DateTime ToExchangeTime(DateTime time)
        {
            try
            {
                TimeZoneInfo zone = ExchangeTimeZone;
                // SpecifyKind is needed because ConvertTime throws when a Local or Utc kind
                // disagrees with the source zone.
                return zone == null ? time : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), Globals.GeneralOptions.TimeZoneInfo, zone);
            }
            catch
            {
                return time;
            }
        }

        public static DateTime ToLocalTime(DateTime time)
        {
            try
            {
                TimeZoneInfo zone = ExchangeTimeZone;
                return zone == null ? time : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), zone, Globals.GeneralOptions.TimeZoneInfo);
            }
            catch
            {
                return time;
            }
        }

        public static float[] BrushToFloats(Brush brush, float defaultRed, float defaultGreen, float defaultBlue)
        {
            try
            {
                // Only a solid brush has a single color, so gradients, other brushes and null get
                // the defaults. Alpha is always 1 and the brush's own opacity is ignored. For
                // example, R = 128 gives 128/255 ≈ 0.502.
                SolidColorBrush solidBrush = brush as SolidColorBrush;
                if (solidBrush != null)
                {
                    Color color = solidBrush.Color;
                    return new float[]
                    {
                        (float)color.R / 255f,
                        (float)color.G / 255f,
                        (float)color.B / 255f,
                        1f
                    };
                }
            }
            catch
            {
            }
            return new float[]
            {
                defaultRed,
                defaultGreen,
                defaultBlue,
                1f
            };
        }

        public static Brush CreateSolidBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // Freezing makes the brush immutable, so it can be shared across threads and is not
            // tracked for changes.
            brush.Freeze();
            return brush;
        }
    }
}

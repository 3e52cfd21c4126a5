/*
 * Keeps three session references updated from one feed: a volume profile for the prior session's
 * POC, a second profile flagged as the Globex session for the overnight POC, and an after-hours
 * VWAP. Each trade and each bar goes to all three in the same call, and Describe joins their
 * current values into one line of text.
 */
using System;
using System.Globalization;
using Licensing;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// POC previa, POC nocturna y VWAP de la sesión extendida.
    /// </summary>
    public sealed class OpeningRangeSession
    {
        public VolumeProfile2 Primary;
        public VolumeProfile2 Secondary;
        public SessionVwap Tertiary;

        /// <summary>
        /// Both profiles take the same tick size and session start; only Secondary is flagged as
        /// the Globex session, and Tertiary as after-hours.
        /// </summary>
        public OpeningRangeSession(double tickSize, TimeSpan sessionStart)
        {
            Primary = new VolumeProfile2 { TickSize = tickSize, SessionStart = sessionStart };
            Secondary = new VolumeProfile2 { TickSize = tickSize, SessionStart = sessionStart, IsGlobexSession = true };
            Tertiary = new SessionVwap { IsAfterHours = true };
        }

        public void AddTrade(DateTime time, double price, double volume, int count)
        {
            Primary.AddTrade(time, price, volume, count);
            Secondary.AddTrade(time, price, volume, count);
            // The VWAP takes no trade count, so count reaches only the two profiles.
            Tertiary.AddTick(time, price, volume);
        }

        public void ProcessBar(SlopeWindow bar, DateTime time)
        {
            Primary.ProcessBar(bar, time);
            Secondary.ProcessBar(bar, time);
            Tertiary.AddBar(bar, time);
        }

        public double PrevPoc => Primary.PreviousPoc;

        /// <summary>
        /// NaN until Secondary has a POC, which Describe then prints with the Ky placeholder.
        /// </summary>
        public double NightPoc => Secondary.hasPoc ? Secondary.PocPrice : double.NaN;

        public string Describe(CultureInfo culture)
        {
            Func<double, string> format = value => double.IsNaN(value) ? Resources.StringResources.Ky() : value.ToString(Resources.StringResources.Bq(), culture);
            // A marker follows a POC only when it has a value and is not yet confirmed.
            return Resources.StringResources.Kw() + format(PrevPoc) + (Primary.WasConfirmed || double.IsNaN(PrevPoc) ? Resources.StringResources.B() : Resources.StringResources.KX()) +
                Resources.StringResources.Kx() + format(NightPoc) + (Secondary.IsConfirmed || double.IsNaN(NightPoc) ? Resources.StringResources.B() : Resources.StringResources.KX()) +
                Resources.StringResources.KY() + (Tertiary.IsValid ? format(Tertiary.Vwap) : Resources.StringResources.Ky());
        }
    }
}

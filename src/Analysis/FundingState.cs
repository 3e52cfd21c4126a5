using System;
using System.Collections.Generic;
using System.Globalization;

namespace Analysis
{
    /// <summary>
    /// What the suite keeps per funded account between sessions: the first equity seen, the
    /// high-water and low-water marks, the known maximum the firm reports, and the balance at the
    /// start of the current trading day.
    /// </summary>
    public sealed class FundingState
    {
        public double StartBalance = double.NaN;
        public double PeakBalance = double.NaN;
        public double LowWaterMark = double.NaN;
        public double KnownMaximum = double.NaN;
        public DateTime Day = DateTime.MinValue;
        public double DayStartBalance = double.NaN;
        public DateTime UpdatedUtc = DateTime.MinValue;
        public string Instrument = "";

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>The largest finite value among the stored peak, the known maximum and value; NaN when none is finite.</summary>
        public double MaxFinite(double value)
        {
            double max = double.NaN;
            foreach (double v in new[] { PeakBalance, KnownMaximum, value })
            {
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (double.IsNaN(max) || v > max) max = v;
            }
            return max;
        }

        internal string ToText()
        {
            return "start=" + StartBalance.ToString("R", Invariant) + "\n"
                + "peak=" + PeakBalance.ToString("R", Invariant) + "\n"
                + "low=" + LowWaterMark.ToString("R", Invariant) + "\n"
                + "known=" + KnownMaximum.ToString("R", Invariant) + "\n"
                + "day=" + Day.ToString("yyyy-MM-dd", Invariant) + "\n"
                + "daystart=" + DayStartBalance.ToString("R", Invariant) + "\n"
                + "updated=" + UpdatedUtc.Ticks.ToString(Invariant) + "\n"
                + "inst=" + (Instrument ?? "").Replace("\n", " ") + "\n";
        }

        /// <summary>Throws FormatException on a line or number it cannot read.</summary>
        internal static FundingState Parse(string text)
        {
            FundingState s = new FundingState();
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) throw new FormatException(line);
                values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            if (values.Count == 0) throw new FormatException();
            string v;
            if (values.TryGetValue("start", out v)) s.StartBalance = double.Parse(v, NumberStyles.Float, Invariant);
            if (values.TryGetValue("peak", out v)) s.PeakBalance = double.Parse(v, NumberStyles.Float, Invariant);
            if (values.TryGetValue("low", out v)) s.LowWaterMark = double.Parse(v, NumberStyles.Float, Invariant);
            if (values.TryGetValue("known", out v)) s.KnownMaximum = double.Parse(v, NumberStyles.Float, Invariant);
            if (values.TryGetValue("day", out v)) s.Day = DateTime.ParseExact(v, "yyyy-MM-dd", Invariant);
            if (values.TryGetValue("daystart", out v)) s.DayStartBalance = double.Parse(v, NumberStyles.Float, Invariant);
            if (values.TryGetValue("updated", out v)) s.UpdatedUtc = new DateTime(long.Parse(v, Invariant), DateTimeKind.Utc);
            if (values.TryGetValue("inst", out v)) s.Instrument = v;
            return s;
        }
    }
}

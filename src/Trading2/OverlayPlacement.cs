using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Trading2
{
    /// <summary>
    /// Saved placement of the floating order panel on one chart: position, width, scale and one
    /// extra value (the account last used). A NaN Left means no placement was saved yet.
    /// </summary>
    public sealed class OverlayPlacement
    {
        public double Left = double.NaN;
        public double Top = double.NaN;
        public double Width = double.NaN;
        public double Scale = 1d;
        public string Extra = string.Empty;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// File name of a chart's layout: instrument and period with the characters a file name
        /// cannot hold replaced by '_', and a four-character extension.
        /// </summary>
        public static string BuildKey(string instrument, string period)
        {
            return BuildKeyTrimmed(instrument, period) + ".txt";
        }

        /// <summary>The same key without its extension.</summary>
        public static string BuildKeyTrimmed(string instrument, string period)
        {
            return Safe(instrument) + "_" + Safe(period);
        }

        private static string Safe(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == ' ' ? '_' : c);
            return sb.ToString();
        }

        public string Serialize()
        {
            return "left=" + Left.ToString("R", Inv) + "\ntop=" + Top.ToString("R", Inv) + "\nwidth=" + Width.ToString("R", Inv)
                + "\nscale=" + Scale.ToString("R", Inv) + "\nextra=" + (Extra ?? string.Empty) + "\n";
        }

        /// <summary>
        /// Null or empty text gives the default placement. Unknown keys and unreadable numbers are
        /// skipped; a scale that is not positive stays 1.
        /// </summary>
        public static OverlayPlacement Parse(string text)
        {
            var p = new OverlayPlacement();
            if (string.IsNullOrEmpty(text)) return p;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                double d;
                bool num = double.TryParse(value, NumberStyles.Float, Inv, out d);
                if (key == "left" && num) p.Left = d;
                else if (key == "top" && num) p.Top = d;
                else if (key == "width" && num) p.Width = d;
                else if (key == "scale" && num && d > 0) p.Scale = d;
                else if (key == "extra") p.Extra = value;
            }
            return p;
        }
    }
}

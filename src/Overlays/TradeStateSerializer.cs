/*
 * Converts an order panel's state to tab-separated text lines and applies such text back onto a
 * panel. Serialize writes fixed lines for the trade and scaling modes, the stop flag, the risk
 * limits, the risk guard state, the scale settings and an optional note, then lets AutoTrade
 * append its own records. ApplyLines reads only lines that start with one prefix and dispatches on
 * the second field. It hands any line with an unrecognised key to AutoTrade.LoadRecord and calls
 * Refresh once after the whole text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VelneFenLib.MCEPro;
using Trading;

namespace Overlays
{
    /// <summary>
    /// Serializa/deserializa el estado del panel de órdenes a texto plano,
    /// una entrada por línea con campos separados por tabuladores.
    /// </summary>
    public static class TradeStateSerializer
    {
        /// <summary>
        /// Invariant culture keeps decimal separators the same whatever the machine's locale, for
        /// both writing and reading.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// NaN is written as a fixed resource string rather than through the numeric format, so it
        /// is never formatted as a number.
        /// </summary>
        private static string FormatNumber(double value) { return double.IsNaN(value) ? Resources.StringResources.Bfo() : value.ToString(Resources.StringResources.Ll(), Culture); }

        private static double ParseNumber(string text)
        {
            double result;
            // Unparsable text becomes NaN instead of throwing, and callers rely on NaN failing
            // later comparisons.
            return double.TryParse(text, NumberStyles.Float, Culture, out result) ? result : double.NaN;
        }

        private static int ParseInt(string text)
        {
            int result;
            // Unparsable text becomes 0; callers either clamp this or cast it to an enum.
            return int.TryParse(text, NumberStyles.Integer, Culture, out result) ? result : 0;
        }

        public static string Serialize(OrderPanel panel)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.StringResources.BYB()).Append(Resources.StringResources.BYb()).Append('\n');
            // Enum values are written as their integer values, and ApplyLines casts them back with
            // ParseInt.
            sb.Append(Resources.StringResources.BYC()).Append((int)panel.AutoTrade.TradeMode).Append('\t').Append((int)panel.AutoTrade.ScalingMode).Append('\n');
            sb.Append(Resources.StringResources.BYc()).Append(panel.Context.IsStopping ? 1 : 0).Append('\n');
            sb.Append(Resources.StringResources.BYD()).Append(FormatNumber(panel.RiskGuard.MaxDailyLoss)).Append('\t').Append(FormatNumber(panel.RiskGuard.MaxPositionLoss)).Append('\n');
            sb.Append(Resources.StringResources.BYd()).Append(panel.RiskGuard.Symbol).Append('\t').Append(FormatNumber(panel.RiskGuard.Realized)).Append('\t').Append(panel.RiskGuard.LimitReached ? 1 : 0).Append('\t').Append(FormatNumber(panel.RiskGuard.PeakPnl)).Append('\n');
            sb.Append(Resources.StringResources.BYE()).Append(panel.ScaleSettings.UseFixedTarget ? 1 : 0).Append('\t').Append(panel.ScaleSettings.FixedTargetTicks).Append('\t').Append(panel.ScaleSettings.UseLadderTarget ? 1 : 0).Append('\t').Append(panel.ScaleSettings.LadderStepTicks).Append('\t').Append(panel.ScaleSettings.LadderSizeTicks).Append('\n');
            // The note line is written only when the panel has at least one candidate.
            if (panel.Candidates.Count > 0)
                sb.Append(Resources.StringResources.BYe()).Append(panel.Settings.Note).Append('\n');
            // AutoTrade appends to the same builder, so its records follow the fixed lines in the
            // output.
            panel.AutoTrade.SaveState(sb);
            return sb.ToString();
        }

        public static List<string> ApplyLines(string text, OrderPanel panel)
        {
            List<string> messages = new List<string>();
            if (string.IsNullOrEmpty(text)) return messages;

            foreach (string rawLine in text.Split('\n'))
            {
                // Trimming '\r' lets text with CRLF line endings match the prefix and keys.
                string line = rawLine.Trim('\r', '\n');
                if (!line.StartsWith(Resources.StringResources.BYF(), StringComparison.Ordinal)) continue;
                string[] fields = line.Split('\t');
                // Fields[0] holds the prefix and fields[1] the key, so shorter lines are skipped.
                if (fields.Length < 2) continue;

                string key = fields[1];
                if (key == Resources.StringResources.BYf())
                {
                    if (fields.Length >= 3)
                    {
                        MpTradeMode mode = (MpTradeMode)ParseInt(fields[2]);
                        // The saved mode is applied only when its value is below the current one.
                        // For example, current 2 and saved 1 applies 1, while saved 3 is ignored,
                        // so loading can never raise the mode.
                        if (mode < panel.AutoTrade.TradeMode)
                        {
                            panel.AutoTrade.SetTradeMode(mode, Resources.StringResources.BYI());
                            messages.Add(Resources.StringResources.BYi() + mode);
                        }
                    }
                }
                else if (key == Resources.StringResources.BYG())
                {
                    if (fields.Length >= 3 && fields[2] == Resources.StringResources.Br())
                    {
                        panel.Context.IsStopping = true;
                        messages.Add(Resources.StringResources.BYG());
                    }
                }
                else if (key == Resources.StringResources.BYg())
                {
                    if (fields.Length >= 4)
                    {
                        double savedStart = ParseNumber(fields[2]), savedCurrent = ParseNumber(fields[3]);
                        // The saved limits are only compared with the current ones, never applied.
                        // If either side is NaN, the difference is NaN, the test is false and no
                        // message is added.
                        if (Math.Abs(savedStart - panel.RiskGuard.MaxDailyLoss) > 1e-9 || Math.Abs(savedCurrent - panel.RiskGuard.MaxPositionLoss) > 1e-9)
                        {
                            messages.Add(Resources.StringResources.BYJ() + fields[2] + Resources.StringResources.bi() + fields[3] + Resources.StringResources.bV() + NumberFormat.FormatDecimal(panel.RiskGuard.MaxDailyLoss) + Resources.StringResources.bi() + NumberFormat.FormatDecimal(panel.RiskGuard.MaxPositionLoss));
                        }
                    }
                }
                else if (key == Resources.StringResources.BLD())
                {
                    if (fields.Length >= 5)
                    {
                        double price = ParseNumber(fields[3]);
                        // Any value other than the resource string counts as direction -1.
                        int direction = fields[4] == Resources.StringResources.Br() ? 1 : -1;
                        int count = panel.Context.ClosedPositions.Count;
                        // The sixth field is optional; without it the filled price passed on is
                        // NaN.
                        double filledPrice = fields.Length >= 6 ? ParseNumber(fields[5]) : double.NaN;
                        panel.RiskGuard.Update(fields[2], price, direction > 0, count, filledPrice);
                        messages.Add(Resources.StringResources.BYj() + fields[2] + Resources.StringResources.Bs() + fields[3]);
                    }
                }
                else if (key == Resources.StringResources.BYH())
                {
                    // A candidate is restored only while no position is open. A message is added
                    // only if SelectCandidate accepts the trimmed name.
                    if (fields.Length >= 3 && panel.Context.Position == null)
                    {
                        string candidate = fields[2].Trim();
                        if (panel.SelectCandidate(candidate))
                            messages.Add(Resources.StringResources.BYK() + candidate);
                    }
                }
                else if (key == Resources.StringResources.BYh())
                {
                    if (fields.Length >= 7)
                    {
                        panel.ScaleSettings.UseFixedTarget = (fields[2] == Resources.StringResources.Br());
                        // Math.Max clamps bad or non-positive counts to 1; for example, unparsable
                        // text gives 0, which becomes 1.
                        panel.ScaleSettings.FixedTargetTicks = Math.Max(1, ParseInt(fields[3]));
                        panel.ScaleSettings.UseLadderTarget = (fields[4] == Resources.StringResources.Br());
                        panel.ScaleSettings.LadderStepTicks = Math.Max(1, ParseInt(fields[5]));
                        panel.ScaleSettings.LadderSizeTicks = Math.Max(1, ParseInt(fields[6]));
                    }
                }
                else
                {
                    // Lines with the prefix but an unknown key are passed through whole, including
                    // the prefix and key fields.
                    panel.AutoTrade.LoadRecord(fields);
                }
            }
            // Refresh runs once after every line has been applied, even when nothing matched.
            panel.AutoTrade.Refresh();
            return messages;
        }
    }
}

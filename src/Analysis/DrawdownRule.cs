using System;
using System.Collections.Generic;
using System.Globalization;
using VelneFenLib;

namespace Analysis
{
    /// <summary>
    /// The funded-account rules of one account: the account drawdown with its mode, whether the
    /// Auto closes on a breach, the start balance, the day and evaluation profit targets and the
    /// known high-water mark. Stored per account as the text ToSettingsText writes.
    /// </summary>
    public sealed class DrawdownRule
    {
        public double AccountDrawdown;
        public ScDrawdownMode Mode;
        public bool Enabled;
        /// <summary>The start balance of the account; 0 = the first equity seen.</summary>
        public double DrawdownLimit;
        public double DayTarget;
        public double EvaluationTarget;
        /// <summary>The high-water mark the funding firm reports; 0 = not used.</summary>
        public double TrailingFloor;

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>True when at least one rule is on (drawdown, day target or evaluation target).</summary>
        public bool Any
        {
            get { return AccountDrawdown > 0d || DayTarget > 0d || EvaluationTarget > 0d; }
        }

        public static string ModeLabel(ScDrawdownMode mode)
        {
            return mode.ToString();
        }

        public string ToSettingsText()
        {
            return "dd=" + AccountDrawdown.ToString("R", Invariant)
                + ";mode=" + ((int)Mode).ToString(Invariant)
                + ";close=" + (Enabled ? "1" : "0")
                + ";start=" + DrawdownLimit.ToString("R", Invariant)
                + ";day=" + DayTarget.ToString("R", Invariant)
                + ";eval=" + EvaluationTarget.ToString("R", Invariant)
                + ";known=" + TrailingFloor.ToString("R", Invariant);
        }

        /// <summary>
        /// Reads the text ToSettingsText writes. Unknown keys and unreadable or negative numbers
        /// are left at 0, so a damaged text turns the rule off instead of failing.
        /// </summary>
        public static DrawdownRule Parse(string text)
        {
            DrawdownRule rule = new DrawdownRule();
            foreach (string part in (text ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                double number;
                if (!double.TryParse(value, NumberStyles.Float, Invariant, out number) || double.IsNaN(number) || double.IsInfinity(number) || number < 0d) continue;
                switch (key)
                {
                    case "dd": rule.AccountDrawdown = number; break;
                    case "mode": rule.Mode = (ScDrawdownMode)(int)number; break;
                    case "close": rule.Enabled = number != 0d; break;
                    case "start": rule.DrawdownLimit = number; break;
                    case "day": rule.DayTarget = number; break;
                    case "eval": rule.EvaluationTarget = number; break;
                    case "known": rule.TrailingFloor = number; break;
                }
            }
            return rule;
        }
    }
}

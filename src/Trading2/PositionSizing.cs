/*
 * Describes the loss, gain and quantity limits of one account and combines several accounts into
 * one set of limits. It also stores signal settings as key=value text. Merge folds the inputs into
 * a copy of the first one that has data, tightening each limit in turn. The result is therefore a
 * new object, and the inputs keep their values. SignalSettings writes and reads its four numbers
 * and two texts with Formatting.Culture, and ParseSettings leaves any value it cannot read at its
 * default.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace Trading2
{
    /// <summary>
    /// Límites de pérdida y tamaño disponibles, y su combinación entre cuentas.
    /// </summary>
    public sealed class PositionSizing
    {
        /// <summary>False = no aplica.</summary>
        public bool HasData;
        public double Target;
        public double Stop;
        public double MaxLoss;
        public double MaxGain;
        public double Slippage;
        public int MinQuantity;
        public int MaxQuantity;
        public ScRpcDdModo DrawdownMode;
        public ScRpcDdCalculo DrawdownCalc;

        public string Describe()
        {
            // Without data the summary is only acG(). Otherwise the nine values are joined with
            // p() in a fixed order, doubles with format Eo() and all values with
            // Formatting.Culture.
            if (!HasData) return StringResources.acG();
            return string.Join(StringResources.p(), new[] {
                Target.ToString(StringResources.Eo(), Formatting.Culture), Stop.ToString(StringResources.Eo(), Formatting.Culture), DrawdownMode.ToString(),
                DrawdownCalc.ToString(), MaxLoss.ToString(StringResources.Eo(), Formatting.Culture), MaxGain.ToString(StringResources.Eo(), Formatting.Culture),
                Slippage.ToString(StringResources.Eo(), Formatting.Culture), MinQuantity.ToString(Formatting.Culture), MaxQuantity.ToString(Formatting.Culture)
            });
        }

        /// <summary>
        /// Límite más estrecho de dos cuentas. Solo los valores que acotan entran en el mínimo
        /// (un 0 significa que esa cuenta no acota ese extremo).
        /// </summary>
        private static double TightestLimit(double first, double second) => first <= 0 ? second : second <= 0 ? first : Math.Min(first, second);

        /// <summary>
        /// Returns null when no input has data. Null items and items with HasData false are
        /// skipped.
        /// </summary>
        public static PositionSizing Merge(System.Collections.Generic.IEnumerable<PositionSizing> items)
        {
            PositionSizing merged = null;
            foreach (PositionSizing item in items)
            {
                if (item == null || !item.HasData) continue;
                // The first usable item is shallow-copied so that later tightening never writes
                // into an input. Fields not merged below, such as ScaleK, Period or Capital, keep
                // that first item's values.
                if (merged == null) { merged = (PositionSizing)item.MemberwiseClone(); continue; }
                // Each limit takes the smaller positive value, with zero or below read as
                // unbounded. Limits 0 and 20 give 20, limits 15 and 20 give 15, and 0 with 0 stays
                // 0.
                merged.Target = TightestLimit(merged.Target, item.Target);
                merged.Stop = TightestLimit(merged.Stop, item.Stop);
                merged.MaxLoss = TightestLimit(merged.MaxLoss, item.MaxLoss);
                merged.MaxGain = TightestLimit(merged.MaxGain, item.MaxGain);
                merged.Slippage = TightestLimit(merged.Slippage, item.Slippage);
                // Quantities use a plain minimum with no unbounded case, so an account with 0
                // brings the merged quantity to 0.
                merged.MinQuantity = Math.Min(merged.MinQuantity, item.MinQuantity);
                merged.MaxQuantity = Math.Min(merged.MaxQuantity, item.MaxQuantity);
                // The mode changes only to MOVIL, from any mode, or to MOVIL_HASTA_CAPITAL, from
                // PARADA. Example: the inputs PARADA, then MOVIL_HASTA_CAPITAL, then PARADA end as
                // MOVIL_HASTA_CAPITAL.
                if (item.DrawdownMode == ScRpcDdModo.MOVIL || (item.DrawdownMode == ScRpcDdModo.MOVIL_HASTA_CAPITAL && merged.DrawdownMode == ScRpcDdModo.PARADA)) merged.DrawdownMode = item.DrawdownMode;
                // Any input using INTRADIA sets the merged calculation to INTRADIA.
                if (item.DrawdownCalc == ScRpcDdCalculo.INTRADIA) merged.DrawdownCalc = ScRpcDdCalculo.INTRADIA;
            }
            return merged;
        }

        public double ScaleK = 4.5;
        public double ScaleFactor = 1.2;
        public int Period = 1;
        public double Capital = 100;
        public bool UseCapital = true;
    }

    /// <summary>
    /// Ajustes de señal guardados como texto clave=valor separados por ';'.
    /// </summary>
    public sealed class SignalSettings
    {
        public bool IsEnabled;

        /// <summary>
        /// Each number is written after its key text using format Ll() and Formatting.Culture;
        /// Label and Note are written as they are.
        /// </summary>
        public string ToSettingsString()
        {
            var culture = Formatting.Culture;
            return StringResources.bsg() + FirstValue.ToString(StringResources.Ll(), culture) + StringResources.bsH() + SecondValue.ToString(StringResources.Ll(), culture) + StringResources.bsh() + ThirdValue.ToString(StringResources.Ll(), culture) + StringResources.bsI() + FourthValue.ToString(StringResources.Ll(), culture) + StringResources.bsi() + Label + StringResources.bsJ() + Note;
        }

        public static SignalSettings ParseSettings(string text)
        {
            SignalSettings settings = new SignalSettings();
            if (string.IsNullOrEmpty(text))
            {
                return settings;
            }
            // Entries are split on ';' and then each on its first '=', so a value may itself
            // contain '='.
            string[] parts = text.Split(new char[] { ';' });
            foreach (string part in parts)
            {
                int separator = part.IndexOf('=');
                // Requiring separator > 0 drops entries that have no '=' and entries whose key is
                // empty.
                if (separator > 0)
                {
                    string key = part.Substring(0, separator);
                    string value = part.Substring(separator + 1);
                    double number;
                    // A numeric key is applied only when its value parses with Formatting.Culture,
                    // so a failed parse keeps NaN or an earlier readable occurrence of that key.
                    // For Label and Note, the last occurrence wins. Unknown keys are ignored.
                    bool isNumber = double.TryParse(value, global::System.Globalization.NumberStyles.Float, Formatting.Culture, out number);
                    if (key == StringResources.bsj() && isNumber)
                        settings.FirstValue = number;
                    else if (key == StringResources.bsK() && isNumber)
                        settings.SecondValue = number;
                    else if (key == StringResources.bsk() && isNumber)
                        settings.ThirdValue = number;
                    else if (key == StringResources.bsL() && isNumber)
                        settings.FourthValue = number;
                    else if (key == StringResources.bsl())
                        settings.Label = value;
                    else if (key == StringResources.bsM())
                        settings.Note = value;
                }
            }
            return settings;
        }

        /// <summary>
        /// NaN marks a number that was never set or never parsed.
        /// </summary>
        public double FirstValue = double.NaN;
        public double SecondValue = double.NaN;
        public double ThirdValue = double.NaN;
        public double FourthValue = double.NaN;
        public string Label = StringResources.B();
        public string Note = StringResources.B();
    }
}

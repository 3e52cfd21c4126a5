/*
 * Four boolean flags serialise to a four-part code in flag order 0, 1, 2, 3 and can be parsed
 * back. A config line stores a reference code next to the flags. ParseConfigLine keeps the stored
 * flags only when that reference equals the defaults' current code; otherwise it returns a fresh
 * copy of the defaults.
 */
using Resources;

namespace Trading2
{
    public sealed class FlagSet
    {
        public bool Flag3;
        /// <summary>
        /// Flags 0–2 start on and Flag3 starts off.
        /// </summary>
        public bool Flag0 = true;
        public bool Flag1 = true;
        public bool Flag2 = true;

        private static string FlagText(bool on)
        {
            return on ? StringResources.flagOn() : StringResources.flagOff();
        }

        public string Code
        {
            get { return FlagText(Flag0) + FlagText(Flag1) + FlagText(Flag2) + FlagText(Flag3); }
        }

        /// <summary>
        /// Reads exactly four characters, where '1' means on and any other character means off.
        /// Null or any other length leaves the constructor defaults.
        /// </summary>
        public static FlagSet ParseFlags(string code)
        {
            FlagSet flags = new FlagSet();
            if (code != null && code.Length == 4)
            {
                flags.Flag0 = code[0] == '1';
                flags.Flag1 = code[1] == '1';
                flags.Flag2 = code[2] == '1';
                flags.Flag3 = code[3] == '1';
            }
            return flags;
        }

        public static string BuildConfigLine(FlagSet reference, FlagSet flags)
        {
            return StringResources.configCodePrefix() + reference.Code + StringResources.configFlagsSeparator() + flags.Code;
        }

        public static FlagSet ParseConfigLine(string line, FlagSet defaults)
        {
            if (string.IsNullOrEmpty(line)) return ParseFlags(defaults.Code);
            string code = null;
            string flags = null;
            // Splits on ';' and then at the first '='. Parts with no '=' or an empty key are
            // skipped, and a repeated key overwrites the earlier value.
            foreach (string part in line.Trim().Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq);
                string value = part.Substring(eq + 1);
                if (key == StringResources.configCodeKey())
                {
                    code = value;
                }
                else if (key == StringResources.configFlagsKey())
                {
                    flags = value;
                }
            }
            // A reference code that differs from defaults.Code, or flags that are missing or not
            // four characters long, discards the stored flags.
            if (code != defaults.Code || flags == null || flags.Length != 4)
            {
                return ParseFlags(defaults.Code);
            }
            return ParseFlags(flags);
        }

        /// <summary>
        /// Upper-cases the name, flips the flag whose resource name matches and reports whether any
        /// did; flags 1 and 3 each accept two names.
        /// </summary>
        public bool Toggle(string name)
        {
            string key = (name ?? StringResources.blank()).ToUpperInvariant();
            if (key == StringResources.toggleFlag0())
            {
                Flag0 = !Flag0;
                return true;
            }
            if (key == StringResources.toggleFlag1() || key == StringResources.toggleFlag1Alt())
            {
                Flag1 = !Flag1;
                return true;
            }
            if (key == StringResources.toggleFlag2())
            {
                Flag2 = !Flag2;
                return true;
            }
            if (key == StringResources.toggleFlag3() || key == StringResources.toggleFlag3Alt())
            {
                Flag3 = !Flag3;
                return true;
            }
            return false;
        }
    }
}

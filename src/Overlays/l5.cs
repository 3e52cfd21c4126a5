using System;
using System.Collections.Generic;

namespace Overlays
{
    /// <summary>
    /// Holds user alert settings. The three levels are kept as separate fields.
    /// </summary>
    public sealed class AlertSettings
    {
        public bool Enabled;

        public string Note = Resources.StringResources.PY();

        public int Threshold = 1;
        public int FirstLevel = 20;
        public int SecondLevel = 40;
        public int ThirdLevel = 80;

        public bool ShowBanner = true;
        public int BannerLines = 4;

        public bool ShowAlert = true;
        public int AlertRepeats = 3;
    }

    /// <summary>
    /// Text, colours and flags shown by the chart overlay.
    /// </summary>
    public sealed class OverlayLabels
    {
        public bool Flag01;
        public int Count01;
        public bool Flag02;
        public bool Flag03;
        public bool Flag04;
        public bool Flag05;
        public bool Flag06;
        public bool Flag07;
        public bool Flag08;
        public int Count02;
        public int Count03;
        public int Count04;
        public bool Flag09;
        public bool Flag10;
        public bool Flag11;
        public bool Flag12;
        public bool Flag13;
        public bool Flag14;
        public bool Flag15;
        public bool Flag16;
        public bool Flag17;
        public bool Flag18;
        public bool Flag19;
        public bool Flag20;
        public bool Flag21;
        public bool Flag22;

        public double Value01;
        public double Value02;
        public double Value03;

        public bool Flag23;
        public bool Flag24;
        public bool Flag25;
        public bool Flag26;
        public bool Flag27;
        public bool Flag28;
        public bool Flag29;
        public bool Flag30;
        public bool HasPosition;
        public bool Flag31;

        public string Text01 = Resources.StringResources.NZ();
        public string Text02 = Resources.StringResources.B();
        public string Text03 = Resources.StringResources.B();
        public string Text04 = Resources.StringResources.B();
        public string Text05 = Resources.StringResources.B();
        public string Text06 = Resources.StringResources.B();
        public string Text07 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color01 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string Text08 = Resources.StringResources.Ba();

        public string Text09 = Resources.StringResources.bac();
        public string Text10 = Resources.StringResources.Ba();
        public string Text11 = Resources.StringResources.Ba();
        public string Text12 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color02 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor Color03 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor Color04 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor Color05 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string Text13 = Resources.StringResources.B();
        public string Text14 = Resources.StringResources.BZp();
        public int Count05 = 1;
        public string Text15 = Resources.StringResources.B();

        public string Text16 = Resources.StringResources.PY();
        public string Text17 = Resources.StringResources.BzB();
        public string Text18 = Resources.StringResources.Ba();
        public string Text19 = Resources.StringResources.Ba();
        public string Text20 = Resources.StringResources.Ba();
        public string Text21 = Resources.StringResources.Ba();
        public VelneFenLib.MCEPro.MpOverlayColor Color06 = VelneFenLib.MCEPro.MpOverlayColor.Target;
        public bool Flag32 = true;
        public bool Flag33 = true;
        public string Text22 = Resources.StringResources.Bzb();
        public string Text23 = Resources.StringResources.B();

        public string Text24 = Resources.StringResources.Bzd();
        public string Text25 = Resources.StringResources.B();
        public string Text26 = Resources.StringResources.Zw();
        public string Text27 = Resources.StringResources.B();
        public bool Flag34 = true;
        public bool Flag35 = true;
        public string Text28 = Resources.StringResources.B();
        public string Text29 = Resources.StringResources.B();
        public string Text30 = Resources.StringResources.B();
        public string Text31 = Resources.StringResources.B();
        public string Text32 = Resources.StringResources.B();
        public string Text33 = Resources.StringResources.Bze();
        public string Text34 = Resources.StringResources.B();
        public string Text35 = Resources.StringResources.B();
        public string Text36 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color07 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        /// <summary>
        /// The lists are readonly, so their contents are cleared and refilled rather than the lists
        /// being replaced.
        /// </summary>
        public readonly System.Collections.Generic.List<string> List01 = new System.Collections.Generic.List<string>();
        public string Text37 = Resources.StringResources.avS();

        public string Text38 = Resources.StringResources.B();
        public string Text39 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color08 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor Color09 = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
        public string Text40 = Resources.StringResources.Ba();
        public string Text41 = Resources.StringResources.Ba();
        public string Text42 = Resources.StringResources.B();
        public string Text43 = Resources.StringResources.B();

        public VelneFenLib.MCEPro.MpOverlayColor Color10 = VelneFenLib.MCEPro.MpOverlayColor.Allowed;
        public VelneFenLib.MCEPro.MpOverlayColor Color11 = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
        public double Value04 = double.NaN;
        public double Value05 = double.NaN;
        public string Text44 = Resources.StringResources.B();
        public string Text45 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color12 = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string Text46 = Resources.StringResources.B();
        public bool Flag36 = true;
        public bool Flag37 = true;
        public bool Flag38 = true;
        public string Text47 = Resources.StringResources.B();
        public string Text48 = Resources.StringResources.B();

        public string Text49 = Resources.StringResources.B();
        public readonly System.Collections.Generic.List<string> List02 = new System.Collections.Generic.List<string>();
        public string Text50 = Resources.StringResources.B();
        public string Text51 = Resources.StringResources.B();
        public bool Flag39 = true;
        public string Text52 = Resources.StringResources.B();
        public string Text53 = Resources.StringResources.atD();
        public string Text54 = Resources.StringResources.B();
        public string Text55 = Resources.StringResources.B();
        public string Text56 = Resources.StringResources.B();
        public string Text57 = Resources.StringResources.B();
        public string Text58 = Resources.StringResources.B();
        public string Text59 = Resources.StringResources.B();
        public string Text60 = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor Color13 = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
        public string Text61 = Resources.StringResources.B();
        public string Text62 = Resources.StringResources.B();
        public string Text63 = Resources.StringResources.B();
        public string Text64 = Resources.StringResources.B();
        public string Text65 = Resources.StringResources.B();

        public readonly System.Collections.Generic.List<string> List03 = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> List04 = new System.Collections.Generic.List<string>();

        public bool Flag40 = true;
        public string Text66 = Resources.StringResources.B();
        public string Text67 = Resources.StringResources.B();
        public string Text68 = Resources.StringResources.B();
        public string Text69 = Resources.StringResources.BYM();
        public VelneFenLib.MCEPro.MpOverlayColor Color14 = VelneFenLib.MCEPro.MpOverlayColor.ScaleIn;
        public string PositionText = Resources.StringResources.B();

        public string PriceText = Resources.StringResources.B();
        public string RiskText = Resources.StringResources.B();
        public string PnlText = Resources.StringResources.B();
        public string MismatchText = Resources.StringResources.B();
        public string IdleText = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor PositionColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor PnlColor = VelneFenLib.MCEPro.MpOverlayColor.Text;
        public readonly System.Collections.Generic.List<string> List05 = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> List06 = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> List07 = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> List08 = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<bool> FlagList = new System.Collections.Generic.List<bool>();
        public string Text70 = Resources.StringResources.B();
        public string Text71 = Resources.StringResources.B();
        public string Text72 = Resources.StringResources.B();
        public string Text73 = Resources.StringResources.B();
        public string Text74 = Resources.StringResources.B();
        public string Text75 = Resources.StringResources.Bpt();
        public string Text76 = Resources.StringResources.B();

        public readonly System.Collections.Generic.List<string> List09 = new System.Collections.Generic.List<string>();

        public readonly System.Collections.Generic.List<string> List10 = new System.Collections.Generic.List<string>();

        public string Text77 = Resources.StringResources.B();
    }

    /// <summary>
    /// Pairs of full-size and mini contract symbols.
    /// </summary>
    public static class SymbolAliases
    {
        /// <summary>
        /// This is a linear scan that returns the first pair containing the symbol. Unknown symbols
        /// give null, and so does a null symbol because no pair entry is null.
        /// </summary>
        private static string[] FindPair(string symbol)
        {
            foreach (var pair in Pairs)
            {
                if (pair[0] == symbol || pair[1] == symbol)
                {
                    return pair;
                }
            }
            return null;
        }

        /// <summary>
        /// This returns the other member of the pair, not necessarily the first one. Unknown
        /// symbols give null.
        /// </summary>
        public static string GetCanonical(string symbol)
        {
            var pair = FindPair(symbol);
            if (pair == null)
            {
                return null;
            }
            return pair[0] == symbol ? pair[1] : pair[0];
        }

        public static bool IsKnown(string symbol)
        {
            return FindPair(symbol) != null;
        }

        /// <summary>
        /// Keys are compared exactly and are case-sensitive. A null symbol is treated as empty.
        /// </summary>
        public static Trading.ContractSpec CreateOrderInfo(string symbol)
        {
            var key = symbol ?? Resources.StringResources.B();
            if (key == Resources.StringResources.PY())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 2.0, TickSize = 0.25 };
            }
            if (key == Resources.StringResources.Cf())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 50.0, TickSize = 0.25 };
            }
            if (key == Resources.StringResources.xp())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 5.0, TickSize = 0.25 };
            }
            if (key == Resources.StringResources.Cg())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 5.0, TickSize = 1.00 };
            }
            if (key == Resources.StringResources.xQ())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 0.5, TickSize = 1.00 };
            }
            if (key == Resources.StringResources.CG())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 50.0, TickSize = 0.1 };
            }
            if (key == Resources.StringResources.xq())
            {
                return new Trading.ContractSpec { Symbol = symbol, PointValue = 5.0, TickSize = 0.1 };
            }
            // Unmatched symbols get point value 20 and tick 0.25. A null or empty symbol takes the
            // first pair's first name.
            return new Trading.ContractSpec {
                Symbol = string.IsNullOrEmpty(symbol) ? Resources.StringResources.CF() : symbol,
                PointValue = 20.0,
                TickSize = 0.25,
            };
        }

        public static bool IsSecondary(string symbol)
        {
            var pair = FindPair(symbol);
            return pair != null && pair[1] == symbol;
        }

        /// <summary>
        /// Unknown symbols are returned unchanged rather than as null.
        /// </summary>
        public static string GetPrimary(string symbol)
        {
            var pair = FindPair(symbol);
            if (pair == null)
            {
                return symbol;
            }
            return pair[0];
        }

        /// <summary>
        /// Unknown symbols are returned unchanged rather than as null.
        /// </summary>
        public static string GetSecondary(string symbol)
        {
            var pair = FindPair(symbol);
            if (pair == null)
            {
                return symbol;
            }
            return pair[1];
        }

        /// <summary>
        /// Rewrites a key that starts with one symbol of a pair so that it starts with the other.
        /// </summary>
        public static string BuildRelation(string key, string symbol)
        {
            var partner = GetCanonical(symbol);
            if (partner == null || string.IsNullOrEmpty(key))
            {
                return Resources.StringResources.B();
            }
            if (!key.StartsWith(symbol + Resources.StringResources.Bs(), StringComparison.Ordinal))
            {
                return Resources.StringResources.B();
            }
            // Only the leading symbol is replaced, and the rest of the key, including the
            // separator, is kept.
            return partner + key.Substring(symbol.Length);
        }

        /// <summary>
        /// An empty symbol gives an empty list. Otherwise the symbol comes first, followed by its
        /// partner if requested and known.
        /// </summary>
        public static List<string> ListAliases(string symbol, bool includePartner)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(symbol))
            {
                return result;
            }
            result.Add(symbol);
            var partner = GetCanonical(symbol);
            if (partner != null && includePartner)
            {
                result.Add(partner);
            }
            return result;
        }

        /// <summary>
        /// The checks run in this order. Null means no message is needed: the request matches the
        /// current value, or nothing exceeds and there is no limit.
        /// </summary>
        public static string BuildMessage(string current, string requested, string displayName, bool exceeding, int maxCount, IList<string> allowed)
        {
            if (string.IsNullOrEmpty(requested))
            {
                return Resources.StringResources.baD();
            }
            if (allowed == null || !allowed.Contains(requested))
            {
                return Resources.StringResources.bad() + requested + Resources.StringResources.baE();
            }
            if (requested == current)
            {
                return null;
            }
            if (!exceeding && maxCount <= 0)
            {
                return null;
            }
            // The current value is shown when no display name is given.
            var name = string.IsNullOrEmpty(displayName) ? current : displayName;
            return Resources.StringResources.bae()
                + (exceeding ? Resources.StringResources.baF() : Resources.StringResources.B())
                + (exceeding && maxCount > 0 ? Resources.StringResources.DK() : Resources.StringResources.B())
                + (maxCount > 0 ? maxCount + Resources.StringResources.axR() : Resources.StringResources.B())
                + Resources.StringResources.baf()
                + name + Resources.StringResources.baG();
        }

        /// <summary>
        /// Index 0 is the primary and index 1 the secondary. Each symbol should appear only once
        /// because lookups stop at the first match.
        /// </summary>
        private static readonly string[][] Pairs = new string[][]
        {
            new string[] { Resources.StringResources.CF(), Resources.StringResources.PY() },
            new string[] { Resources.StringResources.Cf(), Resources.StringResources.xp() },
            new string[] { Resources.StringResources.Cg(), Resources.StringResources.xQ() },
            new string[] { Resources.StringResources.CG(), Resources.StringResources.xq() },
        };
    }
}

/*
 * Holds overlay settings, display state and symbol pairing. AlertSettings and OverlayLabels are
 * plain containers, and OverlayBuilder.Fill writes the position fields of OverlayLabels. Several
 * OverlayLabels properties read and write its short-named fields, so two names reach one value.
 * SymbolAliases keeps four fixed symbol pairs. Every lookup goes through FindPair, and the other
 * members use the returned pair to find a partner, a side, a contract spec, a rewritten key or a
 * list of aliases. BuildMessage checks a requested symbol against an allowed list and builds a
 * message when the change needs one.
 */
using System;
using System.Collections.Generic;

namespace Overlays
{
    /// <summary>
    /// Alerts are off by default, since Enabled stays false until set.
    /// </summary>
    public sealed class AlertSettings
    {
        public bool Enabled;

        public string Note = Resources.StringResources.PY();

        public int Threshold = 1;
        /// <summary>
        /// FirstLevel, SecondLevel and ThirdLevel default to the rising values 20, 40 and 80.
        /// Nothing here keeps them ordered or positive.
        /// </summary>
        public int FirstLevel = 20;
        public int SecondLevel = 40;
        public int ThirdLevel = 80;

        /// <summary>
        /// By default the banner and the alert are both shown, with 4 banner lines and 3 repeats.
        /// </summary>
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
        /// <summary>
        /// The fields from mdp through IsUnlicensed have no initializers, so a new instance starts
        /// with all of these flags false and these numbers zero.
        /// </summary>
        public bool mdp;
        public int mdt;
        public bool mdu;
        public bool mdv;
        public bool mdw;
        public bool mdx;
        public bool mec;
        public bool med;
        public bool mee;
        public int mef;
        public int meg;
        public int meh;
        public bool mei;
        public bool mej;
        public bool mek;
        public bool mel;
        public bool mem;
        public bool meo;
        public bool mep;
        public bool meq;
        public bool mer;
        public bool mes;
        public bool met;
        public bool meu;
        public bool mev;
        public bool mew;

        /// <summary>
        /// mff and mfg are also reachable as PrimaryTotal and SecondaryTotal. mfh has no alias.
        /// </summary>
        public double mff;
        public double mfg;
        public double mfh;

        public bool mex;
        public bool mfl;
        public bool mfy;
        public bool mfz;
        public bool mga;
        public bool mgb;
        public bool mgl;
        public bool IsLicensed;
        /// <summary>
        /// OverlayBuilder.Fill sets HasPosition to true for a non-zero quantity and to false when
        /// flat.
        /// </summary>
        public bool HasPosition;
        public bool IsUnlicensed;

        public string Title = Resources.StringResources.NZ();
        public string a = Resources.StringResources.B();
        public string B = Resources.StringResources.B();
        public string b = Resources.StringResources.B();
        public string C = Resources.StringResources.B();
        public string c = Resources.StringResources.B();
        public string D = Resources.StringResources.B();
        /// <summary>
        /// mdn is the backing field of StatusColor.
        /// </summary>
        public VelneFenLib.MCEPro.MpOverlayColor mdn = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string d = Resources.StringResources.Ba();

        public string E = Resources.StringResources.bac();
        public string e = Resources.StringResources.Ba();
        public string F = Resources.StringResources.Ba();
        public string f = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor mdq = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor mdr = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor mds = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor mdz = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string G = Resources.StringResources.B();
        public string g = Resources.StringResources.BZp();
        public int mdy = 1;
        public string H = Resources.StringResources.B();

        public string h = Resources.StringResources.PY();
        public string I = Resources.StringResources.BzB();
        public string i = Resources.StringResources.Ba();
        public string J = Resources.StringResources.Ba();
        public string j = Resources.StringResources.Ba();
        public string K = Resources.StringResources.Ba();
        public VelneFenLib.MCEPro.MpOverlayColor CaptionColor = VelneFenLib.MCEPro.MpOverlayColor.Target;
        public bool ShowAnalysis = true;
        public bool ShowPanel = true;
        public string k = Resources.StringResources.Bzb();
        public string L = Resources.StringResources.B();

        public string l = Resources.StringResources.Bzd();
        public string Caption = Resources.StringResources.B();
        public string m = Resources.StringResources.Zw();
        public string N = Resources.StringResources.B();
        public bool ShowModel = true;
        public bool ShowReference = true;
        public string n = Resources.StringResources.B();
        public string O = Resources.StringResources.B();
        public string o = Resources.StringResources.B();
        public string P = Resources.StringResources.B();
        public string p = Resources.StringResources.B();
        public string Q = Resources.StringResources.Bze();
        public string q = Resources.StringResources.B();
        public string R = Resources.StringResources.B();
        public string r = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor mdo = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        /// <summary>
        /// This is the list returned by SignalList. Because it is readonly, the list instance is
        /// fixed and only its contents change.
        /// </summary>
        public readonly System.Collections.Generic.List<string> mez = new System.Collections.Generic.List<string>();
        public string S = Resources.StringResources.avS();

        public string mfa = Resources.StringResources.B();
        public string T = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor mey = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor mfc = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
        public string t = Resources.StringResources.Ba();
        public string U = Resources.StringResources.Ba();
        public string u = Resources.StringResources.B();
        public string V = Resources.StringResources.B();

        public VelneFenLib.MCEPro.MpOverlayColor mfd = VelneFenLib.MCEPro.MpOverlayColor.Allowed;
        public VelneFenLib.MCEPro.MpOverlayColor mfe = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
        public double mfi = double.NaN;
        public double mfj = double.NaN;
        public string v = Resources.StringResources.B();
        public string W = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor mfk = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public string w = Resources.StringResources.B();
        public bool AccountsListed = true;
        public bool AppendAccount = true;
        public bool TipVisible = true;
        public string TipText = Resources.StringResources.B();
        public string LicenseText = Resources.StringResources.B();

        public string LicenseDetail = Resources.StringResources.B();
        public readonly System.Collections.Generic.List<string> mfw = new System.Collections.Generic.List<string>();
        public string UpdateNotice = Resources.StringResources.B();
        public string AccountLabel = Resources.StringResources.B();
        public bool TipPinned = true;
        public string AccountClass = Resources.StringResources.B();
        public string DefaultStatus = Resources.StringResources.atD();
        public string AccountStatusTag = Resources.StringResources.B();
        public string AccountTitle = Resources.StringResources.B();
        public string SourceText = Resources.StringResources.B();
        public string TotalsText = Resources.StringResources.B();
        public string ModeText = Resources.StringResources.B();
        public string TipLabel = Resources.StringResources.B();
        public string TipDescription = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor mfb = VelneFenLib.MCEPro.MpOverlayColor.Blocked;
        public string TipNote = Resources.StringResources.B();
        public string TipFooter = Resources.StringResources.B();
        public string aF = Resources.StringResources.B();
        public string af = Resources.StringResources.B();
        public string aG = Resources.StringResources.B();

        public readonly System.Collections.Generic.List<string> mfx = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> AccountList = new System.Collections.Generic.List<string>();

        public bool Flag40 = true;
        public string ag = Resources.StringResources.B();
        public string aH = Resources.StringResources.B();
        public string ah = Resources.StringResources.B();
        public string aI = Resources.StringResources.BYM();
        public VelneFenLib.MCEPro.MpOverlayColor mgc = VelneFenLib.MCEPro.MpOverlayColor.ScaleIn;
        /// <summary>
        /// PositionText and the fields below it through PnlColor are written by
        /// OverlayBuilder.Fill. On a flat position, PnlColor keeps its previous value.
        /// </summary>
        public string PositionText = Resources.StringResources.B();

        public string PriceText = Resources.StringResources.B();
        public string RiskText = Resources.StringResources.B();
        public string PnlText = Resources.StringResources.B();
        public string MismatchText = Resources.StringResources.B();
        public string IdleText = Resources.StringResources.B();
        public VelneFenLib.MCEPro.MpOverlayColor PositionColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        public VelneFenLib.MCEPro.MpOverlayColor PnlColor = VelneFenLib.MCEPro.MpOverlayColor.Text;
        /// <summary>
        /// These readonly list references cannot be replaced; only their contents can change.
        /// </summary>
        public readonly System.Collections.Generic.List<string> mgg = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> mgh = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> mgi = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> mgj = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<bool> mgk = new System.Collections.Generic.List<bool>();
        public string al = Resources.StringResources.B();
        public string aM = Resources.StringResources.B();
        public string am = Resources.StringResources.B();
        public string aN = Resources.StringResources.B();
        public string an = Resources.StringResources.B();
        public string aO = Resources.StringResources.Bpt();
        public string ao = Resources.StringResources.B();

        public readonly System.Collections.Generic.List<string> mgm = new System.Collections.Generic.List<string>();

        public readonly System.Collections.Generic.List<string> mgn = new System.Collections.Generic.List<string>();

        public string aP = Resources.StringResources.B();
        /// <summary>
        /// All of these start from the same resource value except Code, which starts from a
        /// different one.
        /// </summary>
        public string HeaderLine = Resources.StringResources.B(), DetailLine = Resources.StringResources.B(), DetailSuffix = Resources.StringResources.B(), TotalsNote = Resources.StringResources.B(), SignatureText = Resources.StringResources.B(), WarningText = Resources.StringResources.B(), HintText = Resources.StringResources.B(), TipHeading = Resources.StringResources.B(), TipSummary = Resources.StringResources.B(), TipCategoryLine = Resources.StringResources.B(), ManagerText = Resources.StringResources.B(), PreviousManagerText = Resources.StringResources.B(), SignalText = Resources.StringResources.B(), PanelCaption = Resources.StringResources.B(), Message = Resources.StringResources.B(), Code = Resources.StringResources.Ba();
        public VelneFenLib.MCEPro.MpOverlayColor TipBlockedColor = VelneFenLib.MCEPro.MpOverlayColor.Muted;
        /// <summary>
        /// Returns the mez list itself, so adding through SignalList changes mez.
        /// </summary>
        public System.Collections.Generic.List<string> SignalList { get { return mez; } }
        // The panel and the indicator name some of the same fields differently; these join them.
        public string VersionText { get { return a; } set { a = value; } }
        public string StatusText { get { return B; } set { B = value; } }
        public string StatusDetail { get { return b; } set { b = value; } }
        public VelneFenLib.MCEPro.MpOverlayColor StatusColor { get { return mdn; } set { mdn = value; } }
        public string OwnerText { get { return E; } set { E = value; } }
        public string OwnerDetail { get { return e; } set { e = value; } }
        public string OtherName { get { return i; } set { i = value; } }
        public bool HasOtherDetail { get { return mec; } set { mec = value; } }
        public string OtherDetail { get { return j; } set { j = value; } }
        public bool OtherFlagA { get { return med; } set { med = value; } }
        public bool OtherFlagB { get { return mee; } set { mee = value; } }
        public bool WarningFlag { get { return mdp; } set { mdp = value; } }
        public bool HasHeader { get { return mep; } set { mep = value; } }
        public string HeaderText { get { return n; } set { n = value; } }
        public string ModeKey { get { return m; } set { m = value; } }
        public bool StepActive { get { return mdw; } set { mdw = value; } }
        public double PrimaryTotal { get { return mff; } set { mff = value; } }
        public double SecondaryTotal { get { return mfg; } set { mfg = value; } }
    }

    /// <summary>
    /// Pairs of full-size and mini contract symbols.
    /// </summary>
    public static class SymbolAliases
    {
        /// <summary>
        /// Linear search over Pairs using string equality on either side. Returns the first pair
        /// that contains the symbol, or null.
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
        /// Returns the partner on the other side of the pair: the second symbol for the first and
        /// the first for the second. Unknown symbols give null.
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
        /// Exact matches get a fixed point value and tick size. Within each pair, the second
        /// symbol's point value is one tenth of the first's (20/2, 50/5, 5/0.5, 50/5), with the
        /// same tick.
        /// </summary>
        public static Trading.ContractSpec CreateOrderInfo(string symbol)
        {
            // Null is replaced only for matching. The returned Symbol is still the caller's value.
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
            // Fallback of 20 per point and 0.25 per tick. The first symbol of the first pair has
            // no case above, so it lands here too. Here a null or empty symbol is reported as that
            // first symbol.
            return new Trading.ContractSpec {
                Symbol = string.IsNullOrEmpty(symbol) ? Resources.StringResources.CF() : symbol,
                PointValue = 20.0,
                TickSize = 0.25,
            };
        }

        /// <summary>
        /// True only for the second element of a pair.
        /// </summary>
        public static bool IsSecondary(string symbol)
        {
            var pair = FindPair(symbol);
            return pair != null && pair[1] == symbol;
        }

        /// <summary>
        /// Unknown symbols come back unchanged from both GetPrimary and GetSecondary.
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
            // Returns the resource default instead of a rewritten key when the symbol has no
            // partner, the key is empty, or the key does not start with the symbol followed by
            // Bs()'s text. For example, with partner T, key S + Bs() + X becomes T + Bs() + X.
            var partner = GetCanonical(symbol);
            if (partner == null || string.IsNullOrEmpty(key))
            {
                return Resources.StringResources.B();
            }
            if (!key.StartsWith(symbol + Resources.StringResources.Bs(), StringComparison.Ordinal))
            {
                return Resources.StringResources.B();
            }
            return partner + key.Substring(symbol.Length);
        }

        public static List<string> ListAliases(string symbol, bool includePartner)
        {
            // Empty input gives an empty list. Otherwise the symbol comes first, then its partner
            // if one was asked for and one exists.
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

        public static string BuildMessage(string current, string requested, string displayName, bool exceeding, int maxCount, IList<string> allowed)
        {
            // A missing or disallowed request gets a message, and a null allowed list rejects
            // every request. Null is returned when the request equals current, or when exceeding
            // is false and maxCount is not positive.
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
            // Parts are optional: one appears only when exceeding, one only when exceeding with a
            // positive maxCount, and the count only when maxCount is positive. The name falls back
            // to current.
            var name = string.IsNullOrEmpty(displayName) ? current : displayName;
            return Resources.StringResources.bae()
                + (exceeding ? Resources.StringResources.baF() : Resources.StringResources.B())
                + (exceeding && maxCount > 0 ? Resources.StringResources.DK() : Resources.StringResources.B())
                + (maxCount > 0 ? maxCount + Resources.StringResources.axR() : Resources.StringResources.B())
                + Resources.StringResources.baf()
                + name + Resources.StringResources.baG();
        }

        /// <summary>
        /// Four fixed pairs. GetPrimary, GetSecondary and IsSecondary treat element 0 as the
        /// primary side and element 1 as the secondary side.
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

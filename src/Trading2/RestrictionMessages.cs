using System;using System.Collections.Generic;using System.Globalization;using System.Security.Cryptography;using System.Text.RegularExpressions;using Overlays;using Resources;using Trading;namespace Trading2{public static class RestrictionMessages{public const string AccountTag="ACCOUNT",ReviewedTag="REVIEWED",ReactivateTag="REACTIVATE";static TipCard BuildCard(string aa,VelneFenLib.MCEPro.MpOverlayColor ab,string ac,string ad,string ae,string af,params string[]keys){var ag=new TipCard{IsVisible=true,Caption=aa,AllowedColor=ab,BlockedColor=ab,Label=ac,Description=ad??StringResources.B(),Note=ae??StringResources.B(),Category=af??StringResources.B()};foreach(var ah in keys)if(!string.IsNullOrEmpty(ah))ag.Items.Add(ah);
// The category is added as an item too, so MatchesNotice also hides messages that contain it.
if(ag.Category.Length>0)ag.Items.Add(ag.Category);return ag;}
static TipCard WithFooter(TipCard aa,string ab,string ac){aa.Footer=ab;aa.Heading=ac;return aa;}
/// <summary>
/// The checks form a priority chain, and the first condition that holds picks the card. Reordering
/// them changes which notice wins when several options are set. The prefix falls back to a resource
/// string when empty.
/// </summary>
public static TipCard GetNotice(ConfigOptions aa){var ab=string.IsNullOrEmpty(aa.Prefix)?StringResources.bMT():aa.Prefix;if(!aa.ShowStatus)return BuildCard(StringResources.aDA(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bMt()+ab,StringResources.bMU(),StringResources.bMu(),StringResources.aDA(),StringResources.aDA(),StringResources.tP());if(aa.EnableAlerts)return BuildCard(StringResources.Bvq(),VelneFenLib.MCEPro.MpOverlayColor.NearLimit,StringResources.bMV()+ab,StringResources.bMv(),StringResources.B(),StringResources.BVT(),StringResources.bMW());if(!aa.ShowNotes)return BuildCard(StringResources.bAX(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.ByN(),StringResources.bMw(),aa.Suffix,StringResources.ByN(),StringResources.bAX());if(!string.IsNullOrEmpty(aa.GateText)){var k=new TipCard{IsVisible=false,Caption=StringResources.adF(),AllowedColor=VelneFenLib.MCEPro.MpOverlayColor.Blocked,Tip=aa.GateText+(string.IsNullOrEmpty(aa.FooterText)?StringResources.B():StringResources.a()+aa.FooterText)};k.Items.Add(StringResources.adF());k.Items.Add(StringResources.BXN());return k;}if(!string.IsNullOrEmpty(aa.TrailText))return WithFooter(BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bMX()+ab,StringResources.bMx(),StringResources.bMY()+LowerFirst(aa.Suffix),StringResources.bMy(),StringResources.bMy()),StringResources.aGY(),StringResources.bMZ());if(!string.IsNullOrEmpty(aa.SideText))return BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,aa.SideText,StringResources.bMz()+ab+StringResources.F(),StringResources.B(),aa.SideText,aa.SideText);if(aa.LogEvents&&!string.IsNullOrEmpty(aa.Title)){var k=new TipCard{IsVisible=false,Caption=StringResources.bmA(),AllowedColor=VelneFenLib.MCEPro.MpOverlayColor.NearLimit,Tip=StringResources.bma()+aa.Title+StringResources.bmB()+ab+StringResources.bmb()};k.Items.Add(StringResources.bmA());return k;}if(aa.LogEvents)return WithFooter(BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bmC()+ab,(aa.AutoClose?StringResources.bmD():StringResources.bmc())+StringResources.bmd(),aa.Suffix,StringResources.BVU(),StringResources.bmE(),ValueFormatter.CanonicalName(StringResources.BVU())),StringResources.aGY(),StringResources.bMZ());if(aa.ShowTrailing){string bd=StringResources.BwJ();const int ahv=6;string bb=StringResources.bme()+ab;var bc=(aa.CaptionText??StringResources.B()).Replace(StringResources.bCL(),StringResources.B()).Trim(' ','·');return WithFooter(BuildCard(bd,(VelneFenLib.MCEPro.MpOverlayColor)ahv,bb,bc,StringResources.bmF(),StringResources.BUF(),StringResources.Byy(),aa.StopText??StringResources.bCI()),StringResources.bAg(),StringResources.Byy());}if(!string.IsNullOrEmpty(aa.StopText))return BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bmf()+ab,aa.StopText+StringResources.bmG(),StringResources.B(),StringResources.BUF(),aa.StopText);if(aa.ShowOverlay)return WithFooter(BuildCard(StringResources.bmg(),VelneFenLib.MCEPro.MpOverlayColor.NearLimit,StringResources.bmH(),StringResources.bmh()+ab+StringResources.bmI(),StringResources.bmi(),StringResources.B(),StringResources.Bzf()),StringResources.Bzz(),StringResources.Bzf());return new TipCard{IsVisible=false,Caption=aa.ShowCounters?StringResources.rN():StringResources.bmJ(),AllowedColor=(VelneFenLib.MCEPro.MpOverlayColor)(aa.ShowCounters?5:9),Tip=aa.ShowCounters?StringResources.bmK()+ab:StringResources.bmj()};}
/// <summary>
/// Only the first character is lowered, with invariant culture. Null or empty gives the empty
/// resource string.
/// </summary>
static string LowerFirst(string aa)=>string.IsNullOrEmpty(aa)?StringResources.B():char.ToLowerInvariant(aa[0])+aa.Substring(1);
static readonly Regex stripPattern=new Regex(StringResources.bmT()),firstWordPattern=new Regex(StringResources.bmt()),secondWordPattern=new Regex(StringResources.bmU());
static readonly string[][]prefixReplacements={new[]{StringResources.BUy(),StringResources.bmL()},new[]{StringResources.bml(),StringResources.bCK()},new[]{StringResources.bmM(),StringResources.bmm()},new[]{StringResources.bmN(),StringResources.bCj()},new[]{StringResources.bmn(),StringResources.bmO()},new[]{StringResources.bmo(),StringResources.bmP()},new[]{StringResources.bmp(),StringResources.bmQ()},new[]{StringResources.bmq(),StringResources.bmR()},new[]{StringResources.bmr(),StringResources.bmS()},new[]{StringResources.bms(),StringResources.BvQ()}};
/// <summary>
/// A table prefix applies only to the whole text or to the prefix followed by the separator, so a
/// longer word that merely begins with it is left alone. The first matching pair wins, so table
/// order matters. Word patterns are applied before the prefix table.
/// </summary>
public static string NormalizeText(string aa){if(string.IsNullOrEmpty(aa))return StringResources.B();string ac=stripPattern.Replace(aa,StringResources.B());MatchEvaluator eq=ReplaceMatch;ac=firstWordPattern.Replace(ac,eq);ac=secondWordPattern.Replace(ac,eq);foreach(string[]pf in prefixReplacements)if(ac.StartsWith(pf[0]+StringResources.Bs(),StringComparison.Ordinal)||ac==pf[0])return(pf[1]+(ac.Length>pf[0].Length?StringResources.bmk()+ac.Substring(pf[0].Length):StringResources.B())).Trim();return ac.Trim();}
/// <summary>
/// A message matches if any card item appears anywhere in it, ignoring case. Null or empty input
/// never matches.
/// </summary>
public static bool MatchesNotice(string aa,TipCard ab){if(string.IsNullOrEmpty(aa)||ab==null)return false;foreach(string ac in ab.Items)if(aa.IndexOf(ac,StringComparison.OrdinalIgnoreCase)>=0)return true;return false;}
public static string NormalizeUnlessMatched(string aa,TipCard ab)=>MatchesNotice(aa,ab)?StringResources.B():NormalizeText(aa);
/// <summary>
/// Messages covered by the notice are dropped, as are texts that normalise to empty and exact
/// duplicates. First-seen order is kept.
/// </summary>
public static List<string>NormalizeAll(IList<string> aa,TipCard ab){var ac=new List<string>();if(aa==null)return ac;foreach(string ad in aa){if(MatchesNotice(ad,ab))continue;string e=NormalizeText(ad);if(e.Length>0&&!ac.Contains(e))ac.Add(e);}return ac;}
/// <summary>
/// When canonicalising leaves the word unchanged, a fixed replacement is used instead. A trailing
/// character captured outside group 1 becomes the separator again.
/// </summary>
static string ReplaceMatch(Match aa){string ab=aa.Groups[1].Value;string ac=ValueFormatter.CanonicalName(ab)==ab?StringResources.Oe():ValueFormatter.CanonicalName(ab);return aa.Value.Length>ab.Length?ac+StringResources.a():ac;}}
public sealed class AccountEntry{public string AccountId=StringResources.B();public string AccountNote=StringResources.B();public bool IsListed=true,AllowsRealClass=true;}
public static class AccountClassifier{static bool StartsWithAny(string aa,string[]ab){foreach(string ac in ab)if(aa.StartsWith(ac,StringComparison.OrdinalIgnoreCase))return true;return false;}
static bool ContainsAny(string aa,string[]ab){foreach(string ac in ab)if(aa.IndexOf(ac,StringComparison.OrdinalIgnoreCase)>=0)return true;return false;}
/// <summary>
/// This reads aa[2], so it assumes the tested prefix is two characters. The third character must be
/// a digit, '-' or '_'.
/// </summary>
static bool HasShortPrefix(string aa)=>aa.Length>2&&aa.StartsWith(StringResources.aCm(),StringComparison.OrdinalIgnoreCase)&&(char.IsDigit(aa[2])||aa[2]=='-'||aa[2]=='_');
/// <summary>
/// Entries are trimmed and empty ones dropped. Duplicates are removed case-sensitively, and
/// first-seen order is kept.
/// </summary>
public static List<string>SplitAccounts(string aa){var ab=new List<string>();if(string.IsNullOrEmpty(aa))return ab;foreach(string ac in aa.Split(new[]{';', ',', '\n', '\r', '|'},StringSplitOptions.RemoveEmptyEntries)){string ad=ac.Trim();if(ad.Length>0&&!ab.Contains(ad))ab.Add(ad);}return ab;}
/// <summary>
/// A list entry ending in the wildcard suffix matches any id that starts with the rest,
/// case-insensitively. Only the last character is cut, so the suffix must be one character long. An
/// entry made of the suffix alone is ignored.
/// </summary>
public static bool IsKnownAccount(string aa,IList<string>ab){if(string.IsNullOrEmpty(aa)||ab==null)return false;foreach(string ac in ab){if(ac.EndsWith(StringResources.BXr(),StringComparison.Ordinal)){string ad=ac.Substring(0,ac.Length-1);if(ad.Length>0&&aa.StartsWith(ad,StringComparison.OrdinalIgnoreCase))return true;continue;}if(string.Equals(aa,ac,StringComparison.OrdinalIgnoreCase))return true;}return false;}
public static readonly string[]EvalPrefixes={StringResources.aCn(),StringResources.aCO(),StringResources.aCo(),StringResources.aCP(),StringResources.aCp(),StringResources.aCQ(),StringResources.aCq(),StringResources.aCR(),StringResources.aCr(),StringResources.aCS(),StringResources.aCs(),StringResources.aCT(),StringResources.aCt(),StringResources.aCU(),StringResources.aCu(),StringResources.aCV(),StringResources.aCv(),StringResources.aCW(),StringResources.aCw(),StringResources.aCX(),StringResources.aCx(),StringResources.aCY(),StringResources.aCy(),StringResources.aCZ(),StringResources.aCz(),StringResources.acA(),StringResources.aca(),StringResources.acB(),StringResources.acb(),StringResources.acC()},FundingPrefixes={StringResources.aCr(),StringResources.acc(),StringResources.aCS(),StringResources.aCn(),StringResources.acD(),StringResources.acd(),StringResources.acE()};
public static readonly string[]ExcludedPrefixes={StringResources.ace(),StringResources.acF(),StringResources.acf(),StringResources.Sx()};
/// <summary>
/// Order decides precedence. A marker blocks before any list is consulted. The first list beats the
/// second. A prefixed id is simulated before the name heuristics run. Real is the fallback only
/// when ab is true and no excluded prefix matches.
/// </summary>
public static VelneFenLib.MCEPro.MpAcctClass Classify(string aa,bool ab,IList<string>ac,IList<string>ad){if(string.IsNullOrEmpty(aa))return VelneFenLib.MCEPro.MpAcctClass.Otra;if(SymbolRules.ContainsMarker(aa))return VelneFenLib.MCEPro.MpAcctClass.Bloqueada;if(IsKnownAccount(aa,ac))return VelneFenLib.MCEPro.MpAcctClass.Real;if(IsKnownAccount(aa,ad))return VelneFenLib.MCEPro.MpAcctClass.EvalFondeo;if(SymbolRules.IsPrefixed(aa))return VelneFenLib.MCEPro.MpAcctClass.Sim;if(StartsWithAny(aa,EvalPrefixes)||HasShortPrefix(aa)||ContainsAny(aa,FundingPrefixes))return VelneFenLib.MCEPro.MpAcctClass.EvalFondeo;if(StartsWithAny(aa,ExcludedPrefixes)||!ab)return VelneFenLib.MCEPro.MpAcctClass.Otra;return VelneFenLib.MCEPro.MpAcctClass.Real;}
public static string ClassCode(VelneFenLib.MCEPro.MpAcctClass aa)=>aa switch{VelneFenLib.MCEPro.MpAcctClass.Otra=>StringResources.aCk(),VelneFenLib.MCEPro.MpAcctClass.Real=>StringResources.aCN(),VelneFenLib.MCEPro.MpAcctClass.EvalFondeo=>StringResources.aCM(),VelneFenLib.MCEPro.MpAcctClass.Sim=>StringResources.aCl(),_=>StringResources.sK()};
public static string ClassDisplayName(VelneFenLib.MCEPro.MpAcctClass aa)=>aa switch{VelneFenLib.MCEPro.MpAcctClass.Otra=>StringResources.Byl(),VelneFenLib.MCEPro.MpAcctClass.Real=>StringResources.aCN(),VelneFenLib.MCEPro.MpAcctClass.EvalFondeo=>StringResources.ByM(),VelneFenLib.MCEPro.MpAcctClass.Sim=>StringResources.BQG(),_=>StringResources.sK()};
public static bool IsNotSimulated(VelneFenLib.MCEPro.MpAcctClass aa)=>aa!=VelneFenLib.MCEPro.MpAcctClass.Sim;}
/// <summary>
/// The label adds a leading marker for the current account. Blocked accounts get their own suffix,
/// Otra gets none, and the other classes get the separator plus the class code.
/// </summary>
public sealed class AccountRow{public VelneFenLib.MCEPro.MpAcctClass AccountClass;public bool IsRestricted,IsCurrent;public string Label=>(IsCurrent?StringResources.yi():StringResources.B())+AccountAlias+(AccountClass==VelneFenLib.MCEPro.MpAcctClass.Bloqueada?StringResources.BQn():AccountClass==VelneFenLib.MCEPro.MpAcctClass.Otra?StringResources.B():StringResources.a()+AccountClassifier.ClassCode(AccountClass));
public string AccountId=StringResources.B(),AccountAlias=StringResources.B(),Description=StringResources.B(),StatusText=StringResources.B();}
public static class AccountListBuilder{public const string BlockedAccountNote="cuenta bloqueada en el código: nunca recibe órdenes del MCE";
public const string NonSimAccountNote="cuenta no SIM: cada envío pide DOBLE CONFIRMACIÓN (TalsaTec Suite, M1: ya no hace falta ningún permiso extra)";static readonly Comparison<AccountRow>RowComparison=CompareRows;
/// <summary>
/// Ids are deduplicated ordinally, so the first entry wins. Unlisted accounts are kept only if
/// prefixed or current. The status text gives blocked accounts priority over the restriction flag.
/// </summary>
public static List<AccountRow>BuildAccountList(IEnumerable<AccountEntry>aa,bool ab,bool ac,string ad,IList<string>ae,IList<string>af){var ag=new List<AccountRow>();var ah=new HashSet<string>(StringComparer.Ordinal);if(aa!=null)foreach(AccountEntry ai in aa)if(ai!=null&&!string.IsNullOrEmpty(ai.AccountId)&&ah.Add(ai.AccountId)){bool aj=SymbolRules.IsPrefixed(ai.AccountId);if(!aj&&!ai.IsListed&&ai.AccountId!=ad)continue;var ak=new AccountRow{AccountId=ai.AccountId,AccountAlias=SymbolRules.Normalize(ai.AccountId),Description=ai.AccountNote??StringResources.B(),IsCurrent=ai.AccountId==ad,AccountClass=AccountClassifier.Classify(ai.AccountId,ai.AllowsRealClass,ae,af)};ak.IsRestricted=App.Protection.LicenseReporter.GetRestrictionNotice(!ac,SymbolRules.IsPrefixed(ai.AccountId),false)==null;ak.StatusText=ak.AccountClass==VelneFenLib.MCEPro.MpAcctClass.Bloqueada?StringResources.bmV():ak.IsRestricted?StringResources.B():StringResources.bmu();ag.Add(ak);}ag.Sort(RowComparison);return ag;}
/// <summary>
/// Rows sort by the enum order of the class, then by id ignoring case.
/// </summary>
static int CompareRows(AccountRow aa,AccountRow ab){int ac=aa.AccountClass.CompareTo(ab.AccountClass);return ac!=0?ac:string.Compare(aa.AccountId,ab.AccountId,StringComparison.OrdinalIgnoreCase);}}
public sealed class ConfirmationChallenge{public int GeneratedCount,SucceededCount,FailedCount;
/// <summary>
/// A window is open only while a code is pending. The 1e-09 slack keeps an answer at exactly
/// WindowSeconds inside the window, matching Verify.
/// </summary>
public bool IsWithinWindow(DateTime aa)=>ExpectedCode.Length>0&&(aa-issuedAt).TotalSeconds<=WindowSeconds+1e-09;
/// <summary>
/// The slack before Ceiling stops floating error from rounding up. With 5.0 s window and 3.0 s
/// elapsed this gives 2, not 3. An expired or empty challenge gives 0.
/// </summary>
public int SecondsRemaining(DateTime aa){if(ExpectedCode.Length==0)return 0;double ab=WindowSeconds-(aa-issuedAt).TotalSeconds;return ab<=0?0:(int)Math.Ceiling(ab-1e-09);}
/// <summary>
/// The running GeneratedCount is appended after the random part, so two codes from one instance
/// never match even if the random digits repeat. Every call replaces any pending request and
/// restarts the window from af.
/// </summary>
public string Issue(string aa,string ab,string ac,VelneFenLib.MCEPro.MpAcctClass ad,string ae,DateTime af){pendingFirst=aa??StringResources.B();pendingSecond=ab??StringResources.B();ExpectedAccount=ac??StringResources.B();issuedClass=ad;ExpectedTag=ae??StringResources.B();issuedAt=af;ExpectedCode=NextCode().ToString(CultureInfo.InvariantCulture)+StringResources.Ba()+(++GeneratedCount).ToString(CultureInfo.InvariantCulture);return ExpectedCode;}
public void Reset(){pendingFirst=StringResources.B();pendingSecond=StringResources.B();ExpectedCode=StringResources.B();ExpectedTag=StringResources.B();issuedAt=DateTime.MinValue;}
/// <summary>
/// Checks run in a fixed order. A missing or wrong code fails without clearing, so the same code
/// can be retried. An expired code or a different account clears the request. An early answer
/// (under MinDelaySeconds) keeps it, so the user can resend after the delay. Success returns null,
/// hands back the two pending strings and clears the request.
/// </summary>
public string Verify(string aa,string ab,DateTime ac,out string ad,out string ae){ad=StringResources.B();ae=StringResources.B();if(ExpectedCode.Length==0){FailedCount++;return StringResources.bmv();}if(aa!=ExpectedCode){FailedCount++;return StringResources.bmW();}double af=(ac-issuedAt).TotalSeconds;if(af>WindowSeconds+1e-09){Reset();FailedCount++;return StringResources.bmw()+WindowSeconds.ToString(StringResources.BR(),CultureInfo.InvariantCulture)+StringResources.bmX();}if(af<MinDelaySeconds-1e-09){FailedCount++;return StringResources.bmx();}if(ab!=ExpectedAccount){Reset();FailedCount++;return StringResources.bmY();}ad=pendingFirst;ae=pendingSecond;Reset();SucceededCount++;return null;}
/// <summary>
/// Only these three action names count as sensitive; comparison is exact and case-sensitive.
/// </summary>
public static bool IsSensitiveAction(string aa)=>aa==StringResources.bAk()||aa==StringResources.bAf()||aa==StringResources.bAT();
public double WindowSeconds=5.0,MinDelaySeconds=0.4;
public string pendingFirst=StringResources.B(),pendingSecond=StringResources.B();
public string ExpectedAccount=StringResources.B(),ExpectedTag=StringResources.B(),ExpectedCode=StringResources.B();
public DateTime issuedAt=DateTime.MinValue;
public VelneFenLib.MCEPro.MpAcctClass issuedClass=VelneFenLib.MCEPro.MpAcctClass.Real;
readonly RandomNumberGenerator random=RandomNumberGenerator.Create();
/// <summary>
/// Yields 100000 + (r % 899999), so codes run 100000 to 999998 and always have six digits. For
/// example, r = 899999 gives 100000 and r = 899998 gives 999998.
/// </summary>
int NextCode(){var buf=new byte[4];random.GetBytes(buf);return 100000+(int)(BitConverter.ToUInt32(buf,0)%899999u);}}
public static class OrderAlerts{public const string BlockedEntrySide="BLOCKED_ENTRY_SIDE";
public static string OrderKindLabel(VelneFenLib.MCEPro.MpOrderKind aa)=>aa==VelneFenLib.MCEPro.MpOrderKind.Limite?StringResources.nP():aa==VelneFenLib.MCEPro.MpOrderKind.Mercado?StringResources.Bpt():StringResources.Pw();
public static VelneFenLib.MCEPro.MpOrderKind ToOrderKind(VelneFenLib.MCEPro.MpOrderType aa)=>aa==VelneFenLib.MCEPro.MpOrderType.Limit?VelneFenLib.MCEPro.MpOrderKind.Limite:aa==VelneFenLib.MCEPro.MpOrderType.Market?VelneFenLib.MCEPro.MpOrderKind.Mercado:VelneFenLib.MCEPro.MpOrderKind.Stop;
/// <summary>
/// Input is trimmed and upper-cased before matching. Anything unrecognised, including null, becomes
/// Mercado.
/// </summary>
public static VelneFenLib.MCEPro.MpOrderKind ParseOrderKind(string aa){var ab=(aa??StringResources.B()).Trim().ToUpperInvariant();return ab==StringResources.BvG()||ab==StringResources.bmy()||ab==StringResources.nP()||ab==StringResources.BLd()?VelneFenLib.MCEPro.MpOrderKind.Limite:ab==StringResources.Bvf()||ab==StringResources.Pw()?VelneFenLib.MCEPro.MpOrderKind.Stop:VelneFenLib.MCEPro.MpOrderKind.Mercado;}
public static string DescribeOrder(VelneFenLib.MCEPro.MpOrderKind aa,int ab)=>(ab>0?StringResources.bmz():StringResources.bmZ())+(aa==VelneFenLib.MCEPro.MpOrderKind.Limite?StringResources.BvG():aa==VelneFenLib.MCEPro.MpOrderKind.Mercado?StringResources.Bdb():StringResources.Bvf());
/// <summary>
/// aa is the side sign (positive buys, negative sells, zero skipped). Buys are compared with the
/// fifth argument and sells with the fourth, each falling back to the sixth when NaN. The tick
/// falls back to 0.25 when not positive. A buy limit at or above its reference is marketable, and a
/// sell limit at or below its reference likewise. For stop types the test flips: a buy stop at or
/// below, or a sell stop at or above, is on the wrong side. For example, tick 0.25, buy limit
/// 100.25 against 100.25 gives an alert, and 100.00 gives none. Market orders and a NaN price never
/// alert.
/// </summary>
public static string BuildOrderAlert(int aa,VelneFenLib.MCEPro.MpOrderType ab,double ac,double ad,double ae,double af,double ag){if(ab==VelneFenLib.MCEPro.MpOrderType.Market||aa==0||double.IsNaN(ac))return null;double ah=ag>0?ag:0.25,ai=!double.IsNaN(ae)?ae:af,aj=!double.IsNaN(ad)?ad:af;var ak=NumberFormat.FormatToTick(ac,ah);if(ab==VelneFenLib.MCEPro.MpOrderType.Limit){if(aa>0&&!double.IsNaN(ai)&&ac>=ai-1e-09)return StringResources.bNA()+ak+StringResources.bNa()+NumberFormat.FormatToTick(ai,ah)+StringResources.bNB();if(aa<0&&!double.IsNaN(aj)&&ac<=aj+1e-09)return StringResources.bNb()+ak+StringResources.bNC()+NumberFormat.FormatToTick(aj,ah)+StringResources.bNc();return null;}if(aa>0&&!double.IsNaN(ai)&&ac<=ai+1e-09)return StringResources.bND()+ak+StringResources.bNd()+NumberFormat.FormatToTick(ai,ah)+StringResources.bNE();if(aa<0&&!double.IsNaN(aj)&&ac>=aj-1e-09)return StringResources.bNe()+ak+StringResources.bNF()+NumberFormat.FormatToTick(aj,ah)+StringResources.bNf();return null;}
/// <summary>
/// Only exposure-increasing orders are checked. Side 0 counts as a buy. Role 0 checks the limit
/// price of limit orders and the stop price otherwise. Other roles are checked only for stop-market
/// or stop-limit orders. ab is passed as the sell reference and ac as the buy reference, and no
/// fallback price is given.
/// </summary>
public static string BuildExposureAlert(Order2 aa,double ab,double ac){if(aa==null||!aa.IncreasesExposure)return null;int ad=aa.Side==0?1:-1;if(aa.Role==0)return BuildOrderAlert(ad,aa.OrderType,aa.OrderType==VelneFenLib.MCEPro.MpOrderType.Limit?aa.LimitPrice:aa.StopPrice,ab,ac,double.NaN,0.25);if(aa.OrderType==VelneFenLib.MCEPro.MpOrderType.StopMarket||aa.OrderType==VelneFenLib.MCEPro.MpOrderType.StopLimit)return BuildOrderAlert(ad,aa.OrderType,aa.StopPrice,ab,ac,double.NaN,0.25);return null;}}}

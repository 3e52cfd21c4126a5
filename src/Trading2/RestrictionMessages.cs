/*
 * Turns configuration flags into overlay notice cards, cleans up free-text messages while dropping
 * any that mention a card's items, sorts account ids into classes, guards sensitive commands with
 * a timed confirmation code, and flags limit or stop prices that sit at or through the market.
 * GetNotice builds its card through BuildCard and WithFooter, and that card's Items list is what
 * MatchesNotice, NormalizeUnlessMatched and NormalizeAll test messages against. AccountListBuilder
 * passes each entry through AccountClassifier.Classify, whose result also drives row labels and
 * sort order. ConfirmationChallenge holds one pending request in its fields, so Issue must come
 * before Verify, and several Verify outcomes clear it. BuildExposureAlert reads an order and hands
 * its price, the bid and the ask to BuildOrderAlert.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Security.Cryptography;using System.Text.RegularExpressions;using Overlays;using Resources;using Trading;namespace Trading2{public static class RestrictionMessages{public const string AccountTag="ACCOUNT",ReviewedTag="REVIEWED",ReactivateTag="REACTIVATE";static TipCard BuildCard(string caption,VelneFenLib.MCEPro.MpOverlayColor color,string label,string description,string note,string category,params string[]keys){var card=new TipCard{IsVisible=true,Caption=caption,AllowedColor=color,BlockedColor=color,Label=label,Description=description??StringResources.B(),Note=note??StringResources.B(),Category=category??StringResources.B()};foreach(var key in keys)if(!string.IsNullOrEmpty(key))card.Items.Add(key);
// Category goes into Items after the keys only when it is non-empty. A category that equals a key
// is added twice, which does not change MatchesNotice. For example, the first GetNotice branch
// passes aDA() as both category and key.
if(card.Category.Length>0)card.Items.Add(card.Category);return card;}
/// <summary>
/// Sets the fields on the same instance and returns it, so a BuildCard call can be wrapped inline.
/// </summary>
static TipCard WithFooter(TipCard card,string footer,string heading){card.Footer=footer;card.Heading=heading;return card;}
/// <summary>
/// The checks form a first-match cascade, so their order decides the card. With ShowStatus false,
/// the Blocked card is returned whatever the other flags are. The GateText and titled LogEvents
/// branches and the final fallback build hidden cards directly, with only AllowedColor set and
/// their own Items. The StopText branch further down is reached only when ShowTrailing is false;
/// inside ShowTrailing, StopText is just a key, with bCI() used when it is null. prefix falls back
/// to bMT() when options.Prefix is null or empty.
/// </summary>
public static TipCard GetNotice(ConfigOptions options){var prefix=string.IsNullOrEmpty(options.Prefix)?StringResources.bMT():options.Prefix;if(!options.ShowStatus)return BuildCard(StringResources.aDA(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bMt()+prefix,StringResources.bMU(),StringResources.bMu(),StringResources.aDA(),StringResources.aDA(),StringResources.tP());if(options.EnableAlerts)return BuildCard(StringResources.Bvq(),VelneFenLib.MCEPro.MpOverlayColor.NearLimit,StringResources.bMV()+prefix,StringResources.bMv(),StringResources.B(),StringResources.BVT(),StringResources.bMW());if(!options.ShowNotes)return BuildCard(StringResources.bAX(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.ByN(),StringResources.bMw(),options.Suffix,StringResources.ByN(),StringResources.bAX());if(!string.IsNullOrEmpty(options.GateText)){var card=new TipCard{IsVisible=false,Caption=StringResources.adF(),AllowedColor=VelneFenLib.MCEPro.MpOverlayColor.Blocked,Tip=options.GateText+(string.IsNullOrEmpty(options.FooterText)?StringResources.B():StringResources.a()+options.FooterText)};card.Items.Add(StringResources.adF());card.Items.Add(StringResources.BXN());return card;}if(!string.IsNullOrEmpty(options.TrailText))return WithFooter(BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bMX()+prefix,StringResources.bMx(),StringResources.bMY()+LowerFirst(options.Suffix),StringResources.bMy(),StringResources.bMy()),StringResources.aGY(),StringResources.bMZ());if(!string.IsNullOrEmpty(options.SideText))return BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,options.SideText,StringResources.bMz()+prefix+StringResources.F(),StringResources.B(),options.SideText,options.SideText);if(options.LogEvents&&!string.IsNullOrEmpty(options.Title)){var card=new TipCard{IsVisible=false,Caption=StringResources.bmA(),AllowedColor=VelneFenLib.MCEPro.MpOverlayColor.NearLimit,Tip=StringResources.bma()+options.Title+StringResources.bmB()+prefix+StringResources.bmb()};card.Items.Add(StringResources.bmA());return card;}if(options.LogEvents)return WithFooter(BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bmC()+prefix,(options.AutoClose?StringResources.bmD():StringResources.bmc())+StringResources.bmd(),options.Suffix,StringResources.BVU(),StringResources.bmE(),ValueFormatter.CanonicalName(StringResources.BVU())),StringResources.aGY(),StringResources.bMZ());if(options.ShowTrailing)return WithFooter(BuildCard(StringResources.BwJ(),VelneFenLib.MCEPro.MpOverlayColor.NearLimit,StringResources.bme()+prefix,(options.CaptionText??StringResources.B()).Replace(StringResources.bCL(),StringResources.B()).Trim(' ','·'),StringResources.bmF(),StringResources.BUF(),StringResources.Byy(),options.StopText??StringResources.bCI()),StringResources.bAg(),StringResources.Byy());if(!string.IsNullOrEmpty(options.StopText))return BuildCard(StringResources.Oe(),VelneFenLib.MCEPro.MpOverlayColor.Blocked,StringResources.bmf()+prefix,options.StopText+StringResources.bmG(),StringResources.B(),StringResources.BUF(),options.StopText);if(options.ShowOverlay)return WithFooter(BuildCard(StringResources.bmg(),VelneFenLib.MCEPro.MpOverlayColor.NearLimit,StringResources.bmH(),StringResources.bmh()+prefix+StringResources.bmI(),StringResources.bmi(),StringResources.B(),StringResources.Bzf()),StringResources.Bzz(),StringResources.Bzf());return new TipCard{IsVisible=false,Caption=options.ShowCounters?StringResources.rN():StringResources.bmJ(),AllowedColor=options.ShowCounters?VelneFenLib.MCEPro.MpOverlayColor.Allowed:VelneFenLib.MCEPro.MpOverlayColor.Muted,Tip=options.ShowCounters?StringResources.bmK()+prefix:StringResources.bmj()};}
/// <summary>
/// Lower-cases only the first character, using the invariant culture, so "ABC" becomes "aBC". Null
/// or empty input returns B().
/// </summary>
static string LowerFirst(string text)=>string.IsNullOrEmpty(text)?StringResources.B():char.ToLowerInvariant(text[0])+text.Substring(1);
/// <summary>
/// Built once from resource patterns when the type initializes, so a bad pattern fails the whole
/// class there. ReplaceMatch reads group 1 of the two word patterns.
/// </summary>
static readonly Regex stripPattern=new Regex(StringResources.bmT()),firstWordPattern=new Regex(StringResources.bmt()),secondWordPattern=new Regex(StringResources.bmU());
/// <summary>
/// Each pair is the leading text to look for, followed by its replacement. NormalizeText scans the
/// pairs in this order and applies only the first one that matches.
/// </summary>
static readonly string[][]prefixReplacements={new[]{StringResources.BUy(),StringResources.bmL()},new[]{StringResources.bml(),StringResources.bCK()},new[]{StringResources.bmM(),StringResources.bmm()},new[]{StringResources.bmN(),StringResources.bCj()},new[]{StringResources.bmn(),StringResources.bmO()},new[]{StringResources.bmo(),StringResources.bmP()},new[]{StringResources.bmp(),StringResources.bmQ()},new[]{StringResources.bmq(),StringResources.bmR()},new[]{StringResources.bmr(),StringResources.bmS()},new[]{StringResources.bms(),StringResources.BvQ()}};
/// <summary>
/// The steps run in a fixed order: strip, then the first word pattern, then the second, then at
/// most one prefix pair. A pair matches when the result equals pair[0] or starts with pair[0]
/// followed by Bs(). The remainder after pair[0] still begins with that separator, and bmk() is
/// placed in front of it. Null or empty input skips every step.
/// </summary>
public static string NormalizeText(string text){if(string.IsNullOrEmpty(text))return StringResources.B();string result=stripPattern.Replace(text,StringResources.B());MatchEvaluator evaluator=ReplaceMatch;result=firstWordPattern.Replace(result,evaluator);result=secondWordPattern.Replace(result,evaluator);foreach(string[]pair in prefixReplacements)if(result.StartsWith(pair[0]+StringResources.Bs(),StringComparison.Ordinal)||result==pair[0])return(pair[1]+(result.Length>pair[0].Length?StringResources.bmk()+result.Substring(pair[0].Length):StringResources.B())).Trim();return result.Trim();}
/// <summary>
/// Does a case-insensitive substring test against each item in turn. An empty item would match any
/// message, because IndexOf of an empty string returns 0. BuildCard leaves empty keys and empty
/// categories out of Items. A null message or a null card gives false.
/// </summary>
public static bool MatchesNotice(string message,TipCard card){if(string.IsNullOrEmpty(message)||card==null)return false;foreach(string item in card.Items)if(message.IndexOf(item,StringComparison.OrdinalIgnoreCase)>=0)return true;return false;}
/// <summary>
/// Matched messages give B(); every other message is normalized.
/// </summary>
public static string NormalizeUnlessMatched(string message,TipCard card)=>MatchesNotice(message,card)?StringResources.B():NormalizeText(message);
/// <summary>
/// Skips matched messages, drops normalized results of zero length, and keeps only the first copy
/// of each duplicate, using ordinal, case-sensitive Contains. Order follows the input. A null card
/// skips nothing, and a null list gives an empty list.
/// </summary>
public static List<string>NormalizeAll(IList<string> messages,TipCard card){var result=new List<string>();if(messages==null)return result;foreach(string message in messages){if(MatchesNotice(message,card))continue;string normalized=NormalizeText(message);if(normalized.Length>0&&!result.Contains(normalized))result.Add(normalized);}return result;}
/// <summary>
/// When CanonicalName leaves the word unchanged, the word is replaced with Oe(). When the whole
/// match is longer than the group, a() takes the place of the extra matched text.
/// </summary>
static string ReplaceMatch(Match match){string word=match.Groups[1].Value;string replacement=ValueFormatter.CanonicalName(word)==word?StringResources.Oe():ValueFormatter.CanonicalName(word);return match.Value.Length>word.Length?replacement+StringResources.a():replacement;}}
/// <summary>
/// Both flags default to true. BuildAccountList skips an unlisted entry unless it is prefixed or
/// current, and AllowsRealClass is passed to Classify as allowsReal.
/// </summary>
public sealed class AccountEntry{public string AccountId=StringResources.B();public string AccountNote=StringResources.B();public bool IsListed=true,AllowsRealClass=true;}
/// <summary>
/// Case-insensitive. An empty array gives false, and an empty prefix matches any text.
/// </summary>
public static class AccountClassifier{static bool StartsWithAny(string text,string[]prefixes){foreach(string prefix in prefixes)if(text.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return true;return false;}
/// <summary>
/// Matches anywhere in the text, so the FundingPrefixes tested here can sit in the middle of an id
/// as well as at its start.
/// </summary>
static bool ContainsAny(string text,string[]parts){foreach(string part in parts)if(text.IndexOf(part,StringComparison.OrdinalIgnoreCase)>=0)return true;return false;}
/// <summary>
/// This reads id[2], so it assumes the tested prefix is two characters. The third character must be
/// a digit, '-' or '_'.
/// </summary>
static bool HasShortPrefix(string id)=>id.Length>2&&id.StartsWith(StringResources.aCm(),StringComparison.OrdinalIgnoreCase)&&(char.IsDigit(id[2])||id[2]=='-'||id[2]=='_');
/// <summary>
/// Splits on ';', ',', '|', CR and LF, trims each part, and keeps the first copy of each ordinal
/// duplicate in input order. For example, "A1; b2,,A1|\r\nB2" gives A1, b2, B2: the empty parts are
/// removed, the second A1 is dropped, and b2 and B2 differ by case.
/// </summary>
public static List<string>SplitAccounts(string text){var accounts=new List<string>();if(string.IsNullOrEmpty(text))return accounts;foreach(string part in text.Split(new[]{';', ',', '\n', '\r', '|'},StringSplitOptions.RemoveEmptyEntries)){string account=part.Trim();if(account.Length>0&&!accounts.Contains(account))accounts.Add(account);}return accounts;}
/// <summary>
/// An entry ending with BXr() works as a case-insensitive prefix stem, and any other entry needs a
/// case-insensitive exact match. The stem drops only the entry's last character, so it lines up
/// only when BXr() is one character long. An empty stem matches nothing.
/// </summary>
public static bool IsKnownAccount(string accountId,IList<string>list){if(string.IsNullOrEmpty(accountId)||list==null)return false;foreach(string entry in list){if(entry.EndsWith(StringResources.BXr(),StringComparison.Ordinal)){string stem=entry.Substring(0,entry.Length-1);if(stem.Length>0&&accountId.StartsWith(stem,StringComparison.OrdinalIgnoreCase))return true;continue;}if(string.Equals(accountId,entry,StringComparison.OrdinalIgnoreCase))return true;}return false;}
/// <summary>
/// aCn(), aCr() and aCS() appear in both arrays. Through FundingPrefixes and ContainsAny they match
/// anywhere in an id, not only at its start.
/// </summary>
public static readonly string[]EvalPrefixes={StringResources.aCn(),StringResources.aCO(),StringResources.aCo(),StringResources.aCP(),StringResources.aCp(),StringResources.aCQ(),StringResources.aCq(),StringResources.aCR(),StringResources.aCr(),StringResources.aCS(),StringResources.aCs(),StringResources.aCT(),StringResources.aCt(),StringResources.aCU(),StringResources.aCu(),StringResources.aCV(),StringResources.aCv(),StringResources.aCW(),StringResources.aCw(),StringResources.aCX(),StringResources.aCx(),StringResources.aCY(),StringResources.aCy(),StringResources.aCZ(),StringResources.aCz(),StringResources.acA(),StringResources.aca(),StringResources.acB(),StringResources.acb(),StringResources.acC()},FundingPrefixes={StringResources.aCr(),StringResources.acc(),StringResources.aCS(),StringResources.aCn(),StringResources.acD(),StringResources.acd(),StringResources.acE()};
/// <summary>
/// Consulted only after every eval test, so an id matching both an eval prefix and one of these is
/// EvalFondeo. These prefixes only stop an id from falling through to Real; such an id becomes
/// Otra.
/// </summary>
public static readonly string[]ExcludedPrefixes={StringResources.ace(),StringResources.acF(),StringResources.acf(),StringResources.Sx()};
/// <summary>
/// Order decides precedence. A marker blocks before any list is consulted. The first list beats the
/// second. A prefixed id is simulated before the name heuristics run. Real is the fallback only
/// when allowsReal is true and no excluded prefix matches.
/// </summary>
public static VelneFenLib.MCEPro.MpAcctClass Classify(string accountId,bool allowsReal,IList<string>forceReal,IList<string>forceEval){if(string.IsNullOrEmpty(accountId))return VelneFenLib.MCEPro.MpAcctClass.Otra;if(SymbolRules.ContainsMarker(accountId))return VelneFenLib.MCEPro.MpAcctClass.Bloqueada;if(IsKnownAccount(accountId,forceReal))return VelneFenLib.MCEPro.MpAcctClass.Real;if(IsKnownAccount(accountId,forceEval))return VelneFenLib.MCEPro.MpAcctClass.EvalFondeo;if(SymbolRules.IsPrefixed(accountId))return VelneFenLib.MCEPro.MpAcctClass.Sim;if(StartsWithAny(accountId,EvalPrefixes)||HasShortPrefix(accountId)||ContainsAny(accountId,FundingPrefixes))return VelneFenLib.MCEPro.MpAcctClass.EvalFondeo;if(StartsWithAny(accountId,ExcludedPrefixes)||!allowsReal)return VelneFenLib.MCEPro.MpAcctClass.Otra;return VelneFenLib.MCEPro.MpAcctClass.Real;}
/// <summary>
/// Bloqueada and any other unlisted value fall to the default arm, sK(). AccountRow.Label never
/// calls this for Bloqueada or Otra.
/// </summary>
public static string ClassCode(VelneFenLib.MCEPro.MpAcctClass accountClass)=>accountClass switch{VelneFenLib.MCEPro.MpAcctClass.Otra=>StringResources.aCk(),VelneFenLib.MCEPro.MpAcctClass.Real=>StringResources.aCN(),VelneFenLib.MCEPro.MpAcctClass.EvalFondeo=>StringResources.aCM(),VelneFenLib.MCEPro.MpAcctClass.Sim=>StringResources.aCl(),_=>StringResources.sK()};
/// <summary>
/// Real uses the same resource, aCN(), as its ClassCode.
/// </summary>
public static string ClassDisplayName(VelneFenLib.MCEPro.MpAcctClass accountClass)=>accountClass switch{VelneFenLib.MCEPro.MpAcctClass.Otra=>StringResources.Byl(),VelneFenLib.MCEPro.MpAcctClass.Real=>StringResources.aCN(),VelneFenLib.MCEPro.MpAcctClass.EvalFondeo=>StringResources.ByM(),VelneFenLib.MCEPro.MpAcctClass.Sim=>StringResources.BQG(),_=>StringResources.sK()};
/// <summary>
/// True for every class except Sim, including Bloqueada and Otra.
/// </summary>
public static bool IsNotSimulated(VelneFenLib.MCEPro.MpAcctClass accountClass)=>accountClass!=VelneFenLib.MCEPro.MpAcctClass.Sim;}
/// <summary>
/// Computed on each read. It puts yi() in front for the current account, then the alias, then BQn()
/// for Bloqueada, nothing for Otra, and a() plus ClassCode for every other class.
/// </summary>
public sealed class AccountRow{public VelneFenLib.MCEPro.MpAcctClass AccountClass;public bool IsRestricted,IsCurrent;public string Label=>(IsCurrent?StringResources.yi():StringResources.B())+AccountAlias+(AccountClass==VelneFenLib.MCEPro.MpAcctClass.Bloqueada?StringResources.BQn():AccountClass==VelneFenLib.MCEPro.MpAcctClass.Otra?StringResources.B():StringResources.a()+AccountClassifier.ClassCode(AccountClass));
public string AccountId=StringResources.B(),AccountAlias=StringResources.B(),Description=StringResources.B(),StatusText=StringResources.B();}
/// <summary>
/// Turns raw account entries into classified rows, sorted by class and then by id.
/// </summary>
public static class AccountListBuilder{public const string BlockedAccountNote="cuenta bloqueada en el código: nunca recibe órdenes del MCE";
/// <summary>
/// RowComparison wraps CompareRows as the delegate passed to List.Sort.
/// </summary>
public const string NonSimAccountNote="cuenta no SIM: cada envío pide DOBLE CONFIRMACIÓN (TalsaTec Suite, M1: ya no hace falta ningún permiso extra)";static readonly Comparison<AccountRow>RowComparison=CompareRows;
/// <summary>
/// An id is recorded in ah before the IsListed check, so a later duplicate of a skipped entry is
/// skipped too; the first occurrence decides. Null entries and empty ids are ignored. Each row is
/// classified with ae as the force-real list and af as the force-eval list. IsRestricted is true
/// when GetRestrictionNotice returns null. StatusText is bmV() for Bloqueada regardless of
/// IsRestricted, B() for a restricted row, and bmu() otherwise.
/// </summary>
public static List<AccountRow>BuildAccountList(IEnumerable<AccountEntry>aa,bool ab,bool ac,string ad,IList<string>ae,IList<string>af){var ag=new List<AccountRow>();var ah=new HashSet<string>(StringComparer.Ordinal);if(aa!=null)foreach(AccountEntry ai in aa)if(ai!=null&&!string.IsNullOrEmpty(ai.AccountId)&&ah.Add(ai.AccountId)){bool aj=SymbolRules.IsPrefixed(ai.AccountId);if(!aj&&!ai.IsListed&&ai.AccountId!=ad)continue;var ak=new AccountRow{AccountId=ai.AccountId,AccountAlias=SymbolRules.Normalize(ai.AccountId),Description=ai.AccountNote??StringResources.B(),IsCurrent=ai.AccountId==ad,AccountClass=AccountClassifier.Classify(ai.AccountId,ai.AllowsRealClass,ae,af)};ak.IsRestricted=App.Protection.LicenseReporter.GetRestrictionNotice(!ac,SymbolRules.IsPrefixed(ai.AccountId),false)==null;ak.StatusText=ak.AccountClass==VelneFenLib.MCEPro.MpAcctClass.Bloqueada?StringResources.bmV():ak.IsRestricted?StringResources.B():StringResources.bmu();ag.Add(ak);}ag.Sort(RowComparison);return ag;}
/// <summary>
/// Orders rows first by the enum's underlying value, then by id, ignoring case. List.Sort is not
/// stable, so two ids that differ only in case have no fixed order.
/// </summary>
static int CompareRows(AccountRow first,AccountRow second){int order=first.AccountClass.CompareTo(second.AccountClass);return order!=0?order:string.Compare(first.AccountId,second.AccountId,StringComparison.OrdinalIgnoreCase);}}
/// <summary>
/// Issue, Verify and Reset share the public fields below. The three counters only ever increase;
/// Reset does not clear them.
/// </summary>
public sealed class ConfirmationChallenge{public int GeneratedCount,SucceededCount,FailedCount;
/// <summary>
/// Needs a pending code and an elapsed time within WindowSeconds, with a 1e-9 tolerance. A clock
/// earlier than issuedAt gives a negative elapsed time and counts as within the window.
/// MinDelaySeconds is not checked here.
/// </summary>
public bool IsWithinWindow(DateTime now)=>ExpectedCode.Length>0&&(now-issuedAt).TotalSeconds<=WindowSeconds+1e-09;
/// <summary>
/// Subtracts 1e-9 before Math.Ceiling so that exact whole seconds are not rounded up. With a window
/// of 5, elapsed 1.2 gives 4, and elapsed exactly 2 gives 3 rather than 4. Elapsed 5 or more gives
/// 0.
/// </summary>
public int SecondsRemaining(DateTime now){if(ExpectedCode.Length==0)return 0;double remaining=WindowSeconds-(now-issuedAt).TotalSeconds;return remaining<=0?0:(int)Math.Ceiling(remaining-1e-09);}
/// <summary>
/// The running GeneratedCount is appended after the random part, so two codes from one instance
/// never match even if the random digits repeat. Every call replaces any pending request and
/// restarts the window from now.
/// </summary>
public string Issue(string command,string source,string account,VelneFenLib.MCEPro.MpAcctClass accountClass,string tag,DateTime now){pendingFirst=command??StringResources.B();pendingSecond=source??StringResources.B();ExpectedAccount=account??StringResources.B();issuedClass=accountClass;ExpectedTag=tag??StringResources.B();issuedAt=now;ExpectedCode=NextCode().ToString(CultureInfo.InvariantCulture)+StringResources.Ba()+(++GeneratedCount).ToString(CultureInfo.InvariantCulture);return ExpectedCode;}
/// <summary>
/// Leaves ExpectedAccount, issuedClass and the counters unchanged. Once ExpectedCode is cleared,
/// IsWithinWindow is false and SecondsRemaining is 0.
/// </summary>
public void Reset(){pendingFirst=StringResources.B();pendingSecond=StringResources.B();ExpectedCode=StringResources.B();ExpectedTag=StringResources.B();issuedAt=DateTime.MinValue;}
/// <summary>
/// A null return means success; any other return is a failure message. The code is compared
/// ordinally before the time checks. A wrong code or a too-early attempt keeps the request pending,
/// so it can be retried. Expiry or a different account clears it. With the defaults, a correct
/// attempt at 0.3 s fails as too early, at 0.5 s succeeds and hands back the command and source,
/// and at 5.1 s expires.
/// </summary>
public string Verify(string code,string account,DateTime now,out string command,out string source){command=StringResources.B();source=StringResources.B();if(ExpectedCode.Length==0){FailedCount++;return StringResources.bmv();}if(code!=ExpectedCode){FailedCount++;return StringResources.bmW();}double elapsed=(now-issuedAt).TotalSeconds;if(elapsed>WindowSeconds+1e-09){Reset();FailedCount++;return StringResources.bmw()+WindowSeconds.ToString(StringResources.BR(),CultureInfo.InvariantCulture)+StringResources.bmX();}if(elapsed<MinDelaySeconds-1e-09){FailedCount++;return StringResources.bmx();}if(account!=ExpectedAccount){Reset();FailedCount++;return StringResources.bmY();}command=pendingFirst;source=pendingSecond;Reset();SucceededCount++;return null;}
/// <summary>
/// An exact, case-sensitive comparison with no trimming.
/// </summary>
public static bool IsSensitiveAction(string action)=>action==StringResources.bAk()||action==StringResources.bAf()||action==StringResources.bAT();
/// <summary>
/// Verify rejects an attempt made sooner than MinDelaySeconds after Issue or later than
/// WindowSeconds. If MinDelaySeconds exceeded WindowSeconds, no attempt could succeed.
/// </summary>
public double WindowSeconds=5.0,MinDelaySeconds=0.4;
/// <summary>
/// Set by Issue and handed back through Verify's out parameters only on success.
/// </summary>
public string pendingFirst=StringResources.B(),pendingSecond=StringResources.B();
public string ExpectedAccount=StringResources.B(),ExpectedTag=StringResources.B(),ExpectedCode=StringResources.B();
/// <summary>
/// MinValue makes any elapsed time huge, but an empty ExpectedCode already fails every check first.
/// </summary>
public DateTime issuedAt=DateTime.MinValue;
public VelneFenLib.MCEPro.MpAcctClass issuedClass=VelneFenLib.MCEPro.MpAcctClass.Real;
/// <summary>
/// Each challenge holds its own cryptographic generator, which NextCode reads.
/// </summary>
readonly RandomNumberGenerator random=RandomNumberGenerator.Create();
/// <summary>
/// Taking the remainder modulo 899999 gives 0 to 899998, so codes run from 100000 to 999998 and
/// always have six digits. For example, a raw value of 1,000,000 gives 100,001 plus 100,000, which
/// is 200,001.
/// </summary>
int NextCode(){var buf=new byte[4];random.GetBytes(buf);return 100000+(int)(BitConverter.ToUInt32(buf,0)%899999u);}}
public static class OrderAlerts{public const string BlockedEntrySide="BLOCKED_ENTRY_SIDE";
/// <summary>
/// Every kind other than Limite or Mercado gets the Pw() label.
/// </summary>
public static string OrderKindLabel(VelneFenLib.MCEPro.MpOrderKind kind)=>kind==VelneFenLib.MCEPro.MpOrderKind.Limite?StringResources.nP():kind==VelneFenLib.MCEPro.MpOrderKind.Mercado?StringResources.Bpt():StringResources.Pw();
/// <summary>
/// StopMarket, StopLimit and every other non-limit, non-market type map to Stop.
/// </summary>
public static VelneFenLib.MCEPro.MpOrderKind ToOrderKind(VelneFenLib.MCEPro.MpOrderType orderType)=>orderType==VelneFenLib.MCEPro.MpOrderType.Limit?VelneFenLib.MCEPro.MpOrderKind.Limite:orderType==VelneFenLib.MCEPro.MpOrderType.Market?VelneFenLib.MCEPro.MpOrderKind.Mercado:VelneFenLib.MCEPro.MpOrderKind.Stop;
/// <summary>
/// The key is upper-cased before the ordinal comparisons, so a resource containing lower-case
/// letters can never match. Null, empty and unknown text give Mercado.
/// </summary>
public static VelneFenLib.MCEPro.MpOrderKind ParseOrderKind(string text){var key=(text??StringResources.B()).Trim().ToUpperInvariant();return key==StringResources.BvG()||key==StringResources.bmy()||key==StringResources.nP()||key==StringResources.BLd()?VelneFenLib.MCEPro.MpOrderKind.Limite:key==StringResources.Bvf()||key==StringResources.Pw()?VelneFenLib.MCEPro.MpOrderKind.Stop:VelneFenLib.MCEPro.MpOrderKind.Mercado;}
/// <summary>
/// A side of zero takes the sell text, bmZ(), just as a negative side does.
/// </summary>
public static string DescribeOrder(VelneFenLib.MCEPro.MpOrderKind kind,int side)=>(side>0?StringResources.bmz():StringResources.bmZ())+(kind==VelneFenLib.MCEPro.MpOrderKind.Limite?StringResources.BvG():kind==VelneFenLib.MCEPro.MpOrderKind.Mercado?StringResources.Bdb():StringResources.Bvf());
/// <summary>
/// side is the side sign (positive buys, negative sells, zero skipped). Buys are compared with the
/// fifth argument and sells with the fourth, each falling back to the sixth when NaN. The tick
/// falls back to 0.25 when not positive. A buy limit at or above its reference is marketable, and a
/// sell limit at or below its reference likewise. For stop types the test flips: a buy stop at or
/// below, or a sell stop at or above, is on the wrong side. For example, tick 0.25, buy limit
/// 100.25 against 100.25 gives an alert, and 100.00 gives none. Market orders and a NaN price never
/// alert.
/// </summary>
public static string BuildOrderAlert(int side,VelneFenLib.MCEPro.MpOrderType orderType,double price,double sellReference,double buyReference,double fallback,double tickSize){if(orderType==VelneFenLib.MCEPro.MpOrderType.Market||side==0||double.IsNaN(price))return null;double tick=tickSize>0?tickSize:0.25,buyLevel=!double.IsNaN(buyReference)?buyReference:fallback,sellLevel=!double.IsNaN(sellReference)?sellReference:fallback;var priceText=NumberFormat.FormatToTick(price,tick);if(orderType==VelneFenLib.MCEPro.MpOrderType.Limit){if(side>0&&!double.IsNaN(buyLevel)&&price>=buyLevel-1e-09)return StringResources.bNA()+priceText+StringResources.bNa()+NumberFormat.FormatToTick(buyLevel,tick)+StringResources.bNB();if(side<0&&!double.IsNaN(sellLevel)&&price<=sellLevel+1e-09)return StringResources.bNb()+priceText+StringResources.bNC()+NumberFormat.FormatToTick(sellLevel,tick)+StringResources.bNc();return null;}if(side>0&&!double.IsNaN(buyLevel)&&price<=buyLevel+1e-09)return StringResources.bND()+priceText+StringResources.bNd()+NumberFormat.FormatToTick(buyLevel,tick)+StringResources.bNE();if(side<0&&!double.IsNaN(sellLevel)&&price>=sellLevel-1e-09)return StringResources.bNe()+priceText+StringResources.bNF()+NumberFormat.FormatToTick(sellLevel,tick)+StringResources.bNf();return null;}
/// <summary>
/// Only exposure-increasing orders are checked. The Entry role checks the limit price of limit
/// orders and the stop price otherwise. Other roles are checked only for stop-market or stop-limit
/// orders. bid is passed as the sell reference and ask as the buy reference, and no fallback price
/// is given.
/// </summary>
public static string BuildExposureAlert(Order2 order,double bid,double ask){if(order==null||!order.IncreasesExposure)return null;int sign=order.Side==VelneFenLib.MCEPro.MpSide.Buy?1:-1;if(order.Role==VelneFenLib.MCEPro.MpOrderRole.Entry)return BuildOrderAlert(sign,order.OrderType,order.OrderType==VelneFenLib.MCEPro.MpOrderType.Limit?order.LimitPrice:order.StopPrice,bid,ask,double.NaN,0.25);if(order.OrderType==VelneFenLib.MCEPro.MpOrderType.StopMarket||order.OrderType==VelneFenLib.MCEPro.MpOrderType.StopLimit)return BuildOrderAlert(sign,order.OrderType,order.StopPrice,bid,ask,double.NaN,0.25);return null;}}}

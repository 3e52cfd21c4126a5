using System; using System.Collections.Generic; using System.Text;
namespace Overlays{
// bounded history of journal entries, written out as separator-delimited lines
public sealed class NotificationJournal{public readonly List<Dictionary<string,string>>History=new List<Dictionary<string,string>>();public int MaxHistory=5000;public Action<string>LineWriter;public Func<string>IdProvider;public Func<string>HostProvider;public Action<Dictionary<string,string>>EntryHandler;
/// <summary>
/// Column order fixes the field order of every line, and HeaderLine and FormatLine both read it, so
/// a column added here shifts all later fields.
/// </summary>
public static readonly string[]Columns=new[]{Resources.StringResources.abt(),Resources.StringResources.aaq(),Resources.StringResources.aaS(),Resources.StringResources.aaf(),Resources.StringResources.aaQ(),Resources.StringResources.aaT(),Resources.StringResources.BuN(),Resources.StringResources.aby(),Resources.StringResources.Bun(),Resources.StringResources.BuO(),Resources.StringResources.BuJ(),Resources.StringResources.aBA(),Resources.StringResources.aBa(),Resources.StringResources.aaW(),Resources.StringResources.aau(),Resources.StringResources.aav(),Resources.StringResources.Buo(),Resources.StringResources.BuP(),Resources.StringResources.aCa(),Resources.StringResources.abz(),Resources.StringResources.aCb(),Resources.StringResources.Bml(),Resources.StringResources.BmM(),Resources.StringResources.abZ(),Resources.StringResources.aBe(),Resources.StringResources.aBD(),Resources.StringResources.aBd(),Resources.StringResources.aKA(),Resources.StringResources.ajz(),Resources.StringResources.Bup(),Resources.StringResources.BuQ(),Resources.StringResources.Buj(),Resources.StringResources.Buk(),Resources.StringResources.Buq(),Resources.StringResources.BuR(),Resources.StringResources.Bur(),Resources.StringResources.Buh(),Resources.StringResources.BuS(),Resources.StringResources.Bui(),Resources.StringResources.Bus(),Resources.StringResources.BuT(),Resources.StringResources.But(),Resources.StringResources.BuU(),Resources.StringResources.Buu(),Resources.StringResources.BuV(),Resources.StringResources.BuM(),Resources.StringResources.Buv(),Resources.StringResources.BuW(),Resources.StringResources.Buw(),Resources.StringResources.BuX(),Resources.StringResources.Bul(),Resources.StringResources.Buf(),Resources.StringResources.Bug(),Resources.StringResources.Bux(),Resources.StringResources.BuY(),Resources.StringResources.Buy(),Resources.StringResources.BuZ(),Resources.StringResources.Buz(),Resources.StringResources.BVA(),Resources.StringResources.aCA(),Resources.StringResources.BVa(),Resources.StringResources.BVB(),Resources.StringResources.BVb(),Resources.StringResources.BVC(),Resources.StringResources.BVc(),Resources.StringResources.BuG(),Resources.StringResources.BuH(),Resources.StringResources.BuI(),Resources.StringResources.aaJ(),Resources.StringResources.BuK(),Resources.StringResources.BuL(),Resources.StringResources.aai(),Resources.StringResources.Bum()};public const char Separator=';';
// copies the first non-empty source value into a missing or empty field; never overrides a present value
private static void Coalesce(Dictionary<string,string>entry,string field,params string[]src){string value;if(entry.TryGetValue(field,out value)&&!string.IsNullOrEmpty(value))return;foreach(string source in src)if(entry.TryGetValue(source,out value)&&!string.IsNullOrEmpty(value)){entry[field]=value;break;}}
/// <summary>
/// The header is joined with the same ';' that FormatLine uses, so the two stay aligned only while
/// Separator stays ';'.
/// </summary>
public static string HeaderLine(){return string.Join(';'.ToString(),Columns);}
/// <summary>
/// The time is formatted with the invariant culture, so the text does not change with the machine's
/// regional settings.
/// </summary>
public Dictionary<string,string>CreateEntry(string id,DateTime time){Dictionary<string,string>entry=new Dictionary<string,string>();entry[Resources.StringResources.Buf()]=id;entry[Resources.StringResources.abt()]=time.ToString(Resources.StringResources.yf(),System.Globalization.CultureInfo.InvariantCulture);return entry;}
/// <summary>
/// Provider and writer failures are swallowed, so an entry is always stored even when its id, host
/// or output fails. Coalesce fills a missing field without overwriting one, and History drops its
/// oldest entry once MaxHistory is passed.
/// </summary>
public void Record(Dictionary<string,string>entry){string value;if(!entry.TryGetValue(Resources.StringResources.BuG(),out value)||string.IsNullOrEmpty(value))if(IdProvider!=null)try{entry[Resources.StringResources.BuG()]=IdProvider();}catch{}if(!entry.TryGetValue(Resources.StringResources.Bug(),out value)||string.IsNullOrEmpty(value))if(HostProvider!=null)try{entry[Resources.StringResources.Bug()]=HostProvider();}catch{}Coalesce(entry,Resources.StringResources.BuH(),Resources.StringResources.Buh());Coalesce(entry,Resources.StringResources.BuI(),Resources.StringResources.Bui(),Resources.StringResources.aBa());Coalesce(entry,Resources.StringResources.aaJ(),Resources.StringResources.BuJ(),Resources.StringResources.Buj());Coalesce(entry,Resources.StringResources.BuK(),Resources.StringResources.aBA(),Resources.StringResources.Buk());Coalesce(entry,Resources.StringResources.BuL(),Resources.StringResources.Bul());Coalesce(entry,Resources.StringResources.aav(),Resources.StringResources.BuM());Coalesce(entry,Resources.StringResources.Bum(),Resources.StringResources.aaq());History.Add(entry);if(History.Count>MaxHistory)History.RemoveAt(0);if(LineWriter!=null)try{LineWriter(FormatLine(entry));}catch{}if(EntryHandler!=null)try{EntryHandler(entry);}catch{}}
/// <summary>
/// Separators and newlines inside a value become ',' and ' ', so every entry stays one line with
/// exactly Columns.Length fields; a missing or null value leaves its field empty.
/// </summary>
public static string FormatLine(Dictionary<string,string>entry){var line=new StringBuilder();for(int i=0;i<Columns.Length;i++){if(i>0)line.Append(Separator);string value;if(entry.TryGetValue(Columns[i],out value)&&value!=null)line.Append(value.Replace(Separator,',').Replace('\n',' '));}return line.ToString();}
// return the latest retained entry for the id, or the overall latest entry if the id is null
public Dictionary<string,string>FindLatest(string id){for(int i=History.Count-1;i>=0;i--){string value;if(id==null||History[i].TryGetValue(Resources.StringResources.Buf(),out value)&&value==id)return History[i];}return null;}
// count retained entries carrying this id
public int CountEntries(string id){int count=0;string value;foreach(Dictionary<string,string>entry in History)if(entry.TryGetValue(Resources.StringResources.Buf(),out value)&&value==id)count++;return count;}}}

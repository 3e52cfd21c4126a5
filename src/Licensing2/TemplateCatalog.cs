/*
 * Keeps a lock-guarded list of templates that Publish replaces as a whole, and falls back to a
 * built-in table of code and title pairs while nothing has been published. All returns a new list
 * on every call, and FindByName, Search and GetLinesFor all read through it. Search ranks
 * name-prefix matches ahead of name-or-title substring matches, after folding case and accents.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace Licensing2 {
	public sealed class Template {
public 	bool IsBuiltIn;
public 	string Name = StringResources.B();
public 	string Title = StringResources.B();
public 	string Description = StringResources.B();
public readonly List<string> Tags = new List<string>();
public Template()
{}}
public static class TemplateCatalog {
private static readonly object Sync = new object();
/// <summary>
/// Only ever replaced by Publish and read under Sync.
/// </summary>
private static List<Template> published = new List<Template>() ;
public static DateTime     LastRefreshUtc = DateTime . MinValue;
	public static string                 LastSource = StringResources.zn();
	public static List< Template> All
	{get{lock(Sync){if(published.Count>0)return new List<Template>( published );var result = new List<Template>();
            foreach (string[] it in BuiltInTemplates)result.Add(new Template
    { Name = it[0], Title = it[1], IsBuiltIn = it[1].StartsWith(StringResources.zN(), StringComparison.Ordinal) });
    return result;}}}
private		static  readonly	string [][] BuiltInTemplates	= new string[][] {
    new[]{ StringResources.CF(),  StringResources.zO() }, new[]{ StringResources.PY(),  StringResources.zo() }, new[]{ StringResources.Cf(),  StringResources.zP() }, new[]{ StringResources.xp(),  StringResources.zp() }, new[]{ StringResources.Cg(),  StringResources.zQ() }, new[]{ StringResources.xQ(),  StringResources.zq() },
    new[]{ StringResources.CG(),  StringResources.zR() }, new[]{ StringResources.xq(),  StringResources.zr() }, new[]{ StringResources.xr(),  StringResources.zS() }, new[]{ StringResources.xR(),  StringResources.zs() }, new[]{ StringResources.xs(),  StringResources.zT() }, new[]{ StringResources.xS(),  StringResources.zt() },
    new[]{ StringResources.xt(),  StringResources.zU() }, new[]{ StringResources.xw(),  StringResources.zu() }, new[]{ StringResources.xW(),  StringResources.zV() }, new[]{ StringResources.xx(), StringResources.zv() }, new[]{ StringResources.zW(), StringResources.zw() }, new[]{ StringResources.zX(), StringResources.zx() },
    new[]{ StringResources.zY(), StringResources.zy() }};
public static Template FindByName( string name)
{foreach(var x in All)if(string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase))return x;return null;}

public static List<  Template>    Search( string query, int limit) {
string needle = Fold(query );
var starts = new List<Template>();
var contains =new List<Template>();
foreach ( Template template in All) {
 string name = Fold(template .Name );
 string title = Fold(template .Title ) ;
// An empty query puts every template in starts, so the result is the first limit templates in All
// order.
if(needle.Length==0||name.StartsWith(needle,StringComparison.Ordinal))starts.Add(template);
else if(name.Contains(needle)||title.Contains(needle))contains.Add(template);}
starts.AddRange( contains );
// Truncates to limit, e.g. 7 matches with a limit of 5 keep the first 5.
if(starts.Count>limit )starts.RemoveRange( limit,starts.Count - limit);
return starts;}
private		static string	 Fold( string     text) {
// The text is trimmed and uppercased; FormD then splits accented letters into a base letter plus a
// combining mark, and the marks are dropped, so "é" and "E" fold to the same text.
text=(text??StringResources.B()).Trim().ToUpperInvariant();
StringBuilder builder = new StringBuilder();
string decomposed = text.Normalize(NormalizationForm.FormD);
for ( int i = 0;i < decomposed.Length;i++){
 char c =decomposed[ i];
if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark)builder.Append(c);}
return builder.ToString();}
public static List<string >    GetLinesFor( string name, DateTime day) {
Template template = FindByName(name);
// A template's own tags take priority over generated lines and are returned as a copy.
if ( template != null && template .Tags .Count > 0) return new List<string>( template .Tags );
List<string> lines = new List<string>();
// Otherwise the lines are the upcoming codes for the day from LaunchPlanner, each normalized.
foreach ( string code in LaunchPlanner.BuildUpcomingCodes( name, day) ) lines . Add( ChartNames.NormalizeCode(code) );
return lines;}

private static int CompareByName( Template left, Template right)
{return string.Compare(left.Name,right.Name, StringComparison.OrdinalIgnoreCase);}public static void Publish( List<Template> templates, string  source) {
// A null or empty list is ignored, which keeps the previously published list.
if ( templates == null || templates .Count == 0) return;
// The caller's list object is sorted in place and then stored by reference.
templates .Sort( CompareByName );
lock(Sync){ published = templates;
 LastRefreshUtc = DateTime .UtcNow;
 LastSource = source ?? StringResources.B() ;}}}}

/*
 * Maps interval keys to display names and short names through the Indicators table, where each row
 * holds a key, a display name and a short name. ResolveKey turns a typed key or short name back
 * into a key, ignoring case. Validate checks a period string against a per-key upper limit taken
 * from MaxPeriod. TryParseInterval reads a label of the form number, space, name into a key and a
 * period.
 */
using Resources;
using System;
using System.Globalization;
namespace Licensing2 {
	public sealed class IntervalCatalog {
public const string IndicatorNotes = "Heiken Ashi, Kagi, Punto y figura y Line Break (necesitan parámetros adicionales: créalos con Nuevo → Gráfico de NinjaTrader) · Volumétrico, Delta y Price on Volume (Order Flow+ de NinjaTrader, de pago)";
public static string GetDisplayName( string key) {
// A key with no matching row falls back to the key itself, or to a resource string when the key is
// null.
foreach ( string[] row in Indicators ) if ( row[0] == key ) return row[1];
return key ?? StringResources.B();}
public static string GetShortName( string key) {
foreach ( string[] row in Indicators ) if ( row[0] == key ) return row[2];
return key ?? StringResources.B();}
public static string ResolveKey( string text) {
foreach ( string[] row in Indicators )
if ( string.Equals( row[2], text, StringComparison.OrdinalIgnoreCase ) || string.Equals( row[0], text, StringComparison.OrdinalIgnoreCase ) ) return row[0];
return null;}
private static int MaxPeriod( string key) {
// Null and any key not listed below get a limit of 100000.
if ( key == null ) return 100000;
if ( key == StringResources.Tq() ) return 1440;
if ( key == StringResources.Tr() ) return 3600;
if ( key == StringResources.Ts() ) return 365;
if ( key == StringResources.zZ() ) return 52;
if ( key == StringResources.zz() ) return 12;
if ( key == StringResources.ym() ) return 100000;
if ( key == StringResources.aAA() ) return 10000000;
return 100000;}
public static string Validate( string key, string text, out int period) {
period = 0;
string trimmed = ( text ?? StringResources.B() ).Trim();
// The round trip through the short name rejects keys that are not in the table, because
// GetShortName returns an unknown key unchanged and ResolveKey then finds no row for it.
if ( ResolveKey( GetShortName( key ) ) == null ) return StringResources.aAa();
if ( trimmed.Length == 0 ) return StringResources.aAB();
// The invariant culture with Integer style accepts a leading sign, so "-3" parses here and is then
// rejected by the check below.
if ( ! int.TryParse( trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out period ) ) return StringResources.aAb();
if ( period < 1 ) return StringResources.aAC();
// The error text includes the limit and the lowercased display name of the key.
if ( period > MaxPeriod( key ) ) return StringResources.aAc() + MaxPeriod( key ).ToString( CultureInfo.InvariantCulture ) + StringResources.aAD() + GetDisplayName( key ).ToLowerInvariant();
return null;}
public static string FormatPeriod( string key, int period)
{return period.ToString( CultureInfo.InvariantCulture ) + StringResources.Bs() + GetShortName( key );}
public static bool TryParseInterval( string text, out string key, out int period) {
key = StringResources.Tq();
period = 1;
// The normalized label is split on single spaces; the first part must be an integer and the second
// a key or short name, e.g. "5 X" gives period 5 and the key matching X. Any further parts are
// ignored.
string[] parts = ( ChartNames.NormalizeLabel( text ) ?? StringResources.B() ).Split( new char[]{ ' ' } );
// When parsing fails, key keeps the default set above.
if ( parts.Length < 2 || ! int.TryParse( parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out period ) ) return false;
string resolved = ResolveKey( parts[1] );
if ( resolved == null ) return false;
key = resolved;
return true;}
public static readonly string[][] Indicators = new string[][] {
    new string[]{ StringResources.Tq(), StringResources.aAd(), StringResources.TR() }, new string[]{ StringResources.Tr(), StringResources.aAE(), StringResources.TS() }, new string[]{ StringResources.ym(), StringResources.aAe(), StringResources.ym() },
    new string[]{ StringResources.aAA(), StringResources.aAF(), StringResources.aAA() }, new string[]{ StringResources.aAf(), StringResources.aAG(), StringResources.aAf() }, new string[]{ StringResources.aAg(), StringResources.aAg(), StringResources.aAg() },
    new string[]{ StringResources.Ts(), StringResources.aAH(), StringResources.TT() }, new string[]{ StringResources.zZ(), StringResources.aAh(), StringResources.zZ() }, new string[]{ StringResources.zz(), StringResources.aAI(), StringResources.zz() }};
public static readonly int[] CommonPeriods = new int[]{ 1, 2, 3, 5, 15 };}}

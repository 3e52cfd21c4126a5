/*
 * Tracks, for each family, which add-on ids are switched off. ToggleSet is immutable: a set of off
 * ids plus a version number drawn from a shared counter. ToggleStore caches one set per family
 * key, loads it on first use from a text file with one id per line, and replaces it on each
 * change. It saves either through SaveHandler or on a thread-pool thread that skips the write once
 * a newer version has replaced the set.
 */
using Resources;
using Analysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
namespace Licensing2 {
	public sealed class ToggleSet {
private readonly HashSet<string> off;
public readonly long Version;
public ToggleSet( IEnumerable<string> offIds, long version) {
// Null ids give an empty set; ids match ordinally, so their case matters, unlike family keys.
off = new HashSet<string>( offIds ?? new string[0], StringComparer.Ordinal );
Version = version;}
public bool IsEnabled( string id)
{return id == null || ! off.Contains( id );}
public IEnumerable<string> Off
{get{return off;}}
public int OnCount
{get{
int count = 0;
// Counts catalog items only, so off ids that are not in the catalog do not change the count.
foreach ( CatalogItem item in AddOnCatalog.Catalog ) if ( IsEnabled( item.Id ) ) count++;
return count;}}
public static readonly ToggleSet Empty = new ToggleSet( null, 0L );}
public static class ToggleStore {
private static long versionCounter;
public static Action<string, string> SaveHandler;
public static bool PersistToDisk = true;
private static readonly object Sync = new object();
/// <summary>
/// Family keys compare ignoring case.
/// </summary>
private static readonly Dictionary<string, ToggleSet> sets = new Dictionary<string, ToggleSet>( StringComparer.OrdinalIgnoreCase );
public static string GetFilePath( string family) {
string dir = ModuleListCache.Dir;
if ( dir.Length != 0 ) return Path.Combine( dir, StringResources.aaE() + FamilyKey( family ) + StringResources.wU() );
return StringResources.B();}
private static string FamilyKey( string family) {
string key = FamilyCatalog.ExtractFamily( family );
// An empty family, or one equal to that resource key, falls back to a default key.
if ( ! string.IsNullOrEmpty( key ) && key != StringResources.aae() ) return key;
return StringResources.CF();}
public static ToggleSet Load( string family) {
string key = FamilyKey( family );
ToggleSet set;
// Fast path; the file is read outside the lock, so disk access does not block other callers.
lock ( Sync ) { if ( sets.TryGetValue( key, out set ) ) return set; }
List<string> off = new List<string>();
try {
 string path = PersistToDisk ? GetFilePath( key ) : StringResources.B();
 if ( path.Length > 0 && File.Exists( path ) ) {
  foreach ( string line in File.ReadAllLines( path, Encoding.UTF8 ) ) {
   string trimmed = line.Trim();
   // Blank lines and lines starting with the marker string are skipped.
   if ( trimmed.Length > 0 && ! trimmed.StartsWith( StringResources.uE(), StringComparison.Ordinal ) ) off.Add( trimmed );}}}
catch {}
lock ( Sync ) {
 // Checks again after reading: if another thread stored a set in the meantime, that set wins and
 // this read is discarded.
 if ( sets.TryGetValue( key, out set ) ) return set;
 set = new ToggleSet( off, Interlocked.Increment( ref versionCounter ) );
 sets[key] = set;
 return set;}}
public static ToggleSet Get( string family) {
lock ( Sync ) {
 ToggleSet set;
 return sets.TryGetValue( FamilyKey( family ), out set ) ? set : ToggleSet.Empty;}}
public static void SetToggle( string family, string id, bool enabled) {
string key = FamilyKey( family );
ToggleSet updated;
// Loading first makes the change start from the file's contents instead of an empty set.
Load( family );
lock ( Sync ) {
 ToggleSet current;
 if ( ! sets.TryGetValue( key, out current ) ) current = ToggleSet.Empty;
 List<string> off = new List<string>( current.Off );
 // Removing an absent id does nothing, and the Contains check keeps ids from being added twice.
 if ( enabled ) off.Remove( id );
 else if ( ! off.Contains( id ) ) off.Add( id );
 updated = new ToggleSet( off, Interlocked.Increment( ref versionCounter ) );
 sets[key] = updated;}
// Saving happens outside the lock.
Save( key, updated );}
public static void Reset( string family) {
string key = FamilyKey( family );
// The empty set gets a new version, so any pending write of an older set is skipped.
ToggleSet set = new ToggleSet( null, Interlocked.Increment( ref versionCounter ) );
lock ( Sync ) { sets[key] = set; }
Save( key, set );}
private static void Save( string key, ToggleSet set) {
string filePath = GetFilePath( key );
StringBuilder builder = new StringBuilder( StringResources.aaF() );
foreach ( string id in set.Off ) builder.Append( id ).Append( '\n' );
string content = builder.ToString();
Action<string, string> handler = SaveHandler;
// A handler takes over saving completely, and no file is written.
if ( handler != null ) { handler( filePath, content ); return; }
if ( ! PersistToDisk || filePath.Length == 0 ) return;
long version = set.Version;
ThreadPool.QueueUserWorkItem( state => {
 try {
  lock ( Sync ) {
   ToggleSet current;
   // The version is checked under the lock, so a late worker does not overwrite a newer set's
   // file; if the key has been cleared, the write still goes ahead.
   if ( sets.TryGetValue( key, out current ) && current.Version != version ) return;
   Directory.CreateDirectory( Path.GetDirectoryName( filePath ) );
   File.WriteAllText( filePath, content, Encoding.UTF8 );}}
 catch {}} );}
public static void ClearAll()
{lock ( Sync ) { sets.Clear(); }}}}

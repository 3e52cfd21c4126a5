/*
 * Builds a cached list of add-on catalog items: two fixed entries followed by fifteen numbered
 * slots whose labels come from the setup detector's slot names. LabelOf finds an item by Id.
 * GetBaseId turns an Id into a shorter base name, either through two fixed mappings or by cutting
 * the label at a separator.
 */
using Resources;
using System;
using System.Collections.Generic;
namespace Licensing2 {
	public sealed class CatalogItem {
public string Id = StringResources.B();
public string Label = StringResources.B();
public string Group = StringResources.B();}
public static class AddOnCatalog {
public const string FirstAddOnId = "AP1";
public const string SecondAddOnId = "AP2";
/// <summary>
/// Filled on the first read of Catalog and returned as is on every later read.
/// </summary>
private static List<CatalogItem> cache;
public static List<CatalogItem> Catalog
{get{
if ( cache != null ) return cache;
List<CatalogItem> items = new List<CatalogItem>() {
    new CatalogItem(){ Id = StringResources.aAY(), Label = StringResources.aAy(), Group = StringResources.aAZ() },
    new CatalogItem(){ Id = StringResources.aAz(), Label = StringResources.aaA(), Group = StringResources.aAZ() }};
// Slots 1 to 15 take their Ids from MakeId, so SlotNames must be indexable up to 15; slots 1 to 8
// share one group and 9 to 15 another.
for ( int slot = 1; slot <= 15; slot++ )
 items.Add( new CatalogItem(){ Id = MakeId( slot ), Label = App.Protection.SetupDetector.SlotNames[slot], Group = slot <= 8 ? StringResources.aaa() : StringResources.um() } );
cache = items;
return items;}}
public static string MakeId( int slot) {
// Slots below 9 keep their own number after one prefix, while higher slots restart at 1 after a
// second prefix, e.g. slot 11 gives the second prefix plus 3.
if ( slot < 9 ) return StringResources.nB() + slot;
return StringResources.NV() + ( slot - 8 );}
public static string LabelOf( string id) {
foreach ( CatalogItem item in Catalog ) if ( item.Id == id ) return item.Label;
// An id with no matching item is returned unchanged.
return id ?? StringResources.B();}
public static string GetBaseId( string id) {
if ( id == StringResources.aAY() ) return StringResources.aaB();
if ( id == StringResources.aAz() ) return StringResources.aab();
string label = LabelOf( id );
int cut = label.IndexOf( StringResources.hE(), StringComparison.Ordinal );
// If the separator is missing or sits at position 0, the whole label is returned.
if ( cut <= 0 ) return label;
return label.Substring( 0, cut );}}}

/*
 * BuildStatus maps a ViewOptions into a ChartSummary through independent if/else chains, each
 * setting a text and a count. The include flags and showLabels choose the label and chart count;
 * showFilters and showTotals choose the code and module count; showModules and showNotes choose
 * the text and note count; a wider mix of flags chooses the detail, warning count and status. It
 * then copies up to three distinct non-empty lines and picks a footer. ReplaceTokens applies a
 * fixed series of substring replacements.
 */
using Resources;
using System;
namespace Licensing2 {
 public static class StatusFactory  {
public	static ChartSummary BuildStatus( ViewOptions	options ) {
ChartSummary summary = new ChartSummary ();
// Each chain is tested in order and the first true branch wins, e.g. with includeAuto false,
// includeMce is not looked at.
if ( ! options . includeAuto ) { summary . Label = StringResources.ZX(); summary . chartCount = 3; }
else if ( ! options . includeMce ) { summary . Label = StringResources.Zx(); summary . chartCount = 3; }
else if ( ! options . includeNq ) { summary . Label = StringResources.ZY(); summary . chartCount = 2; }
else if ( options . showLabels ) { summary . Label = StringResources.Zy() + ( options . Title ?? StringResources.Zw() ) . ToLowerInvariant() + StringResources.ZZ(); summary . chartCount = 1; }
else       { summary . Label = StringResources.Zz(); summary . chartCount = 0; }
// EmptyText, Prefix, Separator and Header must be non-null here and below, because their Length is
// read directly.
if ( options . showFilters ) { summary . Code = StringResources.zA() + ( options . EmptyText . Length > 0 ? StringResources.a() + options . EmptyText : StringResources.B() ); summary . moduleCount = 0; }
else if ( options . showTotals ) { summary . Code = StringResources.za() + ( options . Prefix . Length > 0 ? StringResources.a() + options . Prefix : StringResources.B() ); summary . moduleCount = 1; }
else             { summary . Code = StringResources.zB() + ( options . Prefix . Length > 0 ? StringResources.a() + options . Prefix : StringResources.B() ); summary . moduleCount = 2; }
if ( options . showModules ) { summary . Text = StringResources.zb() + ( options . Separator . Length > 0 ? StringResources.a() + options . Separator : StringResources.B() ); summary . noteCount = 4; }
else if ( options . showNotes ) { summary . Text = StringResources.zC() + ( options . Header . Length > 0 ? StringResources.a() + options . Header : StringResources.B() ); summary . noteCount = 3; }
else     { summary . Text = StringResources.zc(); summary . noteCount = 0; }
		// When showModules and showNotes are both set, Status also gets Header; in the other
		// sub-cases of this branch Status is left unset.
		if ( options . showModules ) { summary . Detail = StringResources.zD() + ( options . Separator . Length > 0 ? StringResources.a() + options . Separator : StringResources.B() ); summary . warningCount = 4; if ( options . showNotes ) summary . Status = StringResources.zd() + options . Header; }
else if ( options . showNotes || ! options . includeAuto || ! options . includeMce ) { summary . Detail = StringResources.zE(); summary . warningCount = 3;summary . Status = ! options . includeAuto ? StringResources.zF() : ! options . includeMce ? StringResources.ze() : options . Header; }
else if ( options . showWarnings ) { summary . Detail = StringResources.zf(); summary . warningCount = 3; summary . Status = options . Footer; }
else if ( options . showTotals ) { summary . Detail = StringResources.zG(); summary . warningCount = 1; }
else             { summary . Detail = StringResources.Ht(); summary . warningCount = 2; }
	// Items keep their input order, duplicates are skipped, and copying stops once three are
	// collected.
	foreach ( string line in options . Lines ) if ( ! string . IsNullOrEmpty ( line ) && ! summary . Items . Contains ( line ) ) { summary . Items . Add ( line ); if ( summary . Items . Count >= 3 ) break; }
	// A null or empty suffix, or one equal to that resource string, gets the default footer.
	summary . Footer =  string . IsNullOrEmpty ( options . Suffix ) || options . Suffix == StringResources.It() ? StringResources.zg() : options . Suffix;
return summary;
} public const string PendingConfirmationText = "condición de confirmación pendiente de configurar";

public static string ReplaceTokens( string         text ) {
if(string.IsNullOrEmpty(text))return text??StringResources.B();
// Replacements run in this order, so text produced by an earlier replacement can be matched by a
// later one.
return text
.Replace(StringResources.zH(),StringResources.zh())
.Replace(StringResources.zI(),StringResources.zi())
.Replace(StringResources.zJ(),StringResources.zj())
.Replace(StringResources.zK(),StringResources.zk())
.Replace(StringResources.zL(),StringResources.zl())
.Replace(StringResources.sF(),StringResources.zM())
.Replace(StringResources.sh(),StringResources.zm());}}}

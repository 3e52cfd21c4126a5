/*
 * Produces the lines of a launch summary from a request, a chart label, a launch result and a
 * target.
 */
using Resources;
using VelneFenLib;
using System;
using System.Collections.Generic;
namespace Licensing2 {
	public static class SetupReport {
public static List<string> BuildReport( LaunchRequest request, string chartLabel, LaunchResult result, string target) {
List<string> lines = new List<string>();
string key;
int period;
// The return value is ignored; if parsing fails, key keeps TryParseInterval's default, so the
// display name lookup below still has a key to use.
IntervalCatalog.TryParseInterval( request.Period, out key, out period );
if ( request.Module == ScSuiteModule.Auto ) lines.Add( StringResources.Zi() + ( request.Description.Length > 0 ? request.Description : StringResources.It() ) + StringResources.a() + ( chartLabel ?? StringResources.B() ) );
lines.Add( StringResources.aAU() + request.Pattern + StringResources.aAu() + request.Name );
// The target line appears only when a target is given and differs from the pattern, ignoring case.
if ( ! string.IsNullOrEmpty( target ) && ! string.Equals( target, request.Pattern, StringComparison.OrdinalIgnoreCase ) ) lines.Add( StringResources.aAV() + target );
lines.Add( StringResources.aAv() + IntervalCatalog.GetDisplayName( key ) + StringResources.a() + request.Period );
// The result text is a fixed text when result is null, another text for a new chart, the chart id
// when it is non-empty, and otherwise a fallback text.
lines.Add( StringResources.aAW() + ( result == null ? StringResources.It() : result.Kind == ScLaunchKind.NewChart ? StringResources.aAw() : result.ChartId.Length > 0 ? StringResources.aAi() + result.ChartId : StringResources.It() ) );
lines.Add( request.Module == ScSuiteModule.Auto ? StringResources.aAx() : StringResources.aAX() );
return lines;}}}

/*
 * Holds an event's kind, weight and an ordinal-keyed property bag. EventId reads one property as
 * text, and Priority ranks two kinds as 0, a third kind as 1 and every other kind as 2.
 */
using Resources;
using System;
using System.Collections.Generic;
namespace Licensing2 {
	public sealed class EventInfo {
public string EventId
{get{
object value;
if ( ! Properties.TryGetValue( StringResources.aaf(), out value ) || value == null ) return StringResources.B();
return value.ToString();}}
public int Priority
{get{
if ( Kind == StringResources.aaG() || Kind == StringResources.aag() ) return 0;
if ( Kind == StringResources.aaH() ) return 1;
return 2;}}
public string Kind = StringResources.B();
public int Weight = 1;
public readonly Dictionary<string, object> Properties = new Dictionary<string, object>( StringComparer.Ordinal );}}

/*
 * Condenses a sequence of signals into a Rule, skipping nulls and any code the optional filter
 * rejects. A signal with StartIndex of at least 5 and a nonzero EndIndex becomes a condition; one
 * with StartIndex of at least 2 becomes an exclusion. The first strong signal decides the rule
 * unless another strong signal points the opposite way. With no strong signal, the rule reports
 * that nothing matched, or the weaker signal with the highest StartIndex, or a fallback text.
 */
using Resources;
using Trading3;
using System;
using System.Collections.Generic;
using System.Text;
namespace Licensing2 {
	public static class SignalSummary {
public static Rule Summarize( IEnumerable<Signal> signals, Func<string, bool> filter) {
Rule rule = new Rule();
Signal strongest = null;
Signal best = null;
int count = 0;
if ( signals != null ) {
 foreach ( Signal signal in signals ) {
  if ( signal == null ) continue;
  if ( filter != null && ! filter( signal.Code ) ) continue;
  count++;
  // E.g. StartIndex 6 with EndIndex -1 gives a condition with the negative suffix, while
  // StartIndex 3 with EndIndex 0 gives an exclusion with no direction suffix.
  if ( signal.StartIndex >= 5 && signal.EndIndex != 0 ) {
   rule.Conditions.Add( AddOnCatalog.GetBaseId( signal.Code ) + ( signal.EndIndex > 0 ? StringResources.pc() : StringResources.pC() ) );
   if ( strongest == null ) strongest = signal;}
  else if ( signal.StartIndex >= 2 ) {
   rule.Exclusions.Add( AddOnCatalog.GetBaseId( signal.Code ) + ( signal.EndIndex > 0 ? StringResources.pc() : signal.EndIndex < 0 ? StringResources.pC() : StringResources.B() ) + StringResources.hE() + ( signal.Hint.Length > 0 ? StringResources.aaC() + signal.Hint : Clean( signal.Message ) ) );
   // The strict greater-than keeps the earliest signal when StartIndex values tie.
   if ( best == null || signal.StartIndex > best.StartIndex ) best = signal;}}}
if ( strongest != null ) {
 bool conflict = false;
 // The signals are enumerated a second time here, so the sequence must be readable more than once.
 foreach ( Signal other in signals ) {
  if ( other == null ) continue;
  if ( filter != null && ! filter( other.Code ) ) continue;
  // A strong signal whose EndIndex is the negation of the chosen one's, e.g. -1 against +1, marks
  // a conflict.
  if ( other.StartIndex >= 5 && other.EndIndex == -strongest.EndIndex ) conflict = true;}
 if ( conflict ) {
  rule.Title = StringResources.Ht();
  rule.Pattern = AddOnCatalog.GetBaseId( strongest.Code );
  rule.Details = StringResources.aac();
  return rule;}
 // EntryMode takes the chosen signal's direction value.
 rule.EntryMode = strongest.EndIndex;
 rule.Title = strongest.EndIndex > 0 ? StringResources.Fy() : StringResources.FZ();
 rule.Pattern = AddOnCatalog.GetBaseId( strongest.Code );
 rule.Details = Clean( strongest.Message );
 return rule;}
if ( count == 0 ) {
 rule.Details = StringResources.aaD();
 return rule;}
if ( best != null ) {
 rule.Pattern = AddOnCatalog.GetBaseId( best.Code );
 rule.Details = best.Hint.Length > 0 ? StringResources.aaC() + best.Hint : Clean( best.Message );
 return rule;}
rule.Details = StringResources.aad();
return rule;}
private static string Clean( string text) {
StringBuilder builder = new StringBuilder();
string source = text ?? StringResources.B();
for ( int i = 0; i < source.Length; i++ ) {
 char c = source[i];
 // Dropping surrogate halves and the variation selector U+FE0F removes characters outside the
 // Basic Multilingual Plane, such as most emoji.
 if ( ! char.IsSurrogate( c ) && c != '\uFE0F' ) builder.Append( c );}
string result = builder.ToString().Replace( StringResources.eI(), StringResources.B() ).Replace( StringResources.eh(), StringResources.B() ).Trim();
while ( result.Contains( StringResources.uh() ) ) result = result.Replace( StringResources.uh(), StringResources.Bs() );
// Strips spaces, em dashes, hyphens and middle dots from both ends.
return result.Trim( ' ', '—', '-', '·' );}}}

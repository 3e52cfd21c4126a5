/*
 * Builds the display state of one suite module for a code and an interval. Create fills the label,
 * tooltip and summary from the code and the formatted period, then sets activity, availability,
 * status and detail according to the module kind. IsSupported accepts exactly two codes after
 * uppercasing, and Describe folds the three flags into one line of text.
 */
using Resources;
using VelneFenLib;
using System;
namespace Licensing2 {
	public sealed class ModuleSetup {
public bool IsActive;
public bool IsAvailable;
public bool Enabled = true;
public string Label = StringResources.B();
public string StatusText = StringResources.B();
public string Detail = StringResources.B();
public string Summary = StringResources.B();
public string Tooltip = StringResources.B();
public static bool IsSupported( string code) {
// A null code is replaced by a resource string, and uppercasing makes the comparison ignore case.
string upper = ( code ?? StringResources.B() ).ToUpperInvariant();
return upper == StringResources.CF() || upper == StringResources.PY();}
public static ModuleSetup Create( ScSuiteModule module, string code, string key, int period) {
ModuleSetup setup = new ModuleSetup();
bool supported = IsSupported( code );
string upper = ( code ?? StringResources.B() ).ToUpperInvariant();
setup.Label = StringResources.aAi() + upper + StringResources.a() + IntervalCatalog.FormatPeriod( key, period ) + StringResources.aAJ();
setup.Tooltip = StringResources.aAj() + IntervalCatalog.FormatPeriod( key, period ) + StringResources.F();
setup.Summary = supported ? StringResources.aAL() : StringResources.aAK() + upper + StringResources.aAk();
switch ( module ) {
// The Auto module is active and available only for supported codes.
case ScSuiteModule.Auto:
 setup.IsActive = supported;
 setup.StatusText = supported ? StringResources.aAM() : StringResources.aAl();
 setup.IsAvailable = supported;
 setup.Detail = supported ? StringResources.aAn() : StringResources.aAm() + upper + StringResources.aAN();
 break;
case ScSuiteModule.MCEPro:
 // MCEPro also treats six further codes as known. It is always marked available, and its status
 // has three levels: supported, known only, or neither.
 bool known = supported || upper == StringResources.Cf() || upper == StringResources.xp() || upper == StringResources.Cg() || upper == StringResources.xQ() || upper == StringResources.CG() || upper == StringResources.xq();
 setup.IsActive = known;
 setup.StatusText = supported ? StringResources.aAP() : known ? StringResources.aAo() : StringResources.aAO();
 setup.IsAvailable = true;
 setup.Detail = StringResources.aAp();
 break;
default:
 // Any other module is never available, whatever the code.
 setup.IsActive = supported;
 setup.StatusText = supported ? StringResources.aAq() : StringResources.aAQ();
 setup.IsAvailable = false;
 setup.Detail = StringResources.aAR();
 break;}
return setup;}
public string Describe()
{return StringResources.aAr() + ( Enabled ? StringResources.aAS() : StringResources.dQ() ) + StringResources.aAs() + ( IsActive ? StringResources.aAS() : StringResources.aAT() ) + StringResources.aAt() + ( IsAvailable ? StringResources.aAS() : StringResources.aAT() );}}}

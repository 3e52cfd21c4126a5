// Stand-in for the host platform (NinjaTrader 8). The suite imports these namespaces (using directives only);
// each holds one of the platform's types so that the namespace exists.
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui.NinjaScript
{
	/// <summary>The platform's render layer under indicators; the stand-in keeps the chart members on NinjaScriptBase.</summary>
	public abstract class IndicatorRenderBase : NinjaScriptBase { }

	/// <summary>The platform's render layer under strategies; the stand-in keeps the chart members on NinjaScriptBase.</summary>
	public abstract class StrategyRenderBase : NinjaScriptBase { }
}

namespace NinjaTrader.Gui.SuperDom
{
	/// <summary>The base of the SuperDOM's columns (nothing of the suite derives from it).</summary>
	public abstract class SuperDomColumn { }
}

namespace NinjaTrader.Gui.DOM
{
	/// <summary>The platform's depth-of-market window (nothing of the suite opens it).</summary>
	public class DomWindow : NinjaTrader.Gui.Tools.NTWindow { }
}

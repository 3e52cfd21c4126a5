// Stand-in for the host platform (NinjaTrader 8): only what the suite calls.
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Code
{
	/// <summary>The host's output window: the stand-in writes the lines to the console.</summary>
	public static class Output
	{
		public static void Process(string message, PrintTo printTo)
		{
			System.Console.WriteLine(message);
		}
	}
}

// Stand-in for the host platform (NinjaTrader 8): only what the suite calls.
using System;
using System.Collections.Generic;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Code
{
	/// <summary>The host's output window: keeps the lines printed to each tab.</summary>
	public static class Output
	{
		private static readonly Dictionary<PrintTo, List<string>> tabs = new Dictionary<PrintTo, List<string>>();

		public static void Process(string message, PrintTo printTo)
		{
			lock (tabs)
			{
				List<string> lines;
				if (!tabs.TryGetValue(printTo, out lines)) tabs[printTo] = lines = new List<string>();
				lines.Add(message);
			}
		}
	}
}

// Stand-in for the host platform (NinjaTrader 8): only what the suite calls.
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>The base of the indicators.</summary>
	public class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase, ISeries<double>
	{
		public double this[int barsAgo] { get { return Value[barsAgo]; } }
		public int Count { get { return Value == null ? 0 : Value.Count; } }

		/// <summary>The platform's relative strength index of the input (its smoothed average line is not kept here).</summary>
		public RSI RSI(ISeries<double> input, int period, int smooth)
		{
			return new RSI(input, period, smooth);
		}
	}

	/// <summary>Relative strength index (Wilder's averages of gains and losses) over the input as it stands when read.</summary>
	public class RSI : ISeries<double>
	{
		private readonly ISeries<double> input;
		private readonly int period;

		public RSI(ISeries<double> input, int period, int smooth)
		{
			this.input = input; this.period = Math.Max(1, period);
		}

		public int Count { get { return input.Count; } }

		public double this[int barsAgo]
		{
			get
			{
				// Values oldest first, up to the bar barsAgo bars back.
				List<double> v = new List<double>();
				for (int ago = barsAgo; ; ago++)
				{
					double x;
					try { x = input[ago]; } catch (ArgumentOutOfRangeException) { break; }
					v.Add(x);
				}
				v.Reverse();
				if (v.Count < 2) return 50;
				double avgUp = 0, avgDown = 0;
				for (int i = 1; i < v.Count; i++)
				{
					double d = v[i] - v[i - 1], up = Math.Max(d, 0), down = Math.Max(-d, 0);
					if (i <= period) { avgUp += up / period; avgDown += down / period; }
					else { avgUp = (avgUp * (period - 1) + up) / period; avgDown = (avgDown * (period - 1) + down) / period; }
				}
				if (avgDown == 0) return avgUp == 0 ? 50 : 100;
				return 100 - 100 / (1 + avgUp / avgDown);
			}
		}
	}
}

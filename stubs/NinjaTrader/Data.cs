// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no data feed.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType { Minute }
	public enum MarketDataType { Ask, Bid, Last }
	public enum Operation { Add, Update }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
		public int BaseBarsPeriodValue { get; set; }
		public override string ToString() { return Value + " " + BarsPeriodType; }
	}

	/// <summary>The bars of one series, oldest first (index 0), as handed to the stand-in.</summary>
	public class Bars
	{
		public Bars() { }
		public Bars(Instrument instrument, BarsPeriod barsPeriod) { Instrument = instrument; BarsPeriod = barsPeriod ?? new BarsPeriod(); }

		public Instrument Instrument { get; set; }
		public BarsPeriod BarsPeriod { get; set; } = new BarsPeriod();
		public BarsSeries BarsSeries { get; } = new BarsSeries();

		internal readonly List<double> Opens = new List<double>();
		internal readonly List<double> Highs = new List<double>();
		internal readonly List<double> Lows = new List<double>();
		internal readonly List<double> Closes = new List<double>();
		internal readonly List<double> Volumes = new List<double>();
		internal readonly List<DateTime> Times = new List<DateTime>();
		internal readonly List<bool> SessionStarts = new List<bool>();

		public int Count { get { return Closes.Count; } }

		/// <summary>Hands one bar to the series.</summary>
		public void Add(DateTime time, double open, double high, double low, double close, double volume, bool firstOfSession = false)
		{
			Times.Add(time); Opens.Add(open); Highs.Add(high); Lows.Add(low); Closes.Add(close); Volumes.Add(volume); SessionStarts.Add(firstOfSession);
		}

		public DateTime GetTime(int index) { return Times[index]; }
		public double GetOpen(int index) { return Opens[index]; }
		public double GetHigh(int index) { return Highs[index]; }
		public double GetLow(int index) { return Lows[index]; }
		public double GetClose(int index) { return Closes[index]; }
		public long GetVolume(int index) { return (long)Volumes[index]; }
		public bool IsFirstBarOfSessionByIndex(int index) { return index >= 0 && index < SessionStarts.Count && SessionStarts[index]; }
	}

	public class BarsSeries
	{
		public object BarsType { get; set; }
	}

	public class MarketDataEventArgs : EventArgs
	{
		public Instrument Instrument { get; set; }
		public MarketDataType MarketDataType { get; set; }
		public double Price { get; set; }
		public long Volume { get; set; }
		public DateTime Time { get; set; }
		public double Ask { get; set; }
		public double Bid { get; set; }
	}

	public class MarketDepthEventArgs : EventArgs
	{
		public Instrument Instrument { get; set; }
		public MarketDataType MarketDataType { get; set; }
		public Operation Operation { get; set; }
		public int Position { get; set; }
		public double Price { get; set; }
		public long Volume { get; set; }
		public DateTime Time { get; set; }
	}

	/// <summary>Market data of one instrument: raises Update when the stand-in is handed a price for it (there is no feed).</summary>
	public class MarketData
	{
		private static readonly List<WeakReference> live = new List<WeakReference>();

		public MarketData(Instrument instrument)
		{
			Instrument = instrument;
			lock (live) live.Add(new WeakReference(this));
		}

		public Instrument Instrument { get; }
		public event EventHandler<MarketDataEventArgs> Update;

		/// <summary>Hands a price event to the subscribers of every MarketData of that instrument.</summary>
		public static void Publish(MarketDataEventArgs e)
		{
			List<MarketData> targets = new List<MarketData>();
			lock (live)
			{
				live.RemoveAll(w => !w.IsAlive);
				foreach (WeakReference w in live)
				{
					MarketData md = w.Target as MarketData;
					if (md != null && md.Instrument == e.Instrument) targets.Add(md);
				}
			}
			foreach (MarketData md in targets) md.Update?.Invoke(md, e);
		}
	}

	public class SessionIterator
	{
		public SessionIterator(Bars bars) { }
	}
}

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

		internal readonly List<KeyValuePair<DateTime, DateTime>> Sessions = new List<KeyValuePair<DateTime, DateTime>>();

		/// <summary>Hands one trading session (begin, end) to the series; the stand-in has no trading-hours templates.</summary>
		public void AddSession(DateTime begin, DateTime end)
		{
			Sessions.Add(new KeyValuePair<DateTime, DateTime>(begin, end));
			Sessions.Sort((a, b) => a.Key.CompareTo(b.Key));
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

	/// <summary>Walks the trading sessions of a bars series (those handed to it through Bars.AddSession).</summary>
	public class SessionIterator
	{
		private readonly Bars bars;

		public SessionIterator(Bars bars) { this.bars = bars; }

		public DateTime ActualSessionBegin { get; private set; }
		public DateTime ActualSessionEnd { get; private set; }

		/// <summary>Moves to the first session handed to the bars that ends after the time (or at it, with includesEndTimeStamp).</summary>
		public bool GetNextSession(DateTime time, bool includesEndTimeStamp)
		{
			foreach (KeyValuePair<DateTime, DateTime> s in bars.Sessions)
			{
				if (s.Value > time || (includesEndTimeStamp && s.Value == time))
				{
					ActualSessionBegin = s.Key;
					ActualSessionEnd = s.Value;
					return true;
				}
			}
			return false;
		}

		/// <summary>Whether the time falls in a session handed to the bars.</summary>
		public bool IsInSession(DateTime time, bool includesEndTimeStamp, bool isExchangeTimeZone)
		{
			foreach (KeyValuePair<DateTime, DateTime> s in bars.Sessions)
				if (time >= s.Key && (time < s.Value || (includesEndTimeStamp && time == s.Value))) return true;
			return false;
		}
	}
}

// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no data feed, no rendering.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using Line = NinjaTrader.Gui.Line;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized }
	public enum Calculate { OnBarClose, OnPriceChange }
	public enum MaximumBarsLookBack { Infinite }
	public enum PrintTo { OutputTab1 }
	public enum Priority { High, Medium }

	/// <summary>A series read by "bars ago": [0] is the bar being processed.</summary>
	public interface ISeries<T>
	{
		T this[int barsAgo] { get; }
		int Count { get; }
	}

	/// <summary>A value per bar of its owner's primary series, read and written by "bars ago".</summary>
	public class Series<T> : ISeries<T>
	{
		private readonly NinjaScriptBase owner;
		private readonly List<T> values = new List<T>();

		public Series(NinjaScriptBase owner) { this.owner = owner; }

		public int Count { get { return values.Count; } }

		private int IndexOf(int barsAgo)
		{
			int idx = (owner != null ? owner.CurrentBarOf(0) : values.Count - 1) - barsAgo;
			if (idx < 0) throw new ArgumentOutOfRangeException(nameof(barsAgo));
			return idx;
		}

		public T this[int barsAgo]
		{
			get { int idx = IndexOf(barsAgo); return idx < values.Count ? values[idx] : default(T); }
			set { int idx = IndexOf(barsAgo); while (values.Count <= idx) values.Add(default(T)); values[idx] = value; }
		}
	}

	/// <summary>One field of a bars series (open, high, ...), read by "bars ago" relative to the owner's current bar of that series.</summary>
	public class BarsField<T> : ISeries<T>
	{
		private readonly NinjaScriptBase owner;
		private readonly int bip;
		private readonly Func<Bars, List<T>> field;

		internal BarsField(NinjaScriptBase owner, int bip, Func<Bars, List<T>> field) { this.owner = owner; this.bip = bip; this.field = field; }

		public int Count { get { return owner.BarsArray[bip].Count; } }

		public T this[int barsAgo]
		{
			get
			{
				List<T> list = field(owner.BarsArray[bip]);
				int idx = owner.CurrentBarOf(bip) - barsAgo;
				if (idx < 0 || idx >= list.Count) throw new ArgumentOutOfRangeException(nameof(barsAgo));
				return list[idx];
			}
		}
	}

	/// <summary>The base of indicators and strategies: state life cycle, bar series and the calls the suite makes on it.</summary>
	public abstract class NinjaScriptBase
	{
		private readonly List<Bars> barsList = new List<Bars>();
		private readonly List<int> currentBars = new List<int>();

		protected NinjaScriptBase()
		{
			AddBars(new Bars());
		}

		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public virtual string DisplayName { get { return Name; } }
		public State State { get; private set; } = State.SetDefaults;
		public Calculate Calculate { get; set; }
		public MaximumBarsLookBack MaximumBarsLookBack { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		// ---- bar series -------------------------------------------------------------------
		public Bars[] BarsArray { get { return barsList.ToArray(); } }
		public Bars Bars { get { return barsList[0]; } }
		public int[] CurrentBars { get { return currentBars.ToArray(); } }
		public int CurrentBar { get { return currentBars[BarsInProgress]; } }
		internal int CurrentBarOf(int barsInProgress) { return currentBars[barsInProgress]; }
		public int BarsInProgress { get; private set; }
		public bool IsFirstTickOfBar { get; protected set; } = true;
		public Instrument Instrument { get { return Bars.Instrument; } }
		public BarsPeriod BarsPeriod { get { return Bars.BarsPeriod; } }
		public double TickSize { get { return Instrument != null ? Instrument.MasterInstrument.TickSize : 0; } }

		public ISeries<double> Open { get { return Opens[BarsInProgress]; } }
		public ISeries<double> High { get { return Highs[BarsInProgress]; } }
		public ISeries<double> Low { get { return Lows[BarsInProgress]; } }
		public ISeries<double> Close { get { return Closes[BarsInProgress]; } }
		public ISeries<double> Volume { get { return Volumes[BarsInProgress]; } }
		public ISeries<DateTime> Time { get { return Times[BarsInProgress]; } }
		public ISeries<double> Input { get { return Close; } }

		public ISeries<double>[] Opens { get { return Fields(b => b.Opens); } }
		public ISeries<double>[] Highs { get { return Fields(b => b.Highs); } }
		public ISeries<double>[] Lows { get { return Fields(b => b.Lows); } }
		public ISeries<double>[] Closes { get { return Fields(b => b.Closes); } }
		public ISeries<double>[] Volumes { get { return Fields(b => b.Volumes); } }
		public ISeries<DateTime>[] Times { get { return Fields(b => b.Times); } }

		private ISeries<T>[] Fields<T>(Func<Bars, List<T>> f)
		{
			ISeries<T>[] r = new ISeries<T>[barsList.Count];
			for (int i = 0; i < r.Length; i++) r[i] = new BarsField<T>(this, i, f);
			return r;
		}

		private void AddBars(Bars bars)
		{
			barsList.Add(bars);
			currentBars.Add(-1);
		}

		/// <summary>Hands a series of bars to the script (the host loads them from its feed).</summary>
		public void SetBars(int barsInProgress, Bars bars)
		{
			while (barsList.Count <= barsInProgress) AddBars(new Bars());
			barsList[barsInProgress] = bars;
		}

		protected void AddDataSeries(BarsPeriodType periodType, int period)
		{
			AddDataSeries(null, periodType, period);
		}

		protected void AddDataSeries(string instrumentName, BarsPeriodType periodType, int period)
		{
			Instrument instrument = instrumentName == null ? Instrument : Instrument.GetInstrument(instrumentName);
			AddBars(new Bars(instrument, new BarsPeriod { BarsPeriodType = periodType, Value = period }));
		}

		// ---- life cycle (the host drives it; the stand-in's own methods do the same) --------
		protected virtual void OnStateChange() { }
		protected virtual void OnBarUpdate() { }
		protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate) { }
		protected virtual void OnMarketDepth(MarketDepthEventArgs marketDepthUpdate) { }
		protected virtual void OnConnectionStatusUpdate(ConnectionStatusEventArgs connectionStatusUpdate) { }

		/// <summary>Moves the script to a state and calls OnStateChange.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>Processes the next bar of a series: moves its current bar on and calls OnBarUpdate.</summary>
		public void ProcessBar(int barsInProgress)
		{
			currentBars[barsInProgress]++;
			BarsInProgress = barsInProgress;
			OnBarUpdate();
		}

		public void TriggerCustomEvent(Action<object> customEvent, object state)
		{
			customEvent(state);
		}

		// ---- output --------------------------------------------------------------------
		public void Print(object value)
		{
			NinjaTrader.Code.Output.Process(value == null ? string.Empty : value.ToString(), PrintTo.OutputTab1);
		}

		public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush) { }
		public void PlaySound(string fileName) { }

		// ---- drawing -------------------------------------------------------------------
		/// <summary>The drawing objects drawn by this script, by tag.</summary>
		public DrawObjectCollection DrawObjects { get; } = new DrawObjectCollection();

		public void RemoveDrawObject(string tag)
		{
			DrawObjects.Remove(tag);
		}

		// ---- chart ---------------------------------------------------------------------
		public ChartControl ChartControl { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public ChartBars ChartBars { get; set; }
		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

		public virtual void OnRenderTargetChanged() { }
		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
		public void ForceRefresh() { }

		// ---- plots and lines ------------------------------------------------------------
		private readonly List<Series<double>> values = new List<Series<double>>();
		private readonly List<Line> lines = new List<Line>();

		public Series<double>[] Values { get { return values.ToArray(); } }
		public Series<double> Value { get { return values.Count > 0 ? values[0] : null; } }
		public Line[] Lines { get { return lines.ToArray(); } }

		/// <summary>Adds a plot: its values are the next series of Values (nothing is drawn here).</summary>
		protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
		{
			values.Add(new Series<double>(this));
		}

		protected void AddLine(Stroke stroke, double value, string name)
		{
			lines.Add(new Line(stroke, value, name));
		}
	}
}

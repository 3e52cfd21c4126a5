// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no rendering. WPF's own types stay WPF's.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui.Chart
{
	/// <summary>A chart window.</summary>
	public class Chart : NTWindow
	{
		public ObservableCollection<object> MainMenu { get; } = new ObservableCollection<object>();
	}

	public class ChartControlProperties
	{
		public int BarMarginRight { get; set; }
	}

	/// <summary>The chart's drawing surface: maps times and bars to x.</summary>
	public class ChartControl : UserControl
	{
		public ChartControlProperties Properties { get; } = new ChartControlProperties();
		public PresentationSource PresentationSource { get { return PresentationSource.FromVisual(this); } }

		/// <summary>Times of the bars shown, one x per bar (the host lays them out; the stand-in keeps what it is handed).</summary>
		public double BarWidth { get; set; } = 1;
		public DateTime FirstTime { get; set; }
		public double FirstX { get; set; }

		public int GetXByTime(DateTime time)
		{
			return (int)Math.Round(FirstX + (time - FirstTime).TotalMinutes * BarWidth);
		}

		public int GetXByBarIndex(ChartBars chartBars, int barIndex)
		{
			return (int)Math.Round(FirstX + (barIndex - chartBars.FromIndex) * BarWidth);
		}
	}

	/// <summary>The price axis of a panel: maps prices to y and back, linearly between MinValue (bottom) and MaxValue (top).</summary>
	public class ChartScale
	{
		public double MaxValue { get; set; }
		public double MinValue { get; set; }
		public int Height { get; set; }

		public int GetYByValue(double value)
		{
			double range = MaxValue - MinValue;
			return range == 0 ? 0 : (int)Math.Round((MaxValue - value) / range * Height);
		}

		public double GetValueByY(float y)
		{
			return Height == 0 ? MaxValue : MaxValue - y / Height * (MaxValue - MinValue);
		}
	}

	public class ChartPanel
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
		public int H { get; set; }
	}

	/// <summary>The bars a chart shows, by index.</summary>
	public class ChartBars
	{
		public NinjaTrader.Data.Bars Bars { get; set; }
		public int FromIndex { get; set; }
		public int ToIndex { get; set; }

		public DateTime GetTimeByBarIdx(ChartControl chartControl, int barIndex)
		{
			return Bars.GetTime(barIndex);
		}
	}

	public static class ChartingExtensions
	{
		public static int ConvertToHorizontalPixels(this double wpfUnits, PresentationSource target)
		{
			return (int)Math.Round(target == null || target.CompositionTarget == null ? wpfUnits : wpfUnits * target.CompositionTarget.TransformToDevice.M11);
		}

		public static int ConvertToVerticalPixels(this double wpfUnits, PresentationSource target)
		{
			return (int)Math.Round(target == null || target.CompositionTarget == null ? wpfUnits : wpfUnits * target.CompositionTarget.TransformToDevice.M22);
		}
	}
}

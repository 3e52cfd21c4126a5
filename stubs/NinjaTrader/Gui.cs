// Stand-in for the host platform (NinjaTrader 8): only what the suite calls, no rendering. WPF's own types stay WPF's.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Dash, DashDot, DashDotDot, Dot, Solid }
	public enum PlotStyle { Hash, Line }

	/// <summary>A pen: brush, dash style and width.</summary>
	public class Stroke
	{
		public Stroke() { }
		public Stroke(Brush brush, float width) : this(brush, DashStyleHelper.Solid, width) { }
		public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width) { Brush = brush; DashStyleHelper = dashStyleHelper; Width = width; }

		public Brush Brush { get; set; }
		public DashStyleHelper DashStyleHelper { get; set; }
		public float Width { get; set; }
	}

	public class Line
	{
		public Line(Stroke stroke, double value, string name) { Stroke = stroke; Value = value; Name = name; }
		public Stroke Stroke { get; set; }
		public double Value { get; set; }
		public string Name { get; set; }
	}

	/// <summary>Brush to and from text, through WPF's own brush converter.</summary>
	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return brush == null ? string.Empty : new BrushConverter().ConvertToInvariantString(brush);
		}

		public static Brush StringToBrush(string text)
		{
			return string.IsNullOrEmpty(text) ? null : (Brush)new BrushConverter().ConvertFromInvariantString(text);
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	/// <summary>A font as the drawing tools take it.</summary>
	public class SimpleFont
	{
		public SimpleFont() : this("Arial", 12) { }
		public SimpleFont(string familySerialize, double size) { Family = new FontFamily(familySerialize); Size = size; }

		public FontFamily Family { get; set; }
		public double Size { get; set; }
		public bool Bold { get; set; }
	}

	/// <summary>The host's window base.</summary>
	public class NTWindow : Window
	{
		/// <summary>The window's caption (its title).</summary>
		public string Caption { get { return Title; } set { Title = value; } }

		/// <summary>The first element of the window's logical tree with this name, or null.</summary>
		public object FindFirst(string name)
		{
			return Find(this, name);
		}

		private static object Find(DependencyObject node, string name)
		{
			if (node == null) return null;
			FrameworkElement fe = node as FrameworkElement;
			if (fe != null && fe.Name == name) return fe;
			foreach (object child in LogicalTreeHelper.GetChildren(node))
			{
				object hit = Find(child as DependencyObject, name);
				if (hit != null) return hit;
			}
			return null;
		}
	}

	public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui
{
	/// <summary>The host's main window.</summary>
	public class ControlCenter : NinjaTrader.Gui.Tools.NTWindow { }
}

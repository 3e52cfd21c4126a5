// Stand-in for the host platform (NinjaTrader 8): drawing calls keep what they were given; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public enum TextPosition { BottomLeft, BottomRight, TopRight }

	public interface IDrawingTool
	{
		string Tag { get; }
	}

	/// <summary>A drawing object: its tag and visibility, and what the draw call was given.</summary>
	public abstract class DrawingTool : IDrawingTool
	{
		public string Tag { get; set; }
		public bool IsVisible { get; set; } = true;
		public bool IsAutoScale { get; set; }
	}

	/// <summary>The drawing objects of one script, by tag (a new drawing replaces the one with its tag).</summary>
	public class DrawObjectCollection : IEnumerable<IDrawingTool>
	{
		private readonly List<IDrawingTool> items = new List<IDrawingTool>();

		public int Count { get { lock (items) return items.Count; } }

		public IDrawingTool this[string tag]
		{
			get { lock (items) return items.Find(t => t.Tag == tag); }
		}

		internal void Put(IDrawingTool tool)
		{
			lock (items) { items.RemoveAll(t => t.Tag == tool.Tag); items.Add(tool); }
		}

		internal void Remove(string tag)
		{
			lock (items) items.RemoveAll(t => t.Tag == tag);
		}

		public IEnumerator<IDrawingTool> GetEnumerator()
		{
			List<IDrawingTool> copy;
			lock (items) copy = new List<IDrawingTool>(items);
			return copy.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>A point of a drawing: a time or a bars-ago count, and a price.</summary>
	public class ChartAnchor
	{
		public DateTime Time { get; set; }
		public int BarsAgo { get; set; }
		public double Price { get; set; }
	}

	public class Line : DrawingTool
	{
		public ChartAnchor StartAnchor { get; set; } = new ChartAnchor();
		public ChartAnchor EndAnchor { get; set; } = new ChartAnchor();
		public Stroke Stroke { get; set; }
	}

	public class Ray : Line { }
	public class HorizontalLine : Line { }
	public class VerticalLine : Line { }

	public class Rectangle : DrawingTool
	{
		public ChartAnchor StartAnchor { get; set; } = new ChartAnchor();
		public ChartAnchor EndAnchor { get; set; } = new ChartAnchor();
		public Brush OutlineBrush { get; set; }
		public Brush AreaBrush { get; set; }
		public int AreaOpacity { get; set; }
	}

	public class RegionHighlightX : Rectangle { }

	public class Text : DrawingTool
	{
		public ChartAnchor Anchor { get; set; } = new ChartAnchor();
		public string DisplayText { get; set; }
		public int YPixelOffset { get; set; }
		public Brush TextBrush { get; set; }
		public SimpleFont Font { get; set; }
		public TextAlignment Alignment { get; set; }
		public Brush OutlineBrush { get; set; }
		public Brush AreaBrush { get; set; }
		public int AreaOpacity { get; set; }
	}

	public class TextFixed : DrawingTool
	{
		public string DisplayText { get; set; }
		public TextPosition TextPosition { get; set; }
		public Brush TextBrush { get; set; }
		public SimpleFont Font { get; set; }
		public Brush OutlineBrush { get; set; }
		public Brush AreaBrush { get; set; }
		public int AreaOpacity { get; set; }
	}

	public class ArrowUp : DrawingTool
	{
		public ChartAnchor Anchor { get; set; } = new ChartAnchor();
		public Brush Brush { get; set; }
	}

	public class ArrowDown : ArrowUp { }
	public class Dot : ArrowUp { }

	/// <summary>The drawing calls: each builds the object from what it was given and keeps it in the owner's DrawObjects.</summary>
	public static class Draw
	{
		private static T Keep<T>(NinjaScriptBase owner, T tool) where T : DrawingTool
		{
			owner.DrawObjects.Put(tool);
			return tool;
		}

		private static ChartAnchor At(DateTime time, double price) { return new ChartAnchor { Time = time, Price = price }; }
		private static ChartAnchor Ago(int barsAgo, double price) { return new ChartAnchor { BarsAgo = barsAgo, Price = price }; }

		public static ArrowUp ArrowUp(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime time, double y, Brush brush)
		{ return Keep(owner, new ArrowUp { Tag = tag, IsAutoScale = isAutoScale, Anchor = At(time, y), Brush = brush }); }

		public static ArrowDown ArrowDown(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime time, double y, Brush brush)
		{ return Keep(owner, new ArrowDown { Tag = tag, IsAutoScale = isAutoScale, Anchor = At(time, y), Brush = brush }); }

		public static Dot Dot(NinjaScriptBase owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{ return Keep(owner, new Dot { Tag = tag, IsAutoScale = isAutoScale, Anchor = Ago(barsAgo, y), Brush = brush }); }

		public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush)
		{ return HorizontalLine(owner, tag, y, brush, DashStyleHelper.Solid, 1); }

		public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush, DashStyleHelper dashStyle, int width)
		{ return Keep(owner, new HorizontalLine { Tag = tag, StartAnchor = Ago(0, y), EndAnchor = Ago(0, y), Stroke = new Stroke(brush, dashStyle, width) }); }

		public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, int barsAgo, Brush brush, DashStyleHelper dashStyle, int width)
		{ return Keep(owner, new VerticalLine { Tag = tag, StartAnchor = Ago(barsAgo, 0), EndAnchor = Ago(barsAgo, 0), Stroke = new Stroke(brush, dashStyle, width) }); }

		public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{ return Keep(owner, new Line { Tag = tag, IsAutoScale = isAutoScale, StartAnchor = At(startTime, startY), EndAnchor = At(endTime, endY), Stroke = new Stroke(brush, dashStyle, width) }); }

		public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{ return Keep(owner, new Line { Tag = tag, IsAutoScale = isAutoScale, StartAnchor = Ago(startBarsAgo, startY), EndAnchor = Ago(endBarsAgo, endY), Stroke = new Stroke(brush, dashStyle, width) }); }

		public static Ray Ray(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{ return Keep(owner, new Ray { Tag = tag, IsAutoScale = isAutoScale, StartAnchor = Ago(startBarsAgo, startY), EndAnchor = Ago(endBarsAgo, endY), Stroke = new Stroke(brush, dashStyle, width) }); }

		public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
		{ return Keep(owner, new Rectangle { Tag = tag, IsAutoScale = isAutoScale, StartAnchor = At(startTime, startY), EndAnchor = At(endTime, endY), OutlineBrush = brush, AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

		public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
		{ return Keep(owner, new Rectangle { Tag = tag, IsAutoScale = isAutoScale, StartAnchor = Ago(startBarsAgo, startY), EndAnchor = Ago(endBarsAgo, endY), OutlineBrush = brush, AreaBrush = areaBrush, AreaOpacity = areaOpacity }); }

		public static RegionHighlightX RegionHighlightX(NinjaScriptBase owner, string tag, int startBarsAgo, int endBarsAgo, Brush brush)
		{ return Keep(owner, new RegionHighlightX { Tag = tag, StartAnchor = Ago(startBarsAgo, 0), EndAnchor = Ago(endBarsAgo, 0), OutlineBrush = brush, AreaBrush = brush }); }

		public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y, int yPixelOffset, Brush textBrush,
			SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new Text { Tag = tag, IsAutoScale = isAutoScale, DisplayText = text, Anchor = At(time, y), YPixelOffset = yPixelOffset, TextBrush = textBrush,
				Font = font, Alignment = alignment, OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity });
		}

		public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, Brush textBrush,
			SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new Text { Tag = tag, IsAutoScale = isAutoScale, DisplayText = text, Anchor = Ago(barsAgo, y), YPixelOffset = yPixelOffset, TextBrush = textBrush,
				Font = font, Alignment = alignment, OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity });
		}

		public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition, Brush textBrush, SimpleFont font,
			Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new TextFixed { Tag = tag, DisplayText = text, TextPosition = textPosition, TextBrush = textBrush, Font = font,
				OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity });
		}
	}
}

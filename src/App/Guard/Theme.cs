/*
 * A shared palette of frozen brushes: some are taken directly from ScSuiteWindowBase, and the rest
 * are built from fixed RGB values through its BrushFromRgb helper.
 */
using System.Windows.Media;

namespace App.Guard
{
	internal static class Theme
	{
		private static Brush FromRgb(byte r, byte g, byte b) { return ScSuiteWindowBase.BrushFromRgb(r, g, b); }
		private static Brush CreateTransparent()
		{
			// Alpha 0 makes the brush fully transparent. Freezing makes it immutable, so the one
			// instance can be shared.
			var brush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Static fields initialize in written order, so each brush is ready on first use of the
		/// class.
		/// </summary>
		internal static readonly Brush TransparentBrush = CreateTransparent(), BackgroundBrush = ScSuiteWindowBase.PanelBrush, PanelBrush = FromRgb(40, 44, 53),
			TextBrush = FromRgb(170, 176, 188), DarkBrush = FromRgb(36, 43, 56), AccentBrush = ScSuiteWindowBase.PrimaryTextBrush, BorderBrush = FromRgb(58, 84, 120),
			HoverBrush = ScSuiteWindowBase.InfoTintBrush, SelectedBrush = FromRgb(46, 78, 120), MutedBrush = ScSuiteWindowBase.InfoBrush, WhiteBrush = FromRgb(255, 255, 255),
			ForegroundBrush = ScSuiteWindowBase.DisabledBrush;
	}
}

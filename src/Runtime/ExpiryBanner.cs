using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Guard;
using Resources;
using Trading;

namespace Runtime
{
    /// <summary>
    /// The green banner of the header strip: the licence's trial or expiry notice and the update
    /// on its way, as the update manager words them; a click opens the update view. Its brushes
    /// are the suite's green button colours.
    /// </summary>
    internal sealed class ExpiryBanner
    {
        internal static readonly Brush BackgroundGreen = ScSuiteWindowBase.BrushFromRgb(27, 94, 52);
        internal static readonly Brush BackgroundGreenHover = ScSuiteWindowBase.BrushFromRgb(33, 112, 63);
        internal static readonly Brush BackgroundGreenPressed = ScSuiteWindowBase.BrushFromRgb(22, 78, 43);
        internal static readonly Brush BorderGreen = ScSuiteWindowBase.BrushFromRgb(46, 139, 87);
        internal static readonly Brush BorderGreenHover = ScSuiteWindowBase.BrushFromRgb(60, 170, 108);
        internal static readonly Brush ForegroundLight = ScSuiteWindowBase.BrushFromRgb(236, 246, 240);
        internal static readonly Brush ForegroundGreen = ScSuiteWindowBase.BrushFromRgb(92, 200, 132);

        internal readonly Border RootBorder;
        private readonly TextBlock text;

        internal ExpiryBanner(Action onClick)
        {
            text = new TextBlock { Foreground = ForegroundLight, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            RootBorder = new Border { Child = text, Background = BackgroundGreen, BorderBrush = BorderGreen, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
            RootBorder.MouseEnter += delegate { RootBorder.Background = BackgroundGreenHover; RootBorder.BorderBrush = BorderGreenHover; };
            RootBorder.MouseLeave += delegate { RootBorder.Background = BackgroundGreen; RootBorder.BorderBrush = BorderGreen; };
            RootBorder.MouseLeftButtonDown += delegate { RootBorder.Background = BackgroundGreenPressed; };
            RootBorder.MouseLeftButtonUp += delegate { RootBorder.Background = BackgroundGreenHover; if (onClick != null) onClick(); };
        }

        /// <summary>
        /// Shows the update manager's banner text (the licence's trial or expiry notice, or the
        /// update on its way) while there is one to show; compact hides it.
        /// </summary>
        internal void UpdateFromLicense(bool compact)
        {
            UpdateManager up = UpdateManager.Instance;
            string caption = up != null ? up.BannerText : StringResources.B();
            bool visible = !compact && caption.Length > 0 && (up.BannerVisible || ExpiryCalculator.GetStatusText().Length > 0);
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            if (RootBorder.Visibility != v) RootBorder.Visibility = v;
            if (visible && text.Text != caption) text.Text = caption;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Resources;

namespace Overlays
{
    /// <summary>
    /// The manual order panel on the chart. Four times a second it takes the view the indicator
    /// builds (SnapshotProvider), shows it, and then lets the indicator run its own UI pass
    /// (RefreshCompleted). Buttons and the account list only send commands (CommandRequested);
    /// the panel never trades by itself. It floats where it was last dragged (Settings, saved to
    /// SettingsPath) or docks at the chart's right edge with a width the user drags.
    /// </summary>
    public sealed class TradePanel
    {
        public int DefaultPanelWidth = 300;
        public bool IsFullMode, GroupingEnabled, ShowModeButtons, IsLocked, PreferFloating, IsCompact;
        public string WindowCaption = StringResources.B();
        public string LayoutFilePath = StringResources.B(), SettingsPath = StringResources.B(), StatePath = StringResources.B(), FallbackStatePath = StringResources.B();
        public double PanelWidth = 300d, FrameOpacity = 1d;
        public Trading2.OverlayPlacement Settings = new Trading2.OverlayPlacement();
        public string[] DefaultSelections = new string[0];
        public Action<double> WidthChanged;
        public Action<string> ErrorReported, CommandRequested;
        public Func<OverlayLabels> SnapshotProvider;
        public Action RefreshCompleted;
        /// <summary>What is typed in the ticket box; kept in StatePath so a reload does not lose it.</summary>
        public string TicketText = StringResources.B();

        public Grid Host { get; private set; }
        public Border Frame { get; private set; }
        public bool IsDocked { get { return IsLocked && !PreferFloating; } }

        private DispatcherTimer timer;
        private TextBlock caption, status, detail;
        private ComboBox accounts;
        private TextBox ticket;
        private bool filling;
        private Point dragFrom;
        private bool dragging;

        public void Attach(FrameworkElement chart)
        {
            if (chart == null || Host != null) return;
            chart.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    Panel parent = chart.Parent as Panel;
                    if (parent == null || Host != null) return;
                    LoadTicket();
                    Host = new Grid { IsHitTestVisible = true, Background = null };
                    Frame = new Border { Background = new SolidColorBrush(Color.FromArgb(230, 18, 20, 26)), BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Opacity = Math.Max(0.3, Math.Min(1d, FrameOpacity)) };
                    Frame.Child = BuildContent();
                    Host.Children.Add(Frame);
                    if (IsDocked) Dock(); else Float();
                    if (parent is Grid) { Grid.SetRowSpan(Host, Math.Max(1, ((Grid)parent).RowDefinitions.Count)); Grid.SetColumnSpan(Host, Math.Max(1, ((Grid)parent).ColumnDefinitions.Count)); }
                    parent.Children.Add(Host);
                    timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (s, e) => Refresh(), chart.Dispatcher);
                    timer.Start();
                }
                catch (Exception ex) { Report(ex); }
            });
        }

        public void Detach()
        {
            Grid h = Host;
            DispatcherTimer t = timer;
            timer = null; Host = null;
            if (h == null) return;
            h.Dispatcher.InvokeAsync(() =>
            {
                try { if (t != null) t.Stop(); Panel p = h.Parent as Panel; if (p != null) p.Children.Remove(h); }
                catch (Exception ex) { Report(ex); }
            });
        }

        /// <summary>The chart's toolbar button brings the panel back, floating where it was last placed.</summary>
        public void ShowFloatingWindow()
        {
            PreferFloating = true;
            Grid h = Host;
            if (h == null) return;
            h.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    for (int i = h.Children.Count - 1; i >= 0; i--) if (h.Children[i] is Thumb) h.Children.RemoveAt(i);
                    h.Visibility = Visibility.Visible;
                    Float();
                }
                catch (Exception ex) { Report(ex); }
            });
        }

        /// <summary>Writes the floating placement to SettingsPath.</summary>
        public void SaveSettings()
        {
            if (string.IsNullOrEmpty(SettingsPath) || Settings == null) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)); File.WriteAllText(SettingsPath, Settings.Serialize()); }
            catch (Exception ex) { Report(ex); }
        }

        private UIElement BuildContent()
        {
            var stack = new StackPanel();
            caption = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.Bold, Text = WindowCaption, Cursor = IsDocked ? Cursors.Arrow : Cursors.SizeAll };
            caption.MouseLeftButtonDown += OnDragStart; caption.MouseMove += OnDragMove; caption.MouseLeftButtonUp += OnDragEnd;
            stack.Children.Add(caption);
            status = new TextBlock { Foreground = Brushes.Gainsboro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            stack.Children.Add(status);
            detail = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Visibility = IsCompact ? Visibility.Collapsed : Visibility.Visible };
            stack.Children.Add(detail);
            if (!IsFullMode) return stack;
            accounts = new ComboBox { Margin = new Thickness(0, 6, 0, 0) };
            accounts.SelectionChanged += (s, e) => { if (!filling && accounts.SelectedItem is string) Send(StringResources.bgG() + (string)accounts.SelectedItem); };
            stack.Children.Add(accounts);
            ticket = new TextBox { Text = TicketText, Margin = new Thickness(0, 6, 0, 0) };
            ticket.TextChanged += (s, e) => { TicketText = ticket.Text; SaveTicket(); };
            stack.Children.Add(ticket);
            Panel buttons = GroupingEnabled ? (Panel)new WrapPanel { Margin = new Thickness(0, 6, 0, 0) } : new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (string choice in DefaultSelections ?? new string[0])
            {
                string cmd = choice;
                var b = new Button { Content = cmd, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
                b.Click += (s, e) => Send(cmd);
                buttons.Children.Add(b);
            }
            stack.Children.Add(buttons);
            return stack;
        }

        private void Refresh()
        {
            try
            {
                Func<OverlayLabels> provider = SnapshotProvider;
                OverlayLabels v = provider != null ? provider() : null;
                if (v != null)
                {
                    caption.Text = v.Title + (WindowCaption.Length > 0 ? StringResources.a() + WindowCaption : StringResources.B());
                    status.Text = v.Caption + (v.StatusText.Length > 0 ? StringResources.a() + v.StatusText : StringResources.B())
                        + (ShowModeButtons && v.ModeText.Length > 0 ? StringResources.a() + v.ModeText : StringResources.B());
                    detail.Text = v.LicenseText + (v.UpdateNotice.Length > 0 ? StringResources.a() + v.UpdateNotice : StringResources.B());
                    if (accounts != null) FillAccounts(v.AccountList, v.AccountLabel);
                }
            }
            catch (Exception ex) { Report(ex); }
            try { Action done = RefreshCompleted; if (done != null) done(); }
            catch (Exception ex) { Report(ex); }
        }

        private void FillAccounts(List<string> list, string current)
        {
            filling = true;
            try
            {
                if (accounts.Items.Count != list.Count) { accounts.Items.Clear(); foreach (string a in list) accounts.Items.Add(a); }
                foreach (object o in accounts.Items) if (o is string && Overlays.SymbolRules.Normalize((string)o) == current) { accounts.SelectedItem = o; break; }
            }
            finally { filling = false; }
        }

        private void Send(string cmd)
        {
            try { Action<string> c = CommandRequested; if (c != null && !string.IsNullOrEmpty(cmd)) c(cmd); }
            catch (Exception ex) { Report(ex); }
        }

        private void Float()
        {
            Frame.HorizontalAlignment = HorizontalAlignment.Left;
            Frame.VerticalAlignment = VerticalAlignment.Top;
            Frame.Width = !double.IsNaN(Settings.Width) && Settings.Width > 0 ? Settings.Width : DefaultPanelWidth;
            Frame.LayoutTransform = new ScaleTransform(Settings.Scale, Settings.Scale);
            Frame.Margin = new Thickness(double.IsNaN(Settings.Left) ? 10 : Settings.Left, double.IsNaN(Settings.Top) ? 10 : Settings.Top, 0, 0);
        }

        private void Dock()
        {
            Frame.HorizontalAlignment = HorizontalAlignment.Right;
            Frame.VerticalAlignment = VerticalAlignment.Stretch;
            Frame.Width = LayoutMath.ClampWidth(PanelWidth, 0);
            var grip = new Thumb { Width = 5, HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.SizeWE, Opacity = 0.01 };
            grip.DragDelta += (s, e) => Frame.Width = LayoutMath.ClampWidth(Frame.Width - e.HorizontalChange, Host.ActualWidth);
            grip.DragCompleted += (s, e) => { PanelWidth = Frame.Width; Action<double> w = WidthChanged; if (w != null) w(PanelWidth); };
            Host.Children.Add(grip);
            grip.Margin = new Thickness(0);
            Frame.SizeChanged += (s, e) => grip.Margin = new Thickness(Math.Max(0, Host.ActualWidth - Frame.ActualWidth), 0, 0, 0);
        }

        private void OnDragStart(object sender, MouseButtonEventArgs e)
        {
            if (IsDocked || Host == null) return;
            dragging = true; dragFrom = e.GetPosition(Host); caption.CaptureMouse();
        }

        private void OnDragMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            Point p = e.GetPosition(Host);
            Thickness m = Frame.Margin;
            Frame.Margin = new Thickness(Math.Max(0, m.Left + p.X - dragFrom.X), Math.Max(0, m.Top + p.Y - dragFrom.Y), 0, 0);
            dragFrom = p;
        }

        private void OnDragEnd(object sender, MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false; caption.ReleaseMouseCapture();
            Settings.Left = Frame.Margin.Left; Settings.Top = Frame.Margin.Top; Settings.Width = Frame.ActualWidth;
            SaveSettings();
        }

        private void LoadTicket()
        {
            foreach (string path in new[] { StatePath, FallbackStatePath })
            {
                try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) { TicketText = File.ReadAllText(path).Trim(); return; } }
                catch (Exception ex) { Report(ex); }
            }
        }

        private void SaveTicket()
        {
            if (string.IsNullOrEmpty(StatePath)) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)); File.WriteAllText(StatePath, TicketText ?? StringResources.B()); }
            catch (Exception ex) { Report(ex); }
        }

        private void Report(Exception ex)
        {
            try { Action<string> r = ErrorReported; if (r != null) r(ex.Message); } catch { }
        }
    }
}

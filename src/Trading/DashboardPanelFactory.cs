/*
 * Builds a card that reports whether a guardian component is present and running, plus a clickable
 * note that opens a link. Four labelled rows hold fixed text; only the status row changes, through
 * a closure that reads GuardianBridge and GuardianInstaller and writes the status row's text and
 * colour. The closure runs once while the card is built, then every five seconds from a timer the
 * card starts on Loaded and stops on Unloaded. Ticks skip the update while the card is not
 * visible.
 */
namespace Trading
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using App.Guard;
    using Indicators;
    using Licensing2;
    using Resources;
    using Runtime;

    // A small read-only block showing whether the guardian component is installed and running,
    // with a note below that opens a link when clicked.
    internal static class DashboardPanelFactory
    {
        internal static Border BuildStatusPanel(ScSuiteWindowBase tab)
        {
            Border stack = UiFactory.CreateCard(StringResources.BtP(), out StackPanel p, new UIElement[0]);

            // Key-value grid for the status data.
            var kpiGrid = new Grid();
            // The key column takes one third of the width and the value column two thirds.
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            // Appends one auto-height row: a bold key in column 0 and a wrapping value in column 1
            // with the given brush.
            System.Action<string, string, Brush> addKpiRow = (key, val, brush) =>
            {
                int rowIndex = kpiGrid.RowDefinitions.Count;
                kpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var keyText = new TextBlock { Text = key, Foreground = ScSuiteWindowBase.PrimaryTextBrush, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 10, 3) };
                var valText = new TextBlock { Text = val, Foreground = brush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
                Grid.SetRow(keyText, rowIndex);
                Grid.SetRow(valText, rowIndex);
                Grid.SetColumn(valText, 1);
                kpiGrid.Children.Add(keyText);
                kpiGrid.Children.Add(valText);
            };

            // These four rows all get the same value text and secondary brush, and nothing here
            // changes them later.
            addKpiRow(StringResources.afH(), StringResources.Btp(), ScSuiteWindowBase.SecondaryTextBrush);
            addKpiRow(StringResources.NZ(), StringResources.Btp(), ScSuiteWindowBase.SecondaryTextBrush);
            addKpiRow(StringResources.CF(), StringResources.Btp(), ScSuiteWindowBase.SecondaryTextBrush);
            addKpiRow(StringResources.BEX(), StringResources.Btp(), ScSuiteWindowBase.SecondaryTextBrush);

            // Status row; its value is filled by the refresh below.
            int statusRow = kpiGrid.RowDefinitions.Count;
            kpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var statusLabel = new TextBlock { Text = StringResources.BtQ(), Foreground = ScSuiteWindowBase.PrimaryTextBrush, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 10, 3) };
            // Has no text or brush of its own until refreshAction runs.
            var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(statusLabel, statusRow);
            Grid.SetRow(statusText, statusRow);
            Grid.SetColumn(statusText, 1);
            kpiGrid.Children.Add(statusLabel);
            kpiGrid.Children.Add(statusText);

            p.Children.Add(kpiGrid);

            var hooverTip = new TextBlock { Text = StringResources.Btq(), Foreground = ScSuiteWindowBase.InfoBrush, FontSize = 11, Margin = new Thickness(0, 6, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            System.Windows.Input.MouseButtonEventHandler tipClick = delegate
            {
                // Exceptions from opening the link are swallowed, so a click cannot throw out of
                // the event handler.
                try { LicenseService.OpenLink(StringResources.BtR()); } catch { }
            };
            hooverTip.MouseLeftButtonUp += tipClick;
            p.Children.Add(hooverTip);

            // Self-contained refresh: a 5 s timer that runs while the panel is loaded
            // and only updates while it is on screen.
            System.Action refreshAction = delegate
            {
                // Running is read only when the component is present, so a missing component
                // always counts as not running.
                bool present = GuardianBridge.Present;
                bool running = present && GuardianBridge.Running;
                // Three cases: when absent, one of two messages depending on whether InstallStatus
                // equals either of two values; when present and running, one message; when present
                // but not running, another.
                string text = !present
                    ? (GuardianInstaller.InstallStatus == StringResources.bVU() || GuardianInstaller.InstallStatus == StringResources.bVp() ? StringResources.CKX() : StringResources.CKw())
                    : running ? StringResources.CKW() : StringResources.CKv();
                // Assigns only on change, so unchanged ticks leave the text untouched.
                if (statusText.Text != text)
                {
                    statusText.Text = text;
                }
                // The colour follows the same three cases: secondary when absent, positive when
                // running, warning when present but stopped.
                Brush brush = !present ? ScSuiteWindowBase.SecondaryTextBrush : running ? ScSuiteWindowBase.PositiveBrush : ScSuiteWindowBase.WarningBrush;
                if (!ReferenceEquals(statusText.Foreground, brush))
                {
                    statusText.Foreground = brush;
                }
            };
            // Fills the status row at once, since the timer's first tick comes five seconds after
            // Loaded; exceptions are ignored here as in each tick.
            try { refreshAction(); } catch { }
            var kpiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            kpiTimer.Tick += delegate
            {
                // Skipping the update while the card is hidden means an off-screen card only keeps
                // its last status.
                try { if (stack.IsVisible) refreshAction(); } catch { }
            };
            // Each Loaded starts the timer and each Unloaded stops it, so a card that is removed
            // and re-added resumes polling.
            stack.Loaded += delegate { kpiTimer.Start(); };
            stack.Unloaded += delegate { kpiTimer.Stop(); };
            return stack;
        }
    }
}

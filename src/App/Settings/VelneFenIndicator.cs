/*
 * Provides a detached module window and two IRootHost implementations it can embed. DetailWindow
 * restores a clamped saved placement, builds a header and footer around a view resolved from the
 * module, and drives itself from a 250 ms timer. On each tick, Pulse runs the inline scan work at
 * most once a second, checks the placement every two seconds, and redraws only when the change
 * sequence, compact mode or scan duration moved. Closing saves placement and lets the host veto
 * through IsVisible, and Closed calls the host's Refresh. EngineWindowHost counts itself into a
 * shared host total on creation and out of it once on close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using App.Guard;
using App.Protection;
using Analysis;
using Licensing2;
using Runtime;
using Strings = global::Resources.StringResources;

namespace App.Settings
{
    // Detached window for one module, optionally bound to one instrument.
    // The title shows the module and the bound instrument. The ComboBox lists
    // the eligible instruments; changing it rebinds the window's view only.
    // Position/size/maximized state are persisted with the layout.
    public sealed class DetailWindow : ScSuiteWindowBase
    {
        /// <summary>
        /// Panel record whose Module, Anchor and Layout this window reads and writes. An empty
        /// Anchor means no instrument is bound.
        /// </summary>
        internal readonly ChartPanel2 Target;
        private readonly IRootHost view;
        private readonly ComboBox instrumentCombo = new ComboBox { Width = 170 };
        private readonly TextBlock titleText;
        /// <summary>
        /// The signature and the updating flag are owned here but maintained by
        /// PopulateInstrumentCombo through ref parameters. ApplySelectedInstrument ignores events
        /// while comboUpdating is set and clears the signature after a rebind.
        /// </summary>
        private string comboSignature = Strings.B();
        private bool comboUpdating;
        /// <summary>
        /// Kept in the same order as the combo entries, so a selected index can be mapped back to a
        /// name.
        /// </summary>
        private readonly List<string> instrumentItems = new List<string>();
        /// <summary>
        /// MinValue makes the first placement check due on the first tick. lastPulse below uses the
        /// same trick for the first pulse.
        /// </summary>
        private DateTime lastPlacementCheck = DateTime.MinValue;
        private string lastPlacementKey = Strings.B();
        /// <summary>
        /// The sequence and scan duration used by the last redraw, compared in Pulse.
        /// </summary>
        private long renderedSeq = -1;
        private long renderedDuration = -1;
        private DateTime lastPulse = DateTime.MinValue;
        private bool compactMode;
        /// <summary>
        /// Makes SetBusyState return at once when it is re-entered during a render.
        /// </summary>
        private bool rendering;

        internal DetailWindow(ChartPanel2 sp)
        {
            Target = sp;
            Caption = BuildCaption();
            var bs = sp.Layout;
            // Clamp the saved placement inside the real virtual desktop rather
            // than trusting it blindly, otherwise a saved secondary-monitor width
            // can push the ComboBox/header far right and squeeze the title.
            try
            {
                // If clamping throws, the unclamped saved placement is used as it is.
                bs = bs.ClampToArea(SystemParameters.VirtualScreenLeft,
                    SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth,
                    SystemParameters.VirtualScreenHeight,
                    340, 220);
            }
            catch { }
            Width = bs.Width; Height = bs.Height;
            // The saved position is applied only when both coordinates are numbers; otherwise
            // WPF's default startup location stays.
            if (!double.IsNaN(bs.Left) && !double.IsNaN(bs.Top)) { WindowStartupLocation = WindowStartupLocation.Manual; Left = bs.Left; Top = bs.Top; }
            // IsPinned is the maximized flag that PersistPlacement writes.
            if (bs.IsPinned) WindowState = WindowState.Maximized;

            var root = new DockPanel { Background = BackdropBrush, LastChildFill = true };
            var header = new Border { Background = HeaderBrush, BorderBrush = CardEdgeBrush, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 4, 8, 4) };
            var bar = new DockPanel { LastChildFill = true };
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(instrumentCombo);
            right.Children.Add(new TextBlock { Text = Strings.Bs() });
            right.Children.Add(CreateButton(Strings.CCH(), new Action(OnDockClicked)));
            DockPanel.SetDock(right, Dock.Right);
            bar.Children.Add(right);
            titleText = new TextBlock { Text = sp.Module.ToUpperInvariant(), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = PrimaryTextBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), TextWrapping = TextWrapping.NoWrap };
            bar.Children.Add(titleText);
            header.Child = bar;
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            var footer = new Border { Background = HeaderBrush, BorderBrush = CardEdgeBrush, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            StatusText = new TextBlock { Foreground = SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Text = Strings.CCh(), FontSize = 10 };
            footer.Child = StatusText;
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            // The view is added last, so LastChildFill gives it the space left between the header
            // and the footer.
            view = ResolveView(sp.Module);
            root.Children.Add(view.Root);

            Content = root;
            ResourceInjector.ApplyTheme(this);
            instrumentCombo.SelectionChanged += OnInstrumentSelectionChanged;
            Closing += OnClosing;
            Closed += OnClosed;
            // The 250 ms timer calls Pulse on each tick. An initial full render runs straight away
            // without waiting for the first tick.
            RefreshTimer.Interval = TimeSpan.FromMilliseconds(250); RefreshTimer.Tick += OnTimerTick; RefreshTimer.Start();
            RunSafely(new Action(RefreshFull));
        }
        private string BuildCaption()
        { return Strings.CCI() + Target.Module + (Target.Anchor.Length > 0 ? Strings.a() + FamilyCatalog.ToDisplayFamily(Target.Anchor) : Strings.B()); }
        /// <summary>
        /// An unbound window reports a fixed resource string. When that entry is picked in the
        /// combo, ApplySelectedInstrument maps it back to an empty anchor.
        /// </summary>
        internal override string Instrument => Target.Anchor.Length > 0 ? Target.Anchor : Strings.Yd();
        private void Pulse()
        {
            // Once per second, when running inline, prune dead command entries,
            // publish the licence state and request a scan.
            var now = DateTime.UtcNow;
            // With 250 ms ticks this is true about once every four ticks.
            bool pulse = (now - lastPulse).TotalMilliseconds >= 1000;
            if (pulse) { lastPulse = now; if (ScanMonitor.Inline) { CommandTracker.PruneDeadEntries(); LicenseManager.Publish(); ScanMonitor.RequestScan(); } }
            // Persist the window placement every 2 seconds (only when it changed).
            if ((now - lastPlacementCheck).TotalSeconds >= 2) { lastPlacementCheck = now; PersistPlacement(false); }
            // Real redraw ONLY if the seq changed (or the pulse/compact changed).
            long seq = CommandTracker.ChangeSeq; bool cm = Compact;
            var s = ScanMonitor.Snapshot; long jo = s == null ? 0 : s.Duration;
            // SetBusyState gets true only when compact mode flipped. The stopwatch times that
            // render, and the elapsed milliseconds are passed to UiRender.
            if (seq != renderedSeq || pulse || cm != compactMode || jo != renderedDuration) { renderedDuration = jo; var _rw = System.Diagnostics.Stopwatch.StartNew(); SetBusyState(cm != compactMode); VelneFenLib.Auto.ScSuiteUi.UiRender(Strings.CCi() + Target.Module, _rw.ElapsedMilliseconds); }
        }
        /// <summary>
        /// j forces a save even when the key is unchanged or layout saving is suspended. OnClosing
        /// passes true.
        /// </summary>
        private void PersistPlacement(bool j)
        {
            try
            {
                bool k = WindowState == WindowState.Maximized;
                Rect l = RestoreBounds;
                var n = new WindowPlacement { IsPinned = k };
                if (k || WindowState == WindowState.Minimized)
                {
                    // RestoreBounds is WPF's stable Normal placement even when
                    // the current window state is Maximized or Minimized. This
                    // prevents such a state from being persisted as the new
                    // Normal rectangle.
                    if (!l.IsEmpty) { n.Left = l.Left; n.Top = l.Top; n.Width = l.Width; n.Height = l.Height; }
                    else { n.Left = Left; n.Top = Top; n.Width = double.IsNaN(Width) ? ActualWidth : Width; n.Height = double.IsNaN(Height) ? ActualHeight : Height; }
                }
                else
                {
                    n.Left = Left;
                    n.Top = Top;
                    n.Width = double.IsNaN(Width) ? ActualWidth : Width;
                    n.Height = double.IsNaN(Height) ? ActualHeight : Height;
                }
                // A NaN or non-positive size fails these comparisons, so nothing is saved.
                if (!(n.Width > 0) || !(n.Height > 0)) return;
                // The anchor is part of the key, so rebinding alone counts as a change.
                string m = n.Serialize() + Strings.p() + Target.Anchor;
                if (m == lastPlacementKey && !j) return;
                lastPlacementKey = m;
                Target.Layout = n;
                // While layout saving is suspended, only forced calls persist, and they write the
                // layout directly. Otherwise the change is reported through DetachedChanged.
                if (!VelneFenLib.Auto.ScSuiteUi.isLayoutSuspended || j)
                {
                    if (VelneFenLib.Auto.ScSuiteUi.isLayoutSuspended) { VelneFenLib.Auto.ScSuiteUi.Layout.AddOrUpdatePanel(Target); VelneFenLib.Auto.ScSuiteUi.SaveLayout(); }
                    else VelneFenLib.Auto.ScSuiteUi.DetachedChanged(Target);
                }
            }
            catch { }
        }
        /// <summary>
        /// j is passed to the view's SetVisible.
        /// </summary>
        internal override void SetBusyState(bool j)
        {
            if (rendering) return;
            rendering = true;
            try
            {
                // The exception propagates to the caller, but the finally block still resets the
                // reentrancy guard.
                if (IsMuted) throw new InvalidOperationException(Strings.CCf());
                // Record the rendered change sequence and compact state, then
                // refresh the instrument list, the title and the view.
                renderedSeq = CommandTracker.ChangeSeq; compactMode = Compact;
                var snap = CommandTracker.GetSnapshots(default(VelneFenLib.ScSuiteModule?));
                // Lists every group name from all snapshots, not only this instrument's family.
                PopulateInstrumentCombo(instrumentCombo, SuiteGroups.GroupNames(snap), Instrument, instrumentItems, ref comboSignature, ref comboUpdating);
                titleText.Text = Target.Module.ToUpperInvariant() + (Target.Anchor.Length > 0 ? Strings.a() + FamilyCatalog.ToDisplayFamily(Target.Anchor) : Strings.B());
                titleText.FontSize = compactMode ? 12 : 14;
                titleText.Visibility = compactMode ? Visibility.Collapsed : Visibility.Visible;
                // Plain status line for the operator, shown while there is no error.
                if (ErrorCount == 0) { StatusText.Text = compactMode ? Strings.CCh() : Strings.Cbt(); StatusText.Foreground = SecondaryTextBrush; }
                view.SetVisible(j);
            }
            finally { rendering = false; }
        }
        internal IRootHost T_View => view;
        /// <summary>
        /// Each entry point goes through RunSafely, so outside callers share the timer's wrapper.
        /// </summary>
        internal void QueueRefresh()
        { RunSafely(new Action(Pulse)); }
        internal void QueueDock()
        { RunSafely(new Action(DockWindow)); }
        internal void OpenView(string j)
        {
            // The item list is searched first; if that fails, the combo's own items are scanned,
            // and the last match wins. If nothing matches, index -1 clears the selection.
            int k = instrumentItems.IndexOf(j);
            if (k < 0) for (int l = 0; l < instrumentCombo.Items.Count; l++) if ((instrumentCombo.Items[l] as string) == j) k = l;
            instrumentCombo.SelectedIndex = k;
        }
        internal List<string> GetInstrumentNames()
        { return new List<string>(instrumentItems); }
        private void OnDockClicked()
        { RunSafely(new Action(DockFromButton)); }
        private void OnInstrumentSelectionChanged(object j, SelectionChangedEventArgs k)
        { RunSafely(new Action(ApplySelectedInstrument)); }
        private void OnClosing(object j, System.ComponentModel.CancelEventArgs k)
        { try { PersistPlacement(true); if (!view.IsVisible()) k.Cancel = true; } catch { } }
        /// <summary>
        /// For EngineWindowHost, view.Refresh calls Engine.StopCopy.
        /// </summary>
        private void OnClosed(object j, EventArgs k)
        { try { RefreshTimer.Stop(); view.Refresh(); } catch { } }
        private void OnTimerTick(object j, EventArgs k)
        { RunSafely(new Action(Pulse)); }
        private void RefreshFull() { SetBusyState(true); }
        private void DockFromButton() { VelneFenLib.Auto.ScSuiteUi.Dock(this); }
        private void ApplySelectedInstrument()
        {
            // Ignores selection events raised while the combo is being repopulated.
            if (comboUpdating) return;
            int j = instrumentCombo.SelectedIndex;
            // An index outside the mirrored list, such as -1 after OpenView finds no match, is
            // ignored.
            if (j < 0 || j >= instrumentItems.Count) return;
            string k = instrumentItems[j];
            string l = k == Strings.Yd() ? Strings.B() : k;
            // Only a real rebind rebuilds: clear the combo signature, rebuild the caption, notify
            // the layout and force a full render.
            if (l != Target.Anchor)
            {
                Target.Anchor = l;
                comboSignature = Strings.B();
                Caption = BuildCaption();
                VelneFenLib.Auto.ScSuiteUi.DetachedChanged(Target);
                SetBusyState(true);
            }
        }
        private void DockWindow() { VelneFenLib.Auto.ScSuiteUi.Dock(this); }
    }
    /// <summary>
    /// Wraps a fixed element; it never blocks a close and ignores visibility and refresh calls.
    /// </summary>
    internal sealed class ContentHost : IRootHost
    {
        private readonly UIElement content;
        public ContentHost(UIElement g) { content = g; }
        public UIElement Root => content;
        public void SetVisible(bool g) { }
        public bool IsVisible() { return true; }
        public void Refresh() { }
    }

    // Host for the copier panel inside a suite window.
    internal sealed class EngineWindowHost : IRootHost
    {
        private readonly ScSuiteWindowBase owner;
        internal readonly CopierPanel Engine;
        private bool closed;
        public EngineWindowHost(ScSuiteWindowBase g)
        {
            owner = g;
            Engine = new CopierPanel();
            Engine.OwnerWindowProvider = () => owner;
            // Each host registers itself on creation. IsVisible unregisters it once, guarded by
            // closed.
            VelneFenLib.Auto.ScSuiteUi.ReplicadorHostOpened();
        }
        public UIElement Root => Engine.RootView;
        // An engine switched ON in any of the window's rows (shared pattern).
        public bool EngineOn => Engine.EngineOn;
        public void SetVisible(bool g) { }
        public bool IsVisible()
        {
            // A host that has already closed lets later close attempts pass without prompting or
            // unregistering again.
            if (closed) return true;
            // Several Replicador windows use one shared engine. Closing a second or
            // later host must not ask the operator to confirm; only the last open
            // host being closed needs the shared-engine confirmation.
            if (VelneFenLib.Auto.ScSuiteUi.ReplicadorHosts > 1)
            {
                // With more than one host open, this host unregisters and closes with no prompt,
                // whatever the engine's state.
                closed = true;
                VelneFenLib.Auto.ScSuiteUi.ReplicadorHostClosing();
                return true;
            }
            // The settings window closes without asking; any other host with an
            // ON engine asks first.
            if (Engine.EngineOn && !(owner is SettingsWindow) && owner.ShowMessage(Strings.CCJ(), System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
                return false;
            closed = true;
            VelneFenLib.Auto.ScSuiteUi.ReplicadorHostClosing();
            // Order matters here: the host unregisters before StartCopy is called. OnClosed later
            // calls Refresh, which calls StopCopy.
            Engine.StartCopy();
            return true;
        }
        public void Refresh() { Engine.StopCopy(); }
    }
}
